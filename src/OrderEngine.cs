using System;
using System.Collections.Generic;

namespace ObraNor
{
    // Beslist per controle wat er met de bestellingen van een zaak gebeurt: melden, automatisch
    // accepteren en bonnen in de afdrukrij. Bestellingen heten "zaak:nummer", zoals in afgedrukt.txt.
    class OrderEngine
    {
        // Bestellingen en acceptaties die langer geleden zijn, worden niet meer vanzelf
        // geaccepteerd of afgedrukt.
        const long WindowMs = 30 * 60000;
        public const int MaxTries = 3;
        const int RetrySeconds = 10;
        public const int PrintRetrySeconds = 15;

        public class Result
        {
            public int Waiting;
            public List<Order> NewOrders = new List<Order>();
            public List<Order> ToAccept = new List<Order>();
        }

        readonly Settings st;
        readonly PrintedStore printed;
        readonly HashSet<string> reported = new HashSet<string>();
        readonly HashSet<string> accepted = new HashSet<string>();
        readonly Dictionary<string, int> tries = new Dictionary<string, int>();
        readonly Dictionary<string, DateTime> lastTry = new Dictionary<string, DateTime>();
        readonly List<Order> queue = new List<Order>();
        DateTime printHold = DateTime.MinValue;

        public OrderEngine(Settings st, PrintedStore printed)
        {
            this.st = st;
            this.printed = printed;
        }

        static string Key(Order o) { return o.Slug + ":" + o.Id; }

        public Result Evaluate(List<Order> orders, long nowMs, DateTime now)
        {
            var r = new Result();
            foreach (var o in orders)
            {
                string k = Key(o);
                if (o.Status == "betaald")
                {
                    r.Waiting++;
                    if (reported.Add(k)) r.NewOrders.Add(o);
                    DateTime last;
                    // Wat al openstond toen automatisch accepteren aanging, blijft handmatig.
                    if (st.AutoAccept && !accepted.Contains(k) && AcceptTriesOf(o) < MaxTries
                        && (!lastTry.TryGetValue(k, out last) || (now - last).TotalSeconds >= RetrySeconds)
                        && nowMs - o.BetaaldOp <= WindowMs && o.BetaaldOp >= st.AutoAcceptSince)
                        r.ToAccept.Add(o);
                }
                else if (o.Status == "geaccepteerd" && st.AutoPrint && nowMs - o.Bijgewerkt < WindowMs
                    && !printed.Has(k) && !queue.Exists(q => Key(q) == k))
                    queue.Add(o);
            }
            return r;
        }

        public void AcceptStarted(Order o)
        {
            string k = Key(o);
            tries[k] = AcceptTriesOf(o) + 1;
            lastTry[k] = DateTime.Now;
        }

        public void AcceptSucceeded(Order o) { accepted.Add(Key(o)); }

        public int AcceptTriesOf(Order o)
        {
            int n;
            return tries.TryGetValue(Key(o), out n) ? n : 0;
        }

        /// <summary>
        /// After a failed print the whole queue waits, so receipts come out in their order.
        /// </summary>
        public List<Order> TakePrintDue(DateTime now)
        {
            if (now < printHold) return new List<Order>();
            return new List<Order>(queue);
        }

        public void PrintFailed(Order o, DateTime time) { printHold = time.AddSeconds(PrintRetrySeconds); }

        public void PrintDone(Order o)
        {
            string k = Key(o);
            queue.RemoveAll(q => Key(q) == k);
            printed.Add(k);
        }
    }
}

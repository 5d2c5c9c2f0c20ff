/*
 * Builds typed Order and OrderLine objects from one order given as a nested dictionary with string
 * keys, as a JSON deserializer yields it. The slug and zaakNaam come from the caller, and each
 * line's options are reduced to their names.
 */
using System.Collections.Generic;

namespace ObraNor
{
    // Eén bestelling zoals het portaal die geeft. Bedragen in centen, tijden in epoch-milliseconden.
    class Order
    {
        public long Id;
        public string Slug;
        public string ZaakNaam;
        public string Status;
        public string Modus;
        public long Totaal;
        public long Bezorgkosten;
        public long Servicekosten;
        public string Code;
        public long BetaaldOp;
        public long Bijgewerkt;
        public long KlaarOm;
        public int Minuten;
        public string Tijd;
        public string Opmerking;
        public string Adres;
        public bool Test;
        public string KlantNaam;
        public string KlantTel;
        /// <summary>
        /// Starts empty, so an order without usable lines still has a list rather than null.
        /// </summary>
        public List<OrderLine> Regels = new List<OrderLine>();

        /// <summary>
        /// Missing or null values give 0, false or null. A null dictionary gives null.
        /// </summary>
        public static Order Parse(Dictionary<string, object> d, string slug, string zaakNaam)
        {
            if (d == null) return null;
            var o = new Order();
            // These come from the caller, not from d, so every order parsed for one zaak carries
            // the same slug and zaakNaam.
            o.Slug = slug; o.ZaakNaam = zaakNaam;
            o.Id = J.Long(J.Get(d, "id"));
            o.Status = J.Str(d, "status");
            o.Modus = J.Str(d, "modus");
            o.Totaal = J.Long(J.Get(d, "totaal"));
            o.Bezorgkosten = J.Long(J.Get(d, "bezorgkosten"));
            o.Servicekosten = J.Long(J.Get(d, "servicekosten"));
            o.Code = J.Str(d, "code");
            o.BetaaldOp = J.Long(J.Get(d, "betaald_op"));
            o.Bijgewerkt = J.Long(J.Get(d, "bijgewerkt"));
            o.KlaarOm = J.Long(J.Get(d, "klaar_om"));
            // In C#'s default unchecked context the cast keeps only the low 32 bits of the long.
            // The same holds for Aantal below.
            o.Minuten = (int)J.Long(J.Get(d, "minuten"));
            o.Tijd = J.Str(d, "tijd");
            o.Opmerking = J.Str(d, "opmerking");
            o.Adres = J.Str(d, "adres");
            o.Test = J.Bool(J.Get(d, "test"));
            o.KlantNaam = J.Str(d, "klant", "naam");
            o.KlantTel = J.Str(d, "klant", "tel");
            foreach (var it in J.List(J.Get(d, "regels")))
            {
                // Entries that are not dictionaries are skipped, so Regels can hold fewer lines
                // than the source list.
                var rd = it as Dictionary<string, object>;
                if (rd == null) continue;
                var r = new OrderLine();
                r.Aantal = (int)J.Long(J.Get(rd, "aantal"));
                r.Naam = J.Str(rd, "naam");
                r.Totaal = J.Long(J.Get(rd, "totaal"));
                r.Opm = J.Str(rd, "opm");
                foreach (var op in J.List(J.Get(rd, "opties")))
                {
                    // An option that is not a dictionary or has no name adds nothing, so Opties
                    // keeps only non-empty names, in their original order.
                    var naam = J.Str(op as Dictionary<string, object>, "naam");
                    if (!string.IsNullOrEmpty(naam)) r.Opties.Add(naam);
                }
                o.Regels.Add(r);
            }
            return o;
        }
    }

    // Eén regel van een bestelling.
    class OrderLine
    {
        public int Aantal;
        public string Naam;
        public long Totaal;
        public List<string> Opties = new List<string>();
        public string Opm;
    }
}

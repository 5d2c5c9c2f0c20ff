/*
 * Points WINSPOOL_DIR at a temp directory where each subfolder acts as one printer, then checks
 * that RawPrinter lists the folders in order and writes each job to a numbered file. It also
 * checks that a status file blocks a job unless the last argument of Send is true.
 */
using System;
using System.IO;
using Xunit;

namespace ObraNor.Tests
{
    // RawPrinter through the stand-in spooler (stubs/winapi); WINSPOOL_DIR is read at each call.
    public class PrinterTests
    {
        [Fact]
        public void RawPrinterThroughStandInSpooler()
        {
            string root = CoreTests.TempDir("spooler");
            string bon = Path.Combine(root, "Bonprinter 80");
            Directory.CreateDirectory(bon);
            Directory.CreateDirectory(Path.Combine(root, "Keuken"));
            // The variable is process-wide, and RawPrinter reads it on every call, so setting it
            // here takes effect without a restart.
            Environment.SetEnvironmentVariable("WINSPOOL_DIR", root);

            Assert.Equal(new[] { "Bonprinter 80", "Keuken" }, RawPrinter.List().ToArray());

            var data = new byte[] { 0x1B, 0x40, 0x41, 0x0A };
            RawPrinter.Send("Bonprinter 80", data, "test", false);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(bon, "job-1.bin")));

            File.WriteAllText(Path.Combine(bon, "status"), "paper-out");
            // With a paper-out status, Send throws a PrintException carrying the Dutch message and
            // writes no job file.
            var ex = Assert.Throws<PrintException>(() => RawPrinter.Send("Bonprinter 80", data, "test", false));
            Assert.Contains("het papier is op", ex.Message);
            Assert.False(File.Exists(Path.Combine(bon, "job-2.bin")));
            // With the last argument true the same status no longer blocks, and the job is job-2
            // because the failed attempt used no number.
            RawPrinter.Send("Bonprinter 80", data, "test", true);
            Assert.True(File.Exists(Path.Combine(bon, "job-2.bin")));
        }
    }
}

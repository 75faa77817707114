/*
 * xUnit tests that drive the client the way a user does, through Program.Main with the console
 * captured, and check exit codes, printed text, written files and scanned printer data. Parallel
 * runs are disabled because Run swaps the process-wide Console.Out and Console.Error, and because
 * one test stops a queue that other tests read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareVik.Client.Tests {
    // Runs against the CUPS queues Office, Photo and Label that setup.sh makes.
    public class ClientTests {
        /// <summary>
        /// The sample PDF next to the test binaries; the failure cases expect it to have 3 pages.
        /// </summary>
        static readonly string Pdf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doc.pdf");

        // the start, as a user runs it: exit code, standard output, standard error
        static Tuple<int, string, string> Run(params string[] args) {
            var output = new StringWriter();
            var error = new StringWriter();
            // The current writers are saved and restored in finally, so later tests and the runner
            // write to the real console again even if Main throws.
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try {
                return Tuple.Create(Program.Main(args), output.ToString(), error.ToString());
            } finally {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        static string Temp(string name) {
            return Path.Combine(Path.GetTempPath(), "drarevik-" + name);
        }

        static void Cups(string command, string printer) {
            // Waits for the CUPS command to exit so that the queue's new state is in place before
            // anything is asserted.
            using (var p = Process.Start(command, printer)) p.WaitForExit();
        }

        [Fact]
        public void PrintsTheSelectedPagesOfAPdf() {
            string output = Temp("pages.ps");
            // The output option sends the job to a file, so the PostScript can be read back; pages
            // 2-3 give two pages.
            var run = Run("print", "Office", Pdf, "pdf", "{\"pages\":\"2-3\",\"output\":\"" + output + "\"}");
            Assert.Equal(Tuple.Create(0, "Printed 2 page(s) x1 to Office" + Environment.NewLine, ""), run);
            Assert.Contains("%%Pages: 2", File.ReadAllText(output));
        }

        [Fact]
        public void ListsThePrinters() {
            var run = Run("printers");
            Assert.Equal(0, run.Item1);
            foreach (var name in new[] { "Office", "Photo", "Label" }) {
                Assert.Contains(name + "\tonline", run.Item2);
            }
        }

        [Fact]
        public void PageListRules() {
            // Ranges are 1-based and become 0-based indices: 1-3 gives 0,1,2, 8 gives 7, and the
            // open end in 10- runs to the last of 12 pages, giving 9,10,11.
            Assert.Equal(new[] { 0, 1, 2, 7, 9, 10, 11 }, PrintEngine.PageList("1-3,8,10-", 12));
            // An open start counts from page 1, and the spaces and the empty item after the comma
            // are ignored.
            Assert.Equal(new[] { 0, 1 }, PrintEngine.PageList(" -2 ,", 3));
            // The range 2-9 is cut to the 3 pages, giving indices 1,2, and page 4 lies past the
            // end and drops out.
            Assert.Equal(new[] { 1, 2 }, PrintEngine.PageList("2-9,4", 3));
            // No page list selects every page.
            Assert.Equal(new[] { 0, 1, 2 }, PrintEngine.PageList(null, 3));
            Assert.Equal("Invalid pages: 1,x", Assert.Throws<Exception>(() => PrintEngine.PageList("1,x", 3)).Message);
        }

        [Theory]
        [InlineData("Office", "pdf", "{\"paper\":\"Nope\"}", "Paper not supported by printer: Nope")]
        [InlineData("Office", "pdf", "{\"bin\":\"Nope\"}", "Bin not supported by printer: Nope")]
        [InlineData("Office", "pdf", "{\"pages\":\"9\"}", "No pages selected (document has 3)")]
        [InlineData("Nope", "pdf", "{}", "Printer not found: Nope")]
        [InlineData("Nope", "raw", "{}", "OpenPrinter failed (1801) for Nope")]
        [InlineData("Office", "text", "{}", "Not a readable PDF: ")]
        public void AFailedJobPrintsTheEnginesMessage(string printer, string type, string options, string message) {
            string file = Pdf;
            // Writes text under a .pdf name and switches the type back to pdf, so the engine gets
            // a file it cannot read as a PDF.
            if (type == "text") {
                file = Temp("text.pdf");
                File.WriteAllText(file, "not a PDF");
                type = "pdf";
            }
            var run = Run("print", printer, file, type, options);
            Assert.Equal(1, run.Item1);
            // Only the start is checked, since the message may carry further detail after it.
            Assert.StartsWith(message, run.Item3);
        }

        [Fact]
        public void SendsRawBytesToTheQueue() {
            // The cast keeps the low byte, and because 7 and 256 share no factor, the 3000 bytes
            // run through every value from 0 to 255.
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte) (i * 7)).ToArray();
            File.WriteAllBytes(Temp("data.bin"), bytes);
            var run = Run("print", "Office", Temp("data.bin"), "raw", "{\"copies\":2}");
            Assert.Equal("Sent 3000 bytes x2 to Office" + Environment.NewLine, run.Item2);
            string device = "/var/spool/drarevik/Office";
            // CUPS writes the device file after Main returns, so the test polls up to 100 times
            // 200 ms, that is 20 seconds, for 2 copies of 3000 bytes, or 6000.
            for (int i = 0; i < 100 && !(File.Exists(device) && File.ReadAllBytes(device).Length == 6000); i++) Thread.Sleep(200);
            Assert.Equal(bytes.Concat(bytes), File.ReadAllBytes(device));
        }

        [Fact]
        public void SendsRawBytesToAFile() {
            // Includes 0, 255 and a newline to show that the bytes pass through unchanged.
            var bytes = new byte[] { 27, 69, 0, 255, 10 };
            File.WriteAllBytes(Temp("small.bin"), bytes);
            string output = Temp("out.bin");
            Assert.Equal(0, Run("print", "Office", Temp("small.bin"), "raw", "{\"copies\":3,\"output\":\"" + output + "\"}").Item1);
            Assert.Equal(bytes.Concat(bytes).Concat(bytes), File.ReadAllBytes(output));
        }

        [Fact]
        public void ReadsEachPrintersCapabilities() {
            var json = new JavaScriptSerializer();
            // Serializes each printer's capabilities to JSON so the checks can match substrings;
            // paper sizes are in tenths of a millimetre, so US Letter, 215.9 by 279.4 mm, gives
            // [2159,2794].
            var caps = PrinterScanner.Scan().ToDictionary(p => p.Name, p => json.Serialize(p.Capabilities));
            foreach (var part in new[] { "\"bins\":[\"Printer Default\",\"Cassette\",\"Manual Feed\"]", "\"color\":true",
                                         "\"duplex\":true", "\"US Letter\":[2159,2794]", "\"A4\":[2099,2970]",
                                         "\"extent\":[],\"supports_custom_paper_size\":false", "\"printrate\":{\"unit\":\"ppm\",\"rate\":8}" }) {
                Assert.Contains(part, caps["Office"]);
            }
            foreach (var part in new[] { "\"color\":false", "\"papers\":{\"4.00x6.00\\\"\":[1016,1524]}",
                                         "\"extent\":[[127,127],[2223,25146]],\"supports_custom_paper_size\":true" }) {
                Assert.Contains(part, caps["Label"]);
            }
            Assert.Contains("\"dpis\":[\"150x150\",\"300x300\",\"600x600\"],\"medias\":[\"Plain Paper\",\"Bond Paper\"", caps["Photo"]);
        }

        [Fact]
        public void DescribesEachPrinter() {
            var printers = PrinterScanner.Scan().ToDictionary(p => p.Name);
            Assert.Equal("Office laser", printers["Office"].Description);
            Assert.True(printers["Office"].IsDefault);
            Assert.Equal("HP DeskJet Series", printers["Photo"].Description);
            Assert.False(printers["Photo"].IsDefault);
            Assert.Equal("file:///var/spool/drarevik/Label", printers["Label"].Port);
        }

        [Fact]
        public void AStoppedQueueIsOffline() {
            // The queue is re-enabled in finally so that a failed assertion does not leave Label
            // stopped for the other tests.
            Cups("cupsdisable", "Label");
            try {
                // In ListQuick, true marks a queue as offline, so the disabled Label pairs with
                // true and Office with false.
                Assert.Contains(new KeyValuePair<string, bool>("Label", true), PrinterScanner.ListQuick());
                Assert.Contains(new KeyValuePair<string, bool>("Office", false), PrinterScanner.ListQuick());
                Assert.Equal("offline", PrinterScanner.Scan().Single(p => p.Name == "Label").State);
            } finally {
                Cups("cupsenable", "Label");
            }
            // After cupsenable, a fresh scan reports the queue as online again.
            Assert.Equal("online", PrinterScanner.Scan().Single(p => p.Name == "Label").State);
        }
    }
}

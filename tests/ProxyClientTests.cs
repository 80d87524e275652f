/*
 * Runs the proxy client against a ProxySite that hosts a gateway and a scale terminal. Calls are
 * sent to the hubs through the gateway, and the client's answers are read back as the gateway's
 * log lines. Each test writes the configuration, starts the client and waits for device
 * registration. Before each call it takes a mark and then searches only lines after that mark, so
 * earlier lines cannot satisfy a later check. The tests cover weight readings and scale commands,
 * a silent scale, label print requests and how repeats are dropped, template and PDF downloads,
 * configuration reloads, and a site built with "2.0.0" that is served by the classic client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.WeightService.ProxyClient.Extensions;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>ProxyClient against the gateway stand-in and a Mettler terminal stand-in (scale 4).</summary>
    [Collection("CurrentDirectory")]
    public class ProxyClientTests
    {
        /// <summary>
        /// The prefix of a stable-weight line for scale 4. Other arguments match parts of the JSON
        /// object that follows it.
        /// </summary>
        private const string Stable = "WeightHub.SendStableWeight [\"4\",";

        /// <summary>Calls method on the weight hub again until a reply line that holds part comes.</summary>
        private static string AskWeightHub(GatewayStandIn g, string method, string args, string reply, string part)
        {
            // The outer wait repeats the call for as long as the inner 5-second wait finds no
            // matching line after the mark taken before that call. line keeps the match, or stays
            // null if the outer wait gives up.
            string line = null;
            ProxySite.WaitFor(() =>
            {
                int m = g.Mark;
                g.Control("WeightHub", method, args);
                return ProxySite.WaitFor(() => (line = g.Lines.Skip(m).FirstOrDefault(l => l.StartsWith(reply) && l.Contains(part))) != null, 5);
            });
            // The failure message dumps every line seen so far.
            Assert.True(line != null, $"{method} never answered {part}:\n{string.Join("\n", g.Lines)}");
            return line;
        }

        [Fact]
        public void WeightHubGetsDevicesStableWeightReadingsAndControlInstructions()
        {
            using (var site = new ProxySite())
            {
                var g = site.Gateway;
                site.WriteConfig();
                site.StartClient();
                // Mark 0 searches from the first line, so a registration sent before this call
                // still counts.
                g.WaitLine("WeightHub.RegisterDevices", 0, "\"ID\":\"4\"", "\"Name\":\"ICS429\"", "\"Range\":\"0-150\"");

                int mark = g.Mark;
                // Control returns the gateway's answer, which here must hold "core":1. The classic
                // test below expects core 0 and classic 1 instead.
                Assert.Contains("\"core\":1", g.Control("WeightHub", "GetWeight", "[\"4\"]"));
                // GetWeight gets one stable reading, gross 16 less tare 3 giving net 13, and no
                // SendWeight lines.
                g.WaitLine(Stable, mark, "\"GrossWeight\":16,", "\"NetWeight\":13,", "\"TarWeight\":3,", "\"SerialNo\":\"4711\"", "\"UoM\":\"kg\"");
                Assert.Equal(0, g.Count("WeightHub.SendWeight"));

                mark = g.Mark;
                g.Control("WeightHub", "SendControlInstruction", "[\"4\",\"START\"]");
                // After START the client streams SendWeight lines. Three after the mark show that
                // it keeps sending.
                Assert.True(ProxySite.WaitFor(() => g.Count("WeightHub.SendWeight [\"4\",{\"GrossWeight\":16,\"NetWeight\":13,", mark) >= 3),
                    "no readings after START:\n" + string.Join("\n", g.Lines));
                g.Control("WeightHub", "SendControlInstruction", "[\"4\",\"STOP\"]");
                // The first second lets readings already on their way arrive before the mark. None
                // may then come in the next 1.5 seconds.
                Thread.Sleep(1000);
                mark = g.Mark;
                Thread.Sleep(1500);
                Assert.Equal(0, g.Count("WeightHub.SendWeight", mark));

                g.Control("WeightHub", "SendControlInstruction", "[\"4\",\"TARA\"]");
                // TARA and ZERO reach the terminal as T and Z lines, in that order, appended to
                // what it has already received.
                Assert.True(ProxySite.WaitFor(() => site.Scale.Received == "T\r\n"), "terminal got: " + site.Scale.Received);
                g.Control("WeightHub", "SendControlInstruction", "[\"4\",\"ZERO\"]");
                Assert.True(ProxySite.WaitFor(() => site.Scale.Received == "T\r\nZ\r\n"), "terminal got: " + site.Scale.Received);

                // GetDevices is answered with a fresh RegisterDevices line.
                AskWeightHub(g, "GetDevices", "[]", "WeightHub.RegisterDevices", "\"Name\":\"ICS429\"");
            }
        }

        [Fact]
        public void GetWeightOfASilentScaleEndsAndTheHubGoesOn()
        {
            using (var site = new ProxySite())
            {
                var g = site.Gateway;
                site.WriteConfig();
                site.StartClient();
                g.WaitLine("WeightHub.RegisterDevices", 0, "\"Name\":\"ICS429\"");
                // The terminal stops answering, so GetWeight cannot get a reading.
                site.Scale.Silent = true;
                try
                {
                    Thread.Sleep(500);
                    int mark = g.Mark;
                    g.Control("WeightHub", "GetWeight", "[\"4\"]");
                    // Hub calls run in turn: the request gives up after 10 s, then GetDevices is answered.
                    g.Control("WeightHub", "GetDevices", "[]");
                    // A RegisterDevices line after the mark comes only once the stalled GetWeight
                    // has ended, and no stable weight was sent for it.
                    g.WaitLine("WeightHub.RegisterDevices", mark);
                    Assert.Equal(0, g.Count(Stable, mark));
                }
                finally
                {
                    // The terminal is turned back on in finally, before the hub is asked again.
                    site.Scale.Silent = false;
                }
                // GetWeight succeeds once the scale answers, so the failed request left the hub
                // usable.
                AskWeightHub(g, "GetWeight", "[\"4\"]", Stable, "\"NetWeight\":13,");
            }
        }

        [Fact]
        public void ReadAsFileAsyncFailsWhenTheCopyFails()
        {
            // GetTempFileName creates the file, so the target already exists when the copy starts.
            var file = Path.GetTempFileName();
            try
            {
                // Wait wraps a failure in an AggregateException, hence ThrowsAny rather than an
                // exact type.
                Assert.ThrowsAny<Exception>(() => new BrokenContent().ReadAsFileAsync(file, true).Wait());
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>A download whose connection is lost after the first byte.</summary>
        private sealed class BrokenContent : HttpContent
        {
            /// <summary>
            /// Writes one byte and then throws, as a connection lost partway through a download
            /// would.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                await stream.WriteAsync(new byte[] { 37 }, 0, 1);
                throw new IOException("connection lost");
            }

            /// <summary>
            /// Returning false with -1 reports the length as unknown.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }
        }

        [Fact]
        public void LabelHubGetsPrintersAndHandlesPrintTemplatesAndPdf()
        {
            // Ticks make the request id unique to this run, and so every file name built from it,
            // since IN and OUT are shared folders.
            var id = "pc" + DateTime.Now.Ticks;
            var template = id + ".rpt";
            // This OUT copy is what the client checks; its presence and age decide whether a
            // repeated print is dropped.
            var done = Path.Combine(RequestManager.ConfDirectoryPathOUT, id + "_LBL1.rpt_1_Run.da1");
            // Lists this request's files in IN, in name order.
            Func<string[]> inFiles = () => Directory.GetFiles(RequestManager.ConfDirectoryPathIN, id + "_*").OrderBy(f => f).ToArray();
            using (var site = new ProxySite())
            {
                var g = site.Gateway;
                try
                {
                    site.WriteConfig();
                    site.StartClient();
                    // Both printers are registered at start, Labels with exactly this ID, Name and
                    // Localization.
                    g.WaitLine("LabelHub.RegisterDevices", 0, "{\"ID\":\"Labels\",\"Name\":\"Labels\",\"Localization\":\"Hall\"}", "\"ID\":\"Documents\"");
                    int mark = g.Mark;
                    Assert.Contains("\"core\":1", g.Control("LabelHub", "GetDevices", "[]"));
                    g.WaitLine("LabelHub.RegisterDevices", mark, "\"ID\":\"Labels\"", "\"ID\":\"Documents\"");

                    // The run XML sent in the print call. The run file written to IN must match it
                    // exactly.
                    var run = $"<RunParameters><RequestId>{id}</RequestId><TemplateCode>LBL1.rpt</TemplateCode><PrinterCode>Labels</PrinterCode><NoOfCopies>1</NoOfCopies></RunParameters>";
                    Action print = () =>
                    {
                        int m = g.Mark;
                        // The arguments are the printer, the report lines and the run XML. The
                        // first line goes to _Rep.dat and the second to a _Run.da2 file.
                        g.Control("LabelHub", "print", $"[\"Labels\",[\"Item=Bolt\",\"Weight=10.5\"],[\"{run}\"]]");
                        // Hub calls run in turn: GetDevices answered means print done.
                        g.Control("LabelHub", "GetDevices", "[]");
                        g.WaitLine("LabelHub.RegisterDevices", m);
                    };
                    print();
                    var runFile = Path.Combine(RequestManager.ConfDirectoryPathIN, id + "_LBL1.rpt_1_Run.da1");
                    // Three files: the run file, the report file and one extra-lines file.
                    Assert.Equal(3, inFiles().Length);
                    Assert.Equal(run, File.ReadAllText(runFile).Trim());
                    Assert.Equal("Item=Bolt", File.ReadAllText(Path.Combine(RequestManager.ConfDirectoryPathIN, id + "_LBL1.rpt_1_Rep.dat")).Trim());
                    Assert.Equal("Weight=10.5", File.ReadAllText(Directory.GetFiles(RequestManager.ConfDirectoryPathIN, id + "_*_Run.da2").Single()).Trim());

                    // Processed (the request manager's copy in OUT) within 3 minutes: dropped.
                    File.Copy(runFile, done);
                    // IN is emptied so that the next print shows whether anything new was written.
                    foreach (var f in inFiles()) File.Delete(f);
                    print();
                    // The OUT copy is less than three minutes old, so the repeated request writes
                    // nothing.
                    Assert.Empty(inFiles());
                    // Four minutes back puts the copy outside the three-minute window, so the same
                    // request is taken again.
                    File.SetLastWriteTime(done, DateTime.Now.AddMinutes(-4));
                    print();
                    Assert.Equal(3, inFiles().Length);

                    // The template is placed where the gateway serves files, then announced as a
                    // pair of base URL and file name.
                    File.WriteAllText(Path.Combine(g.Files, template), "LAYOUT " + id);
                    g.Control("LabelHub", "notificatificationOfTemplateChanges", $"[[\"{g.Url}\",\"{template}\"]]");
                    var report = Path.Combine(RequestManager.ConfDirectoryReports, template);
                    // Checking the content too stops a file left from an earlier run from passing.
                    Assert.True(ProxySite.WaitFor(() => File.Exists(report) && File.ReadAllText(report) == "LAYOUT " + id), "template not downloaded");

                    File.WriteAllText(Path.Combine(g.Files, id + ".pdf"), "%PDF " + id);
                    g.Control("LabelHub", "notifyToPrintPDF", $"[\"Documents\",\"{g.Url}\",\"{id}.pdf\"]");
                    // Documents is expected to print through lp as OfficePrinter, with the copy
                    // suffix .1.
                    var job = Path.Combine(site.Dir, "lp", "OfficePrinter", id + ".pdf.1");
                    Assert.True(ProxySite.WaitFor(() => File.Exists(job) && File.ReadAllText(job) == "%PDF " + id), "PDF not printed");
                }
                finally
                {
                    // Cleanup runs in finally because IN, OUT, the reports folder and the PDF
                    // folder are shared between tests and runs.
                    foreach (var f in inFiles()) File.Delete(f);
                    File.Delete(done);
                    File.Delete(Path.Combine(RequestManager.ConfDirectoryReports, template));
                    File.Delete(Path.Combine(RequestManager.ConfDirectoryPDF, id + ".pdf"));
                }
            }
        }

        [Fact]
        public void ChangedConfigurationReloadsScalesAndPrinters()
        {
            using (var site = new ProxySite())
            {
                var g = site.Gateway;
                site.WriteConfig();
                site.StartClient();
                g.WaitLine("WeightHub.RegisterDevices", 0, "\"Name\":\"ICS429\"");
                g.WaitLine("LabelHub.RegisterDevices", 0, "\"ID\":\"Documents\"");
                int mark = g.Mark;

                // Rewriting the configuration with a scale named Scale B and a printer named
                // Office makes the client reload both.
                site.WriteConfig("Scale B", "Office");
                g.WaitLine("LabelHub.RegisterDevices", mark, "\"ID\":\"Office\"");
                // The weight hub then lists Scale B and no longer lists ICS429.
                Assert.DoesNotContain("ICS429", AskWeightHub(g, "GetDevices", "[]", "WeightHub.RegisterDevices", "\"Name\":\"Scale B\""));
                // One write can raise Changed twice, and a request taken by the scales that a later
                // reload replaces is dropped with them, so the weight is asked for again.
                AskWeightHub(g, "GetWeight", "[\"4\"]", Stable, "\"NetWeight\":13,");
            }
        }

        [Fact]
        public void ReloadConnectsTheWeightHubThatWasNotConnected()
        {
            using (var site = new ProxySite())
            {
                var g = site.Gateway;
                var lib = Path.Combine(site.Dir, "WeightScaleLib");
                // Moving WeightScaleLib away keeps the weight hub from connecting at start, while
                // the label hub still registers.
                Directory.Move(lib, lib + ".off");
                site.WriteConfig();
                site.StartClient();
                g.WaitLine("LabelHub.RegisterDevices");
                // No "WeightHub connected" line has been logged.
                Assert.Equal(0, g.Count("WeightHub connected"));

                // With the library back, a new configuration makes the reload connect the weight
                // hub.
                Directory.Move(lib + ".off", lib);
                site.WriteConfig("Scale B");
                g.WaitLine("WeightHub.RegisterDevices", 0, "\"Name\":\"Scale B\"");
            }
        }

        [Fact]
        public void ClassicGatewayIsServedByTheClassicClient()
        {
            // The "2.0.0" site is served by the client's classic path, as the connected line below
            // shows.
            using (var site = new ProxySite("2.0.0"))
            {
                var g = site.Gateway;
                site.WriteConfig();
                site.StartClient();
                g.WaitLine("WeightHub connected classic");
                g.WaitLine("WeightHub.RegisterDevices", 0, "\"Name\":\"ICS429\"");
                int mark = g.Mark;
                // This answer reports core 0 and classic 1.
                Assert.Contains("\"core\":0,\"classic\":1", g.Control("WeightHub", "GetWeight", "[\"4\"]"));
                // The same stable reading as over the current client, matched without the trailing
                // commas.
                g.WaitLine(Stable, mark, "\"GrossWeight\":16", "\"NetWeight\":13", "\"TarWeight\":3");
            }
        }
    }
}

/*
 * Drives the request pipeline through the file system. WriteRequest puts a run file, a report-line
 * file and optionally an extra-lines file into RequestManager's IN folder. A LabelServiceExecution
 * loop, running on its own thread, picks these up and prints them. Output is checked as job files
 * under a temporary folder named by CRYSTAL_PRINT_DIR, and processed requests are checked as
 * copies in OUT. Further tests cover the removal of week-old files from OUT and the PDF folder,
 * and PrintingServiceLog's message formatting, folder creation and timing lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CylaLia.LabelPrinting.Drivers;
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.LabelPrintingProxy.Core;
using CylaLia.LabelPrintingProxy.Core.tools;
using CylaLia.LabelPrintingProxy.WinService;
using NLog;
using NLog.Targets;
using Xunit;

// The tests share the program's folders under CommonApplicationData, the stand-ins' environment
// variables and the current directory, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaLia.Tests
{
    /// <summary>
    /// Print requests as ProxyClient.OnPrint writes them into IN, taken by LabelServiceExecution's
    /// loop through RequestManager and printed by CrystalDriver on the Crystal Reports stand-in.
    /// </summary>
    public class LabelRequestTests : IDisposable
    {
        /// <summary>
        /// The folder is only created once something prints, so Dispose checks that it exists
        /// before deleting it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "labelrequests-" + Guid.NewGuid().ToString("N"));

        public LabelRequestTests()
        {
            // Points job output at this test's own folder, which is named by the Labels printer's
            // physical name.
            Environment.SetEnvironmentVariable("CRYSTAL_PRINT_DIR", dir);
            // Request files left over from earlier runs would otherwise be taken by the loop and
            // printed into this test's folder.
            foreach (var file in Directory.GetFiles(RequestManager.ConfDirectoryPathIN))
                File.Delete(file);
        }

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes RequestId_Template_Copies_Run.da1 with the serialized RunParameters and _Rep.dat
        /// with the first report line. When there are more lines, the rest go into one _Run.da2
        /// file named from the RequestId and the clock time.
        /// </summary>
        private static void WriteRequest(string requestId, string template, string printer, int copies, params string[] report)
        {
            var rp = new RunParameters { RequestId = requestId, TemplateCode = template, PrinterCode = printer, NoOfCopies = copies, StringPar1 = "lot 42" };
            var xml = new System.Xml.Serialization.XmlSerializer(typeof(RunParameters));
            var writer = new StringWriter();
            xml.Serialize(writer, rp);
            var name = Path.Combine(RequestManager.ConfDirectoryPathIN, $"{requestId}_{template}_{copies}");
            // Line breaks are stripped, so the XML is written as a single line.
            File.WriteAllText(name + "_Run.da1", writer.ToString().Replace("\r", "").Replace("\n", ""));
            File.WriteAllLines(name + "_Rep.dat", report.Take(1));
            if (report.Length > 1)
                File.WriteAllLines(Path.Combine(RequestManager.ConfDirectoryPathIN, $"{requestId}_{DateTime.Now:hhmmssfff}_Run.da2"), report.Skip(1));
        }

        [Fact]
        public void LoopPrintsARequestAfterFailedOnesAndStops()
        {
            // LBL1.rpt must be in the reports folder before r3 is read. MISSING.rpt is never
            // written.
            File.WriteAllText(Path.Combine(RequestManager.ConfDirectoryReports, "LBL1.rpt"), "LABEL LAYOUT");
            // An OUT copy of r3 from an earlier run would satisfy the wait below at once.
            File.Delete(Path.Combine(RequestManager.ConfDirectoryPathOUT, "r3_LBL1.rpt_2_Run.da1"));
            // One printer: the code Labels maps to the physical LabelPrinter through
            // CrystalDriver.dll, with no PDF. Its jobs therefore land in dir/LabelPrinter.
            var printers = new List<Tuple<string, string, string, Dictionary<string, object>>>
            {
                Tuple.Create("Labels", "LabelPrinter", "CrystalDriver.dll", new Dictionary<string, object>
                {
                    { "Driver", "CrystalDriver" }, { "PhysicalName", "LabelPrinter" }, { "SaveAsPdf", "0" },
                    { "Connection", "serverName=NDB1@db;databaseName=SBO;userName=u;password=p" }
                })
            };
            // JustMock blocks until StopServiceExecution is called, so it runs on its own thread
            // and is joined in finally.
            var execution = new LabelServiceExecution { RM = new RequestManager(printers) };
            var loop = new Thread(execution.JustMock);
            loop.Start();
            try
            {
                // r1 names a printer code that is not in the list, and r2 names a layout that does
                // not exist. Both must fail without holding up r3 behind them.
                WriteRequest("r1", "LBL1.rpt", "Nowhere", 1, "Item=A");
                WriteRequest("r2", "MISSING.rpt", "Labels", 1, "Item=A");
                // Two copies. The header line gives Item and Lot, and each extra line is a label
                // of its own.
                WriteRequest("r3", "LBL1.rpt", "Labels", 2, "Item=Bolt;Lot=7", "Weight=10.5", "Weight=11.0");

                var jobsDir = Path.Combine(dir, "LabelPrinter");
                // r3's run file appears in OUT only after it has been processed, so this waits for
                // r3's printing, which comes after r1 and r2.
                Assert.True(ProxySite.WaitFor(() => File.Exists(Path.Combine(RequestManager.ConfDirectoryPathOUT, "r3_LBL1.rpt_2_Run.da1"))));
                var jobs = Directory.GetFiles(jobsDir).OrderBy(f => f).Select(File.ReadAllText).ToList();
                // Two labels, each printed twice, with the header's and its own line's parameters.
                Assert.Equal(4, jobs.Count);
                // Each job holds the layout, the logon line and the header's parameters, split at
                // ';' into separate lines.
                Assert.All(jobs, j => Assert.Contains("LABEL LAYOUT\nlogon=u@db;DATABASENAME=NDB1/SBO\nItem=Bolt\nLot=7\n", j));
                Assert.Equal(2, jobs.Count(j => j.Contains("Weight=10.5")));
                Assert.Equal(2, jobs.Count(j => j.Contains("Weight=11.0")));
                // Failed requests are removed from IN too, but they are not copied to OUT.
                Assert.True(ProxySite.WaitFor(() => Directory.GetFiles(RequestManager.ConfDirectoryPathIN).Length == 0));
                Assert.False(File.Exists(Path.Combine(RequestManager.ConfDirectoryPathOUT, "r1_LBL1.rpt_1_Run.da1")));
                Assert.False(File.Exists(Path.Combine(RequestManager.ConfDirectoryPathOUT, "r2_MISSING.rpt_1_Run.da1")));
            }
            finally
            {
                execution.StopServiceExecution();
                // The 10-second limit makes the test fail instead of hanging if the loop does not
                // end.
                Assert.True(loop.Join(10000));
            }
            // CurrentState is checked after the thread has returned.
            Assert.Equal(State.Stopped, execution.CurrentState);
        }

        [Fact]
        public void RemoveFilesOlderThanOneWeekRemovesOnlyOldFiles()
        {
            var old = Path.Combine(RequestManager.ConfDirectoryPathOUT, "old_Run.da1");
            var oldPdf = Path.Combine(RequestManager.ConfDirectoryPDF, "old.pdf");
            var recent = Path.Combine(RequestManager.ConfDirectoryPathOUT, "recent_Run.da1");
            foreach (var file in new[] { old, oldPdf, recent })
                File.WriteAllText(file, "x");
            // The ages straddle the one-week limit: the 8-day-old files are removed and the
            // 6-day-old one is kept.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(oldPdf, DateTime.Now.AddDays(-8));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));

            RequestManager.RemoveFilesOlderThanOneWeek();

            Assert.False(File.Exists(old));
            Assert.False(File.Exists(oldPdf));
            Assert.True(File.Exists(recent));
            // The kept file is removed by hand because OUT is shared with other tests.
            File.Delete(recent);
        }

        [Fact]
        public void PrintingServiceLogStatementsAndWatch()
        {
            // The log is one shared instance from SingletonBaseClass, so LogPerformanceInfo and
            // the NLog configuration changed here are restored in finally.
            var log = SingletonBaseClass<PrintingServiceLog>.Instance;
            var inner = new InvalidOperationException("inner");
            // Line endings are normalized so the check holds on every platform. StackTrace is
            // empty because the exception was never thrown.
            Assert.StartsWith("Exception\nMessage: outer\nStackTrace: \nInner Exception: inner\n", log.PrepareStatement(new Exception("outer", inner)).Replace(Environment.NewLine, "\n"));
            // The title comes straight before the message with no separator, followed by a Stack
            // Trace line giving line, file and member.
            Assert.Equal("TitleMsg\nStack Trace: Line 12, a.cs, Run\n", log.PrepareTraceStatement("Msg", "Title", 12, "a.cs", "Run").Replace(Environment.NewLine, "\n"));
            // A zero line and a null file or member are written as the No line, No file path and
            // No member name texts.
            Assert.Equal("Title\nStack Trace: No line, No file path, No member name\n", log.PrepareTraceStatement("", "Title", 0, null, null).Replace(Environment.NewLine, "\n"));
            // CreateFolder returns a path that must exist afterwards.
            var logs = log.CreateFolder(Path.Combine(dir, "app"));
            Assert.True(Directory.Exists(logs), logs);

            // An in-memory NLog target with a message-only layout captures exactly what Watch
            // logs.
            var memory = new MemoryTarget { Layout = "${message}" };
            var previous = LogManager.Configuration;
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(memory);
            LogManager.Configuration = config;
            try
            {
                // Creating the watch logs the start line, and disposing it logs the elapsed
                // milliseconds.
                using (log.Watch("Print", true)) { }
                log.LogPerformanceInfo = false;
                // With LogPerformanceInfo off and no second argument, Watch returns null.
                Assert.Null(log.Watch("Print"));
            }
            finally
            {
                log.LogPerformanceInfo = true;
                LogManager.Configuration = previous;
            }
            Assert.Equal("[Start] Print", memory.Logs[0]);
            // The milliseconds are padded with spaces, hence the ' +' in the pattern.
            Assert.Matches(@"^\[Stop: +\d+ms\] Print$", memory.Logs[1]);
        }
    }
}

/*
 * Works a file-based print queue. QueryRequests pairs each *_Run.da1 file in the IN folder with
 * its *_Rep.dat file and queues it, ProcessRequest starts one thread per queued request, and
 * Process prints every label through the printer's driver and then deletes the request's files.
 * The running dictionary is shared by these steps: a key is added when a request is queued, gets
 * its thread when processing starts and is removed when processing ends, so a request is not
 * queued twice while it is still being handled.
 */
using CylaLia.LabelPrinting.Core;
using CylaLia.LabelPrinting.Drivers;
using CylaLia.LabelPrintingProxy.API.Models;
using CylaLia.LabelPrintingProxy.API.Utilities;
using CylaLia.LabelPrintingProxy.Core;
using CylaLia.LabelPrintingProxy.Core.tools;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CylaLia.LabelPrintingProxy.API.Managers.File_Manager
{
    /// <summary>
    /// Prints the requests that ProxyClient.OnPrint writes into the IN folder. The report's header
    /// line holds the report's parameters as "name=value;name=value"; each detail line is one more
    /// label with its own parameters added to the header's, RunParameters.Counter counting the
    /// labels. The layout is the file in the Reports folder named by RunParameters.TemplateCode.
    /// </summary>
    public class RequestManager : IRequestManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder exists, so every read of the
        /// properties below also ensures the folder is there.
        /// </summary>
        private static string Folder(string name)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string ConfDirectoryPathIN { get { return Folder("IN"); } }
        public static string ConfDirectoryPathOUT { get { return Folder("OUT"); } }
        public static string ConfDirectoryReports { get { return Folder("Reports"); } }
        public static string ConfDirectoryPDF { get { return Folder("PDF"); } }

        /// <summary>
        /// Removes the files older than seven days from the folders that fill with finished work.
        /// </summary>
        public static void RemoveFilesOlderThanOneWeek()
        {
            try
            {
                // Only OUT and PDF are cleaned here; Process itself deletes the IN files of each
                // request it handles.
                foreach (var file in Directory.GetFiles(ConfDirectoryPathOUT).Concat(Directory.GetFiles(ConfDirectoryPDF)))
                {
                    // Example: run at noon on the 10th, this deletes every file last written
                    // before noon on the 3rd.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7))
                        File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Printer name, PhysicalName, driver file name and all the printer's parameters.
        /// </summary>
        private readonly List<Tuple<string, string, string, Dictionary<string, object>>> printers;
        private readonly ConcurrentQueue<Request> requests = new ConcurrentQueue<Request>();
        /// <summary>
        /// Key: run file path. Value: null while the request only waits in the queue, its thread
        /// once started; the entry is removed when Process finishes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Thread> running = new ConcurrentDictionary<string, Thread>();

        public RequestManager(List<Tuple<string, string, string, Dictionary<string, object>>> printers)
        {
            this.printers = printers;
        }

        public int GetRefreshRate()
        {
            return 10;
        }

        public bool AreThereRequests { get { return !requests.IsEmpty; } }

        /// <summary>
        /// Queues every request whose report file is written and that is not queued or printing
        /// already.
        /// </summary>
        public void QueryRequests()
        {
            foreach (var runFile in Directory.GetFiles(ConfDirectoryPathIN, "*_Run.da1"))
            {
                // Example: 42_LBL_1_Run.da1 is paired with 42_LBL_1_Rep.dat in the same folder.
                var reportFile = runFile.Substring(0, runFile.Length - "_Run.da1".Length) + "_Rep.dat";
                // A run file whose report file is not written yet is skipped and looked at again
                // on a later scan; TryAdd fails for a file that is already queued or printing.
                if (!File.Exists(reportFile) || !running.TryAdd(runFile, null))
                    continue;
                requests.Enqueue(new Request { RunParametersFile = runFile, ReportFile = reportFile, DetailFiles = new string[0] });
            }
        }

        public void ProcessRequest()
        {
            if (!requests.TryDequeue(out var request))
                return;
            var thread = new Thread(() => Process(request)) { Name = "Request " + Path.GetFileName(request.RunParametersFile) };
            // The thread replaces the null marker before it starts, so CloseThreads can join it.
            running[request.RunParametersFile] = thread;
            thread.Start();
        }

        public void CloseThreads()
        {
            // ToList takes a snapshot because finishing threads remove their entries meanwhile;
            // null values are queued requests with no thread to wait for.
            foreach (var thread in running.Values.Where(t => t != null).ToList())
            {
                thread.Join();
            }
        }

        private void Process(Request request)
        {
            try
            {
                var runParameters = Deserializer.XmlDeserializeFromString<RunParameters>(File.ReadAllText(request.RunParametersFile));
                // The configured printer name is kept because Print overwrites PrinterCode with
                // the physical name; it is put back before each label.
                var printerName = runParameters.PrinterCode;
                // OnPrint writes the detail file after the report file, so it is looked for here.
                request.DetailFiles = Directory.GetFiles(ConfDirectoryPathIN, Path.GetFileName(request.RunParametersFile).Split('_')[0] + "_*_Run.da2").OrderBy(f => f).ToArray();
                // Only the first line of the report file counts; an empty file gives no header
                // parameters.
                var header = File.ReadAllLines(request.ReportFile).FirstOrDefault() ?? "";
                var labels = request.DetailFiles.SelectMany(File.ReadAllLines).Where(l => l.Trim().Length > 0).ToList();
                // Without detail lines, a single label is printed with the header's parameters
                // alone.
                if (labels.Count == 0)
                    labels.Add("");
                for (int i = 0; i < labels.Count; i++)
                {
                    runParameters.Counter = i + 1;
                    runParameters.PrinterCode = printerName;
                    // Header parameters come first, then the label's; a name found in both appears
                    // twice, in that order.
                    var result = CreateResult(runParameters, ParseParameters(header).Concat(ParseParameters(labels[i])).ToList());
                    // A missing printer or layout stops the request at this label; labels printed
                    // before it stay printed.
                    if (result.Error)
                        throw new Exception(result.ErrorMessage);
                    Print(result);
                }
                // Reached only when every label has printed: the run file is copied to OUT as the
                // record, overwriting any earlier copy of the same name.
                File.Copy(request.RunParametersFile, Path.Combine(ConfDirectoryPathOUT, Path.GetFileName(request.RunParametersFile)), true);
                logger.Info($"Request {runParameters.RequestId} printed");
            }
            catch (Exception ex)
            {
                // Failures end here: they are logged and not rethrown, so the thread simply ends.
                logger.Error(ex, $"Request {Path.GetFileName(request.RunParametersFile)} failed: {ex.Message}");
            }
            finally
            {
                // The files are deleted whether printing worked or not, so a failed request is not
                // picked up again; DetailFiles is still empty when the failure came before the
                // detail lookup.
                foreach (var file in request.DetailFiles.Concat(new[] { request.RunParametersFile, request.ReportFile }))
                {
                    File.Delete(file);
                }
                // Removing the key lets a new run file with the same name be queued again.
                running.TryRemove(request.RunParametersFile, out _);
            }
        }

        /// <summary>
        /// Example: "a=1; b=x=y;c" gives (a, "1"), (b, "x=y") and (c, ""); keys are trimmed, values
        /// are not, and an empty line gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseParameters(string line)
        {
            return line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(p[0].Trim(), p.Length > 1 ? p[1] : ""))
                .ToList();
        }

        /// <summary>
        /// The printer comes from RunParameters.PrinterCode, the layout from the Reports folder.
        /// </summary>
        private Result CreateResult(RunParameters runParameters, List<KeyValuePair<string, string>> reportParameters)
        {
            var printer = printers.FirstOrDefault(p => p.Item1.Equals(runParameters.PrinterCode, StringComparison.CurrentCultureIgnoreCase));
            if (printer == null)
                return new Result($"Printer {runParameters.PrinterCode} is not configured", runParameters);
            var layout = Path.Combine(ConfDirectoryReports, runParameters.TemplateCode);
            if (!File.Exists(layout))
                return new Result($"Layout {layout} not found", runParameters);
            printer.Item4.TryGetValue("Connection", out var connection);
            // The layout's path, not its content, goes into ReportFile as UTF-8 bytes; drivers
            // decode it back into the path.
            var report = new Report(runParameters.TemplateCode, Encoding.UTF8.GetBytes(layout));
            return new Result(runParameters.TemplateCode, printer.Item1, report, runParameters, reportParameters, connection as string);
        }

        /// <summary>
        /// The printer's parameters go onto the driver's settings of the same name, its
        /// PhysicalName becomes the PrinterCode.
        /// </summary>
        private void Print(Result result)
        {
            var printer = printers.First(p => p.Item1 == result.PrinterCode);
            // GetDriverFromFilename creates a new instance on each call, so the settings set below
            // do not carry over to the next label.
            var driver = SingletonBaseClass<DriverManager>.Instance.GetDriverFromFilename(printer.Item3);
            if (driver == null)
                throw new Exception($"Driver {printer.Item3} not found");
            foreach (var setting in driver.DriverSettings)
            {
                // Settings are matched by ParameterName; printer parameters with no matching
                // setting are ignored.
                if (printer.Item4.TryGetValue(setting.ParameterName, out var value))
                    setting.Value = value;
            }
            result.RunParameters.PrinterCode = printer.Item2;
            // The driver's own settings list, just filled in, is passed back as the settings to
            // use.
            var printResult = driver.Print(result.ReportFile, result.RunParameters, result.ReportParameters, result.Connection, driver.DriverSettings);
            // A failed print becomes an exception carrying the joined error text, which stops the
            // request in Process.
            if (!printResult.Success)
                throw new Exception(printResult.ToString());
        }
    }
}

// Stand-in for the Crystal Reports engine (CrystalDecisions.CrystalReports.Engine and
// CrystalDecisions.Shared), with the members CrystalDriver calls. Load reads the layout file as
// text; "printing" writes the rendered job (layout, logon, parameter values, copies) into a folder
// per printer under $CRYSTAL_PRINT_DIR (default <temp>/crystal-printers); ExportToDisk writes the
// same text to the given path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        NoFormat = 0,
        CrystalReport = 1,
        RichText = 2,
        WordForWindows = 3,
        Excel = 4,
        PortableDocFormat = 5
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class PrintOptions
    {
        public string PrinterName { get; set; }
    }

    public class ReportDocument : IDisposable
    {
        private string fileName;
        private string layout;
        private string logon;
        private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        public PrintOptions PrintOptions { get; } = new PrintOptions();

        public void Load(string filename)
        {
            // Reads the layout as plain text, whereas the Crystal engine reads a binary .rpt file.
            layout = File.ReadAllText(filename);
            fileName = filename;
        }

        public void SetDatabaseLogon(string user, string password, string server, string database)
        {
            // Only records the logon text; nothing connects to a database.
            logon = string.Format("{0}@{1}/{2}", user, server, database);
        }

        public void SetParameterValue(string name, object val)
        {
            parameters.Add(new KeyValuePair<string, object>(name, val));
        }

        /// <summary>
        /// Writes the rendered job into a numbered text file per printer instead of sending it to a
        /// printer; the page arguments are only recorded.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            if (layout == null)
                throw new InvalidOperationException("Load report failed.");
            var root = Environment.GetEnvironmentVariable("CRYSTAL_PRINT_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "crystal-printers");
            var dir = Path.Combine(root, PrintOptions.PrinterName ?? "default");
            Directory.CreateDirectory(dir);
            var job = Path.Combine(dir, "job" + (Directory.GetFiles(dir).Length + 1) + ".txt");
            File.WriteAllText(job, Render() + string.Format("copies={0} collated={1} pages={2}-{3}\n", nCopies, collated, startPageN, endPageN));
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            if (layout == null)
                throw new InvalidOperationException("Load report failed.");
            File.WriteAllText(fileName, formatType + "\n" + Render());
        }

        private string Render()
        {
            var sb = new StringBuilder();
            sb.Append("layout=").Append(fileName).Append('\n').Append(layout).Append('\n');
            if (logon != null)
                sb.Append("logon=").Append(logon).Append('\n');
            foreach (var p in parameters)
                sb.Append(p.Key).Append('=').Append(p.Value).Append('\n');
            return sb.ToString();
        }

        public void Close()
        {
            layout = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}

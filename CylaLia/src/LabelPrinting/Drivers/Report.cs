namespace CylaLia.LabelPrinting.Drivers
{
    /// <summary>
    /// A layout to print: callers put the path of the layout (or PDF) in ReportFile as text.
    /// </summary>
    public class Report
    {
        public string ReportName { get; set; }
        public byte[] ReportFile { get; set; }

        public Report()
        {
        }

        public Report(string reportName, byte[] reportFile)
        {
            ReportName = reportName;
            ReportFile = reportFile;
        }
    }
}

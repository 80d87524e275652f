namespace CylaLia.LabelPrintingProxy.API.Models
{
    /// <summary>
    /// The files of one print request in the IN folder, as ProxyClient.OnPrint writes them.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// {RequestId}_{TemplateCode}_{NoOfCopies}_Run.da1: the RunParameters XML.
        /// </summary>
        public string RunParametersFile { get; set; }
        /// <summary>
        /// {RequestId}_{TemplateCode}_{NoOfCopies}_Rep.dat: the report's header line.
        /// </summary>
        public string ReportFile { get; set; }
        /// <summary>
        /// {RequestId}_{time}_Run.da2: the report's detail lines.
        /// </summary>
        public string[] DetailFiles { get; set; }
    }
}

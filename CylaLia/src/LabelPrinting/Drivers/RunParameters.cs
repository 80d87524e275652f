using System;

namespace CylaLia.LabelPrinting.Drivers
{
    /// <summary>
    /// Values of one print request; the gateway sends them as XML.
    /// </summary>
    [Serializable]
    public class RunParameters
    {
        public string RequestId { get; set; }
        public string TemplateCode { get; set; }
        public string PrinterCode { get; set; }
        public int NoOfCopies { get; set; }
        public int StartFrom { get; set; }
        public int Counter { get; set; }
        public string StringPar1 { get; set; }
        public string StringPar2 { get; set; }
        public int IntPar1 { get; set; }
        public int IntPar2 { get; set; }
        public DateTime DatePar1 { get; set; }
    }
}

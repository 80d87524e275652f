using System;

namespace CylaLia.LabelPrinting.Drivers
{
    /// <summary>
    /// One setting of a driver; Value holds whatever the driver gives it (a number, a name, a flag).
    /// </summary>
    public interface IDriverProperty
    {
        string ParameterCode { get; set; }
        string ParameterName { get; set; }
        string Description { get; set; }
        dynamic Value { get; set; }
        Type ValueType { get; set; }
        Type ItemSourceType { get; set; }
        object ItemSourceValue { get; set; }
    }

    public class DriverProperty : IDriverProperty
    {
        public string ParameterCode { get; set; }
        public string ParameterName { get; set; }
        public string Description { get; set; }
        public dynamic Value { get; set; }
        public Type ValueType { get; set; }
        public Type ItemSourceType { get; set; }
        public object ItemSourceValue { get; set; }
    }
}

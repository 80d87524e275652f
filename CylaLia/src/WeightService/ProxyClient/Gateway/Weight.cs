using System;

namespace CylaLia.Gateway.Plugin.Interfaces.Models.Weight
{
    /// <summary>
    /// A scale as the gateway knows it.
    /// </summary>
    public class WeightDefinition
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string BarCode { get; set; }
        public string Localization { get; set; }
        public string Range { get; set; }
        public string Tolerance { get; set; }
        public int SessionLifetime { get; set; }
    }

    /// <summary>
    /// One reading sent to the gateway.
    /// </summary>
    public class WeightMeasurement
    {
        public float GrossWeight { get; set; }
        public float NetWeight { get; set; }
        public float TarWeight { get; set; }
        public string SerialNo { get; set; }
        public string UoM { get; set; }
        public DateTime TimeSignature { get; set; }
    }

    /// <summary>
    /// What the gateway tells a scale to do.
    /// </summary>
    public enum ControlInstructions
    {
        START,
        STOP,
        TARA,
        ZERO
    }
}

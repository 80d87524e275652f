using System.Xml.Serialization;
using NLog;

namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// CWSSetting
    /// </summary>
    public class CustomWeightScaleSetting
    {
        /// <summary>
        /// Nazwa
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Dla serwera czy komputera.
        /// </summary>
        public SettingScope Scope { get; set; }
        /// <summary>
        /// Przechowuje wartości,które mogą przyjmować zmienne.
        /// </summary>
        public string Value { get; set; }
    }
}

using System;

namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Opisuje informacje o wadze.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    sealed public class WeightScaleInfoAttribute : System.Attribute
    {
        /// <summary>
        /// Fixed when the attribute is created; there is no setter.
        /// </summary>
        private readonly string _ComponentUniqueIUD;
        /// <summary>
        /// Nadajemy 
        /// </summary>
        /// <param name="compunentUid"></param>
        public WeightScaleInfoAttribute(string compunentUid)
        {
            // Stored as given, with no null or empty check.
            this._ComponentUniqueIUD = compunentUid;
        }
        /// <summary>
        /// Wersja
        /// </summary>
        private string Version { get; set; }

        /// <summary>
        /// Unikalny numer producenta.
        /// 
        /// </summary>
        public string ComponentUniqueIUD { get { return _ComponentUniqueIUD; } }
        /// <summary>
        /// Optional named argument; left null when not given in the attribute usage.
        /// </summary>
        public string WeightScaleComponentFullName { get; set; }
        /// <summary>
        /// Producent wagi.
        /// </summary>
        public string WeightScaleManufacturer { get; set; }
    }
    /// <summary>
    /// Has no members; WeightScale.WeightScaleInfo holds an instance of it.
    /// </summary>
    public class WeightScaleInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public WeightScaleInfo()
        {
        }
    }

}

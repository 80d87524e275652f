using CylaLia.WeightService.ProxyClient.Models;
using System;
using System.Collections.ObjectModel;

namespace WeightScaleConfigurationManager.Models
{
    public class PrinterModel : BasePrintModel
    {
        public ObservableCollection<PrinterSetting> parameters { get; set; }
    }
    /// <summary>
    /// The setter discards the result of its Name comparison, so assigning Value only stores it,
    /// whether Name is set before or after.
    /// </summary>
    public class PrinterSetting
    {
        private string _value;
        public string Name { get; set; }
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                Name?.Equals("Driver", StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}

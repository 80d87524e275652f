/*
 * Holds proxy client settings (a web address plus observable lists of weight scales and printers)
 * and raises PropertyChanged when WebAddress is set, so bound views can refresh.
 */
using System;
using System.ComponentModel;
using WeightScaleConfigurationManager.Models;
using System.Collections.ObjectModel;

namespace CylaLia.WeightService.ProxyClient.Models
{
    public class Configuration : INotifyPropertyChanged
    {
        public string WebAddress
        {
            get
            {
                return _webAddress;
            }
            set
            {
                _webAddress = value;

                // Fires on every assignment, even when the new value equals the old one.
                OnPropertyChanged("WebAddress");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            // Copying the delegate first keeps a handler that unsubscribes after the null check
            // from causing a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public  ObservableCollection<WeightScaleModel> weightScales { get; set; } = new ObservableCollection<WeightScaleModel>();
        public  ObservableCollection<PrinterModel> Printers { get; set; } =new ObservableCollection<PrinterModel>();
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        string _webAddress = String.Empty;


    }
}

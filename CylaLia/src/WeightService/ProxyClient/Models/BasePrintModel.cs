/*
 * Describes one device: its driver, status, descriptive strings and list of named settings.
 * GetSettingsFromParameter turns those settings into the settings object a driver is initialized
 * with. AddToQueue feeds request entries into a thread-safe queue held per device.
 */
using CylaLia.LabelPrinting.Drivers;
using CylaLia.ProcessForce.WeightScaleBase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WeightScaleConfigurationManager.Models;

namespace CylaLia.WeightService.ProxyClient.Models;
public class BasePrintModel
{
    public IDriver device;
    public Status status;
    public ObservableCollection<WeightScaleSetting> parameters { get; set; }

    string _id;
    public string Id { get { return _id; } set { _id = value; } }
    string _Localization;
    public string Localization { get { return _Localization; } set { _Localization = value; } }
    string _Barcode;
    public string Barcode { get { return _Barcode; } set { _Barcode = value; } }
    string _Name;
    public string Name { get { return _Name; } set { _Name = value; } }
    string _Tolerance;
    public string Tolerance { get { return _Tolerance; } set { _Tolerance = value; } }
    string _Range;
    public string Range { get { return _Range; } set { _Range = value; } }
    /// <summary>
    /// Builds a new settings object on every call, with one global-scope entry per setting in list
    /// order. The local variable shadows the property, so `this.` is what reaches the setting list.
    /// A null list throws when the foreach starts.
    /// </summary>
    public CustomWeightScaleSettings GetSettingsFromParameter()
    {
        var parameters = new CustomWeightScaleSettings();
        foreach (var p in this.parameters)
        {
            parameters.Parameters.Add(new CustomWeightScaleSetting
            {
                Scope = SettingScope.Global,
                Name = p.Name,
                Value = p.Value
            });
        }

        return parameters;
    }

    /// <summary>
    /// A ConcurrentQueue lets AddToQueue be called from several threads without taking a lock.
    /// </summary>
    private ConcurrentQueue<QueueElem> requestQueue = new ConcurrentQueue<QueueElem>();

    internal void AddToQueue(QueueElem qElem)
    {
        requestQueue.Enqueue(qElem);
    }

    private List<WeightEvArgs> stabileWeightResult = new List<WeightEvArgs>();
}

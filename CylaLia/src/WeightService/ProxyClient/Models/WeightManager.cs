/*
 * Connects the configured weight scales to their drivers and keeps them reading. Initialize
 * matches each scale's "Driver" setting to a driver, creates a device instance from that driver's
 * runtime type, stores a list copy of the scales, and then runs one pass of ConnectWeightScales.
 * That pass runs under a lock. It starts continuous reading on connected scales and reconnects any
 * scale that has been silent too long. A scale that is not connected is initialized, connected,
 * subscribed to and started.
 */
using Cylalia.WeightScale;
using CylaLia.ProcessForce.WeightScaleBase;
using CylaLia.WeightService.ProxyClient.SignalrImplementation;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using WeightScaleConfigurationManager.Models;

namespace CylaLia.WeightService.ProxyClient.Models;
public class WeightManager
{
    public static ProxyClient proxyClient;
    bool _IsConnectingToWeightScales;
    public bool IsConnectingToWeightScales { get { return _IsConnectingToWeightScales; } set { _IsConnectingToWeightScales = value; } }
    private readonly object SyncObject = new object();
    public List<WeightScaleModel> weightScales = new List<WeightScaleModel>();
    internal void Initialize(System.Collections.ObjectModel.ObservableCollection<WeightScaleModel> weightScales, List<CylaLia.ProcessForce.WeightScaleBase.WeightScale> driverList)
    {
        try
        {
            ProxyClient.logger.Log(LogLevel.Trace, "Start WeightManager Initialize");

            using var enumerator = weightScales.GetEnumerator();
            while (enumerator.MoveNext())
            {
                WeightScaleModel scale = enumerator.Current;
                // First throws when a scale has no "Driver" setting or no driver has a matching
                // component name. That aborts Initialize, so later scales get no device and no
                // connection pass runs.
                var driver = driverList.Where(p => p.WeightScaleInfoAttribute.WeightScaleComponentFullName == scale.parameters.Where(t => t.Name == "Driver").First().Value).First();
                Type driverType = driver.GetType();
                // Only the driver's type is used here; the helper creates the device instance from
                // it.
                scale.device = WeightScaleHelper.Initialize(driverType);
            }
            this.weightScales = weightScales.ToList();
            ConnectWeightScales();

            ProxyClient.logger.Log(LogLevel.Trace, "End WeightManager Initialize");
        }
        catch (Exception e)
        {
            ProxyClient.logger.Error(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// The method contains no await, so the whole pass runs synchronously on the caller's thread.
    /// The flag is set before the lock is taken, so it already reads true while another pass still
    /// holds the lock.
    /// </summary>
    public async void ConnectWeightScales()
    {
        IsConnectingToWeightScales = true;

        lock (SyncObject)
        {
            foreach (var scale in weightScales)
            {
                try
                {
                    ProxyClient.logger.Log(LogLevel.Trace, "Check scale: " + scale.ID + " " +scale.Name);
                    // A scale that is already connected never reaches the initialize and connect
                    // steps below; both branches end in continue.
                    if (scale.device.IsConnected())
                    {
                        if (!scale.device.IsContiniousReadEnabled())
                        {
                            scale.device.StartContiniousRead();
                            ProxyClient.logger.Log(LogLevel.Trace, scale.ID + " " + scale.Name + "  Start Continous Readed");
                        }
                        else
                        {

                            // The timeout is measured from the last recorded message. For example,
                            // a last message 12 s ago gives 12 > 10, so the device reconnects; at
                            // 8 s nothing happens this pass.
                            if (DateTime.Now.Subtract(scale.LastRecorderMessageDate).TotalSeconds > 10)
                            {
                                scale.device.Reconnect();
                                // Removing the handler before adding it leaves exactly one
                                // subscription, even when an earlier pass already attached it.
                                scale.device.DataReaded -= scale.OnScaleDataReaded;
                                scale.device.DataReaded += scale.OnScaleDataReaded;
                                continue;
                            }
                        }
                        continue;
                    }

                    // Settings are rebuilt from the scale's parameter list on each fresh connect,
                    // so edited parameters take effect here.
                    scale.device.Initialize(scale.GetSettingsFromParameter());
                    ProxyClient.logger.Log(LogLevel.Trace, scale.ID + " " + scale.Name + "  Initialized");


                    scale.device.Connect();
                    scale.device.DataReaded -= scale.OnScaleDataReaded;
                    scale.device.DataReaded += scale.OnScaleDataReaded;
                    ProxyClient.logger.Log(LogLevel.Trace, scale.ID + " " +scale.Name + "  Connected");


                    scale.device.StartContiniousRead();
                    ProxyClient.logger.Log(LogLevel.Trace, scale.ID + " " +scale.Name + "  Start Continous Readed");

                }
                catch (Exception e)
                {
                    // One failing scale is logged and skipped so the rest of the pass still runs.
                    ProxyClient.logger.Error(e, e.Message);
                    continue;
                }
            }
            // Cleared once every scale of the pass has been checked.
            IsConnectingToWeightScales = false;
        }
    }
}

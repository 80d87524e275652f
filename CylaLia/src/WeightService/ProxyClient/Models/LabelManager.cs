/*
 * Takes the configured printers and the available printer drivers, and looks up each printer's
 * driver by the value of its "Driver" setting. It keeps its own list copy of the printers. Any
 * failure is logged and rethrown to the caller.
 */
using CylaLia.LabelPrinting.Core;
using CylaLia.LabelPrinting.Drivers;
using CylaLia.WeightService.ProxyClient.SignalrImplementation;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using WeightScaleConfigurationManager.Models;

namespace CylaLia.WeightService.ProxyClient.Models;
public class LabelManager
{
    public static ProxyClient proxyClient;
    bool _IsConnectingToLabels;
    public bool IsConnectingToLabels { get { return _IsConnectingToLabels; } set { _IsConnectingToLabels = value; } }
    private readonly object SyncObject = new object();
    public List<PrinterModel> printers = new List<PrinterModel>();
    internal void Initialize(System.Collections.ObjectModel.ObservableCollection<PrinterModel> printers, List<IDriver> printerDriverList)
    {
        try
        {
            ProxyClient.logger.Log(LogLevel.Trace, "Start LabelManager Initialize");

            using var enumerator = printers.GetEnumerator();
            while (enumerator.MoveNext())
            {

                PrinterModel printer = enumerator.Current;
                // First throws InvalidOperationException when a printer has no "Driver" setting.
                // The catch below logs that and rethrows it, which ends Initialize for all
                // printers.
                var deviceProperty = printerDriverList.Where(p => p.DriverName.Equals(printer.parameters.Where(t => t.Name == "Driver").First().Value
                        )).FirstOrDefault();

                // The whole collection is copied again on every pass. With no printers the loop
                // never runs, so the previous list stays in place.
                this.printers = printers.ToList();
            }

            ProxyClient.logger.Log(LogLevel.Trace, "End LabelManager Initialize");
        }
        catch (Exception e)
        {
            ProxyClient.logger.Error(e, e.Message);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }
}

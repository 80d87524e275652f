/*
 * Sends a PDF to a printer in one of two ways. ExecPrintPDFPrinter loads the PDF driver, copies
 * matching printer settings onto the driver's properties, prints through InstalledPrinterBM and
 * logs any failure without rethrowing it. PrintPdf instead has the shell open the file with the
 * printto verb, then closes or kills the launched process.
 */
using CylaLia.LabelPrinting.API;
using CylaLia.LabelPrinting.Core;
using CylaLia.LabelPrintingProxy.Core.tools;
using CylaLia.LabelPrinting.Drivers;
using CylaLia.LabelPrintingProxy.API.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using WeightScaleConfigurationManager.Models;

namespace CylaLia.WeightService.ProxyClient
{
    internal class PrintPDF
    {
        internal void ExecPrintPDFPrinter(PrinterModel selectedPrinter, string pdfFile)
        {
            string driverName = "PDFDriver.dll";
            string PrinterName = selectedPrinter.Name;

            InstalledPrinterBM iprinter = new InstalledPrinterBM();

            IDriver driver = SingletonBaseClass<DriverManager>.Instance.GetDriverFromFilename(driverName);
            iprinter.AssignADriver(driver);

            RunParameters rp = new RunParameters();

            rp.StringPar1 = "Test";

            var reportFolder = Path.Combine(Directory.GetParent(SingletonBaseClass<DriverManager>.Instance.DriversPath).FullName, @"Reports");

            byte[] bytesReportFile = Encoding.ASCII.GetBytes(pdfFile);
            Report report = new Report();
            report.ReportFile = bytesReportFile;
            report.ReportName = pdfFile;
            try
            {
                List<IDriverProperty> ds = driver.DriverSettings;
                List<IDriverProperty> nds = new List<IDriverProperty>();

                foreach (var p in ds)
                {
                    // Takes the first setting whose Name matches, ignoring case; unmatched driver
                    // parameters keep their existing values.
                    var _param = selectedPrinter.parameters.FirstOrDefault(x => x.Name.Equals(p.ParameterName, StringComparison.CurrentCultureIgnoreCase));
                    if (_param != null)
                    {
                        p.ItemSourceValue = _param.Value;
                        // A rejected Value is only logged, and the property is still passed on
                        // with ItemSourceValue already set.
                        try { p.Value = _param.Value; }
                        catch (Exception ex)
                        {
                            ProxyClient.logger.Log(LogLevel.Trace, $"Error select printer. Message: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                       }
                    }

                    // Every driver property is added, whether it was matched or not.
                    nds.Add(p);
                }
                // If no PhysicalName setting exists, reading Value throws, and the catch below
                // logs the error instead of printing.
                rp.PrinterCode = selectedPrinter.parameters.FirstOrDefault(q => q.Name.Equals("PhysicalName", StringComparison.CurrentCultureIgnoreCase)).Value;
                iprinter.Print(PrinterName, rp, report, nds);

                ProxyClient.logger.Log(LogLevel.Trace, $"Printed '{pdfFile}' on '{rp.PrinterCode}' sucessfull");
            }
            catch (Exception ex)
            {
                ProxyClient.logger.Log(LogLevel.Trace, $"Error print PDF. Message: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }
        internal bool PrintPdf(string printerName, string fileName)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                // The printto verb opens the file with its registered application and passes it
                // the quoted printer name.
                info.Verb = "printto";
                info.FileName = fileName;
                info.Arguments = "\"" + printerName + "\"";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;

                using Process p = new Process();
                p.StartInfo = info;
                p.Start();

                // Allows eight seconds for the job to be sent, then asks the main window to close
                // and kills the process if that request fails.
                p.WaitForInputIdle();
                System.Threading.Thread.Sleep(8000);
                if (false == p.CloseMainWindow())
                    p.Kill();

                // True only means no exception occurred, not that the page printed.
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }
    }
}

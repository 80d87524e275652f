/*
 * Ties a printer name to one IDriver and forwards print requests to it, logging failed results and
 * exceptions. AssignADriver must be called before Print; otherwise the null driver throws inside
 * Print, and that exception is logged and rethrown.
 */
using CylaLia.LabelPrinting.Drivers;
using NLog;
using System;
using System.Collections.Generic;

namespace CylaLia.LabelPrinting.API
{
    /// <summary>
    /// A printer installed on this machine, printing through the driver assigned to it.
    /// </summary>
    public class InstalledPrinterBM
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private IDriver driver;

        public void AssignADriver(IDriver driver)
        {
            this.driver = driver;
        }

        /// <summary>
        /// printerName only appears in the log lines; the driver gets the report, runParameters and
        /// driverProperties.
        /// </summary>
        public PrintResult Print(string printerName, RunParameters runParameters, Report report, List<IDriverProperty> driverProperties)
        {
            try
            {
                logger.Trace($"Print {report.ReportName} on {printerName} by {driver.DriverName}");
                var result = driver.Print(report, runParameters, driverProperties);
                // An unsuccessful result is logged but still returned, not thrown.
                if (!result.Success)
                {
                    logger.Error($"Print on {printerName} failed: {result}");
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}

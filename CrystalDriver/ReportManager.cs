/*
 * Sends an already loaded and logged-on Crystal document to a named printer, reporting a missing
 * printer as false and any other error as an exception.
 */
using System;
using CylaLia.LabelPrinting.Drivers;
using CrystalDecisions.CrystalReports.Engine;

using NLog;

namespace CrystalDriver
{
    class ReportManager
    {
        public static Logger logger = LogManager.GetLogger("CrystalLogger");

        /// <summary>
        /// Prints one copy of the loaded document on parameters.PrinterCode; false when no printer
        /// is given.
        /// </summary>
        public static bool PrintReportDocument(ReportDocument rm, RunParameters parameters, string blobData, int labelNo)
        {
            try
            {
                // With a null or empty PrinterCode only a warning is logged and nothing is
                // printed.
                if (string.IsNullOrEmpty(parameters.PrinterCode))
                {
                    logger.Warn(string.Format("No printer for label {0}", labelNo));
                    return false;
                }
                logger.Trace(string.Format("Print label {0} of {1} on {2}", labelNo, blobData, parameters.PrinterCode));
                // The printer name has to be set before PrintToPrinter, which sends the job to it.
                rm.PrintOptions.PrinterName = parameters.PrinterCode;
                // One copy, not collated; start and end page 0 print every page.
                rm.PrintToPrinter(1, false, 0, 0);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}

/*
 * A driver plug-in that prints a PDF by running the lp command. Both IDriver overloads end in
 * Print(report, parameters): the settings overload first stores a copy of the given settings, and
 * the full overload ignores the report parameters and the connection. Failures never leave Print
 * as exceptions; they come back as errors in the PrintResult, code 1 when lp exits non-zero and
 * code 3 when something throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using CylaLia.LabelPrinting.Drivers;

using NLog;

namespace PDFDriver
{
    /// <summary>
    /// Prints a PDF file through the operating system's print queue (lp).
    /// </summary>
    public class PDFDriver : IDriver
    {
        public static Logger logger = LogManager.GetLogger("PDFLogger");

        private List<IDriverProperty> driverSettings;

        public string DriverName { get; set; }
        public List<IDriverProperty> DriverSettings { get => driverSettings; set => driverSettings = value; }

        public PDFDriver()
        {
            logger.Trace("Init - PDF Driver");
            DriverName = "PDFDriver";
            DriverSettings = new List<IDriverProperty>();

            // RequestManager fills this value from the printer's parameter of the same name and
            // also puts that name into PrinterCode, which is what lp is given.
            DriverSettings.Add(new DriverProperty
            {
                ParameterName = "PhysicalName",
                Description = "Printer Physical Name",
                ValueType = typeof(string),
                Value = "None",
                ItemSourceType = typeof(List<KeyValuePair<string, string>>)
            });
        }

        public PrintResult Print(Report report, RunParameters parameters, IList<IDriverProperty> dpList)
        {
            // A copy, so later changes to the caller's list do not reach this driver.
            driverSettings = new List<IDriverProperty>(dpList);
            return Print(report, parameters);
        }

        public PrintResult Print(Report report, RunParameters parameters, List<KeyValuePair<string, string>> repParameters, string connection, IList<IDriverProperty> dpList)
        {
            // A PDF reads no data: the report parameters and the connection are not used.
            return Print(report, parameters, dpList);
        }

        /// <summary>
        /// Sends the PDF whose path is in report.ReportFile to the printer parameters.PrinterCode,
        /// NoOfCopies times (0 means once).
        /// </summary>
        public PrintResult Print(Report report, RunParameters parameters)
        {
            PrintResult printResult = new PrintResult();
            try
            {
                // ReportFile holds the PDF's path as bytes, the way RequestManager stores it.
                string pdfFile = Encoding.ASCII.GetString(report.ReportFile);
                // Example: NoOfCopies 0 gives one copy, 3 gives three.
                int noOfCopies = parameters.NoOfCopies == 0 ? 1 : parameters.NoOfCopies;
                logger.Trace(string.Format("Print {0} on {1}, copies {2}", pdfFile, parameters.PrinterCode, noOfCopies));

                // Example: printer Lab1, 2 copies and /tmp/a.pdf run lp -d "Lab1" -n 2
                // "/tmp/a.pdf"; the quotes keep names with spaces together.
                ProcessStartInfo info = new ProcessStartInfo("lp", string.Format("-d \"{0}\" -n {1} \"{2}\"", parameters.PrinterCode, noOfCopies, pdfFile));
                // Redirecting the output requires UseShellExecute to be false.
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;

                using (Process p = Process.Start(info))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    logger.Trace("lp: " + output + error);
                    // A non-zero exit is lp's failure signal; its error text becomes error 1.
                    if (p.ExitCode != 0)
                    {
                        printResult.AddError((int)1, error);
                        logger.Error("Error Spotted. Message = " + error);
                    }
                }
            }
            catch (Exception exGeneral)
            {
                // Code 3 covers anything thrown, such as lp not being found or a null ReportFile.
                printResult.AddError((int)3, exGeneral.Message);
                logger.Error("Error spotted. Message: " + exGeneral.Message + Environment.NewLine);
            }
            return printResult;
        }
    }
}

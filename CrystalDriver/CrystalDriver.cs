/*
 * Implements a label-printing driver on top of Crystal Reports, turning a stored report into
 * printed copies and, optionally, PDF files. A report reaches the printer by one of two paths: the
 * Report overloads decode the report bytes and load them as a Crystal document, while the
 * connection overloads parse a connection string into SQL settings and let BlobManager2 build the
 * document. Both paths end in a PrintDocument overload. That method prints each copy through
 * ReportManager, optionally exports a PDF after each copy, records failures in a PrintResult with
 * codes 1, 2 or 3, and closes and disposes the document. The driverSettings list is shared state:
 * the constructor fills it with defaults, and the dpList overloads and Test replace it for every
 * later call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using CylaLia.LabelPrinting.Drivers;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;

using NLog;
using System.IO;

namespace CrystalDriver

{
    public class CrystalDriver : IDriver
    {
        /// <summary>
        /// Static, so every driver instance writes to the same "CrystalLogger" logger.
        /// </summary>
        public static Logger logger = LogManager.GetLogger("CrystalLogger");

        /// <summary>
        /// Read by PrintDocument and GetOutputPathPDFFromProperties; any overload that takes dpList
        /// swaps it wholesale, so settings from one call persist into the next.
        /// </summary>
        private List<CylaLia.LabelPrinting.Drivers.IDriverProperty> driverSettings;

        public string TestReportFile { get; set; }
        public string ShortDriverName { get; set; }
        public string DriverName { get; set; }
        public string DriverFileName { get; set; }
        public List<IDriverProperty> DriverSettings { get => driverSettings; set => driverSettings = value; }

        /// <summary>
        /// Fills the names and the three default settings; the object is usable for printing
        /// without any further setup.
        /// </summary>
        public CrystalDriver()
        {
            logger.Trace("Init - Crystal Driver");
            TestReportFile = "LabelPrintingAyCrystalLayout.rpt";
            ShortDriverName = "Crystal";
            DriverName = "CrystalDriver";
            DriverSettings = new List<IDriverProperty>();
            InitializeProperties();
        }

        /// <summary>
        /// SaveAsPdf defaults to 1, so PDF export is on unless a caller's settings turn it off.
        /// </summary>
        private void InitializeProperties()
        {

            // The keys "0" and "1" matter because PrintDocument enables PDF export only when the
            // setting's Value.ToString() equals "1".
            var yesNoList = new List<KeyValuePair<string, string>>();
            yesNoList.Add(new KeyValuePair<string, string>("0", "False"));
            yesNoList.Add(new KeyValuePair<string, string>("1", "True"));

            DriverSettings.Add(new DriverProperty
            {
                ParameterName = "SaveAsPdf",
                Description = "Save the file to pdf format",

                ValueType = typeof(int),
                Value = 1,
                ItemSourceType = typeof(List<KeyValuePair<string, string>>),
                ItemSourceValue = yesNoList
            });

            DriverSettings.Add(new DriverProperty
            {
                ParameterName = "PhysicalName",
                Description = "Printer Physical Name",
                ValueType = typeof(string),
                Value = "None",
                ItemSourceType = typeof(List<KeyValuePair<string, string>>)
            });

            // "Default" makes GetOutPutPathPDF fall back to the driver's report folder instead of
            // treating the value as a path.
            DriverSettings.Add(new DriverProperty
            {
                ParameterName = "OutputPathPDF",
                Description = "Output Path PDF",
                ValueType = typeof(string),
                Value = "Default",
                ItemSourceType = typeof(string)
            });

        }

        /// <summary>
        /// Goes through the Report overload of PrintDocument, which loads the report from the
        /// Report's file bytes, using whatever driverSettings currently holds.
        /// </summary>
        public PrintResult Print(Report report, RunParameters parameters)
        {
            return PrintDocument(report, parameters);
        }



        /// <summary>
        /// The list is copied, so later changes to dpList by the caller do not affect the driver,
        /// but the copy stays in place after this call returns.
        /// </summary>
        public PrintResult Print(Report report,
            RunParameters parameters,
            IList<IDriverProperty> dpList)
        {
            driverSettings = new List<IDriverProperty>(dpList);
            return Print(report, parameters);
        }

        /// <summary>
        /// Builds the document from a database connection instead of loading the Report's bytes
        /// directly; the connection string is parsed into a dictionary read under the keys
        /// databaseName, serverName, userName, password and NDBName, and absent keys leave their
        /// variable null.
        /// </summary>
        public PrintResult Print(Report report, RunParameters parameters, 
            List<KeyValuePair<string, string>> repParameters, string connection)
        {
            var parameterDict = DictionaryBuilder.buildDictFromString(connection);
            string blobData = string.Empty;

            // blobData is passed by ref to BlobManager2, so it is the report bytes as UTF-8 text
            // going in and may be replaced by that call.
            blobData = Encoding.UTF8.GetString(report.ReportFile);
            logger.Trace("ReportName from Report model: " + report.ReportName);
            logger.Trace("ReportFile from Report File: " + report.ReportFile?.ToString());

            String company, sqlServer, sqlUserName, sqlPassword, NDBName;
            parameterDict.TryGetValue("databaseName", out company);
            parameterDict.TryGetValue("serverName", out sqlServer);
            parameterDict.TryGetValue("userName", out sqlUserName);
            parameterDict.TryGetValue("password", out sqlPassword);
            parameterDict.TryGetValue("NDBName", out NDBName);

            // With no explicit NDBName, a server written as "name@host" is split at the first '@':
            // "ndb@host:30015" gives NDBName "ndb" and server "host:30015". An '@' at index 0
            // fails the > 0 test, so no split happens.
            if (string.IsNullOrEmpty(NDBName))
            {
                int cdb_i = sqlServer.IndexOf("@");
                if (cdb_i > 0)
                {
                    NDBName = sqlServer.Substring(0, cdb_i);
                    sqlServer = sqlServer.Substring(cdb_i + 1);
                    logger.Trace("Detected NDB");
                }
            }

            var blobConnection = new BlobManager2.Conf
            {
                Company = company,
                SQLServer = sqlServer,
                SQLUserName = sqlUserName,
                SQLPassword = sqlPassword,
                NDBName = NDBName
            };

            // PrintDocument closes and disposes this document in its finally block, so it must not
            // be used after the call.
            CrystalDecisions.CrystalReports.Engine.ReportDocument rm = BlobManager2.GetReportDocument(ref blobData, blobConnection, repParameters);
            logger.Trace("Print document");

            return PrintDocument(rm, parameters);
        }
        /// <summary>
        /// Fetches a report from the company service through BlobManager2 and prints it with a
        /// RunParameters that sets only PrinterCode; the current driverSettings still decide
        /// whether a PDF is written.
        /// </summary>
        public PrintResult PrintTestReport(
            string printer, 
            SAPbobsCOM.CompanyService companyService, 
            string company, 
            string sqlServer, 
            string sqlUserName,
            string sqlPassword,
            string NDBName,
            string reportType = "INV20002")
        {
            logger.Trace(string.Format("Start getting Report from SAP: {0} ", reportType));
            var testResult = BlobManager2.GetReportToTest(companyService, company, sqlServer, sqlUserName, sqlPassword, NDBName, reportType);
            logger.Trace(string.Format("End getting Report from SAP: {0}, filename {1} ", reportType, testResult.fileName));
            logger.Trace("Print test report document");
            return PrintDocument(testResult.doc, new RunParameters { PrinterCode = printer });
        }


        /// <summary>
        /// An empty, "Default" or "Custom" setting all resolve to the driver's report folder; any
        /// other value is used as the folder path as given.
        /// </summary>
        private string GetOutPutPathPDF()
        {

            string OutPutPathPDFsettings = GetOutputPathPDFFromProperties();

            if (string.IsNullOrEmpty(OutPutPathPDFsettings) || OutPutPathPDFsettings.Equals("Default") || OutPutPathPDFsettings.Equals("Custom"))
            {
                return GetDefaultOutputPathPDF();
            }

            return OutPutPathPDFsettings;
        }

        /// <summary>
        /// Takes the first OutputPathPDF entry. A missing entry or an empty or null value yields
        /// "Default". If the lookup itself throws, for example because driverSettings is null, the
        /// exception is swallowed and an empty string is returned, which GetOutPutPathPDF also maps
        /// to the default folder.
        /// </summary>
        private string GetOutputPathPDFFromProperties()
        {
            string outPutPathPDF = string.Empty;
            try
            {
                var OutputPathPDFSetting =
                         (from c in driverSettings
                          where c.ParameterName == "OutputPathPDF"
                          select c).FirstOrDefault();
                if (OutputPathPDFSetting != null && OutputPathPDFSetting.Value != null)
                {

                    outPutPathPDF = OutputPathPDFSetting.Value;
                }

                if (string.IsNullOrEmpty(outPutPathPDF))
                {

                    outPutPathPDF = "Default";
                }
            }
            catch (Exception) { }


            logger.Trace("Output path to PDF: " + outPutPathPDF);
            return outPutPathPDF;
        }

        private string GetDefaultOutputPathPDF()
        {
            // The folder depends on ShortDriverName ("Crystal" by default), so changing that
            // property moves where PDFs go.
            string outPutPathPDF = FolderPaths.ReportDir(ShortDriverName);
            logger.Trace("Default outut path to PDF: " + outPutPathPDF);
            return outPutPathPDF;
        }

        /// <summary>
        /// Prints an already built document. A failure in one copy's print or export is recorded
        /// and the loop moves on to the next copy, so a single call can return several errors.
        /// </summary>
        public PrintResult PrintDocument(ReportDocument rm, RunParameters parameters)
        {
            logger.Trace("Print Document Operation Print with 2 parameters (ReportDocument, RunParameters)");
            PrintResult printResult = new PrintResult();
            try
            {
                string outPutPathPDF = string.Empty;

                // A copy count of 0 is treated as 1; a negative count makes the loop below run
                // zero times, so nothing is printed or exported.
                int noOfCopies = parameters.NoOfCopies == 0 ? 1 : parameters.NoOfCopies;

                logger.Trace("Number of copies: " + noOfCopies.ToString());

                IDriverProperty saveAsPdfSetting = (from c in driverSettings
                                                    where c.ParameterName == "SaveAsPdf"
                                                    select c).FirstOrDefault();

                bool saveAsPdf = false;
                string outPutPathPDFsettings = string.Empty;

                // If there is no SaveAsPdf entry, the null dereference lands in this catch and
                // saveAsPdf stays false, so a settings list without the entry disables PDF export.
                try
                {
                    if (saveAsPdfSetting.Value != null
                    && saveAsPdfSetting.Value.ToString() == "1")
                    {
                        saveAsPdf = true;
                    }
                }
                catch (Exception) { }

                if (saveAsPdf)
                {
                    // The output folder is resolved once, before the loop, and reused for every
                    // copy.
                    outPutPathPDF = GetOutPutPathPDF();
                }

                for (int i = 0; i < noOfCopies; i++)
                {
                    try
                    {
                        logger.Trace("Use Report Manager to print a document.");
                        // Blob data is passed empty because the document is already built. The
                        // last argument counts up from StartFrom: StartFrom 5 with two copies
                        // passes 6, then 7.
                        ReportManager.PrintReportDocument(rm, parameters, string.Empty, parameters.StartFrom + i + 1);
                        logger.Trace("Print succeeded.");


                    }
                    catch (Exception printEx)
                    {
                        // Apostrophes become "//" in the recorded message; the logged message
                        // keeps the original text.
                        string message = printEx.Message.Replace("'", "//");
                        printResult.AddError(1, message);

                        logger.Error("Error Spotted. Message = " + printEx.Message);
                        if (printEx.InnerException != null)
                            logger.Error("InnerEx: " + printEx.InnerException.Message);
                    }



                    // The export runs after every print attempt, including failed ones, so a PDF
                    // can exist for a copy that did not print.
                    try
                    {

                        if (saveAsPdf)
                        {

                            // One file per copy, named RequestId_TemplateCode_Counter_copyIndex:
                            // request 7, template LBL and counter 3 give 7_LBL_3_0.pdf for the
                            // first copy. OutputFilePdf ends up holding the last file written.
                            string pdfName = string.Format("{0}_{1}_{2}_{3}", parameters.RequestId, parameters.TemplateCode, parameters.Counter, i);
                            string locationToSave = Path.Combine(outPutPathPDF, pdfName + ".pdf");
                            logger.Trace("Save as Pdf ? Yes. Loc: " + locationToSave);
                            rm.ExportToDisk(ExportFormatType.PortableDocFormat, locationToSave);
                            printResult.OutputFilePdf = locationToSave;

                        }
                        else
                        {
                            logger.Trace("Save as Pdf ? No");
                        }
                    }
                    catch (Exception exGlobalSettings)
                    {
                        printResult.AddError(2, exGlobalSettings.Message);
                        logger.Error("Error Spotted. Message = " + exGlobalSettings.Message + Environment.NewLine);
                    }

                }

            }
            catch (Exception exGeneral)
            {
                // Code 3 covers failures outside the per-copy blocks, such as a null parameters
                // object before the loop starts.
                printResult.AddError(3, exGeneral.Message);
                logger.Error("Error spotted. Message: " + exGeneral.Message + Environment.NewLine);
            }
            finally
            {
                // The document passed in is always closed and disposed here. Errors during the
                // pause, close or dispose are only logged and are not added to the result.
                if (rm != null)
                {
                    try
                    {
                        Thread.Sleep(800);
                        rm.Close();
                        rm.Dispose();
                    }
                    catch (Exception fex) { logger.Error("Error spotted finally. Message: " + fex.Message + Environment.NewLine); }
                }
            }
            return printResult;

        }
        /// <summary>
        /// Treats the decoded ReportFile text as something ReportDocument.Load accepts; Test builds
        /// it from a report path. The new document is created before the try block, so the finally
        /// block always closes it.
        /// </summary>
        public PrintResult PrintDocument(Report report, RunParameters parameters)
        {
            logger.Trace("Operation Print with 2 parameters");
            PrintResult printResult = new PrintResult();
            CrystalDecisions.CrystalReports.Engine.ReportDocument rm = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
            string outPutPathPDF = string.Empty;
            try
            {
                string blobData = string.Empty;

                blobData = Encoding.UTF8.GetString(report.ReportFile);
                logger.Trace("ReportName from Report model: " + report.ReportName);
                logger.Trace("ReportFile from Report File: " + report.ReportFile?.ToString());
                logger.Trace("Blobdata: " + blobData);
                int noOfCopies = parameters.NoOfCopies == 0 ? 1 : parameters.NoOfCopies;

                logger.Trace("Number of copies: " + noOfCopies.ToString());

                IDriverProperty saveAsPdfSetting = (from c in driverSettings
                                                    where c.ParameterName == "SaveAsPdf"
                                                    select c).FirstOrDefault();

                bool saveAsPdf = false;

                // A missing SaveAsPdf entry simply leaves PDF export off here.
                if (saveAsPdfSetting != null
                && saveAsPdfSetting.Value.ToString() == "1")
                {
                    saveAsPdf = true;
                }

                if (saveAsPdf)
                {

                    outPutPathPDF = GetOutPutPathPDF();

                }
                // Loading happens after the PDF path is resolved. A load failure goes to the outer
                // catch as code 3, and no copies are printed.
                rm.Load(blobData);

                for (int i = 0; i < noOfCopies; i++)
                {
                    try
                    {
                        logger.Trace("Use Report Manager to print a document.");
                        // A false return is only logged; it is not recorded as an error in the
                        // PrintResult.
                        if (ReportManager.PrintReportDocument(rm, parameters, blobData, parameters.StartFrom + i + 1))
                            logger.Trace("Print succeeded.");
                        else
                            logger.Trace("Print unsucceeded.");

                    }
                    catch (Exception printEx)
                    {
                        printResult.AddError(1, printEx.Message);

                        logger.Error("Error Spotted. Message = " + printEx.Message);
                        if (printEx.InnerException != null)
                            logger.Error("InnerEx: " + printEx.InnerException.Message);
                    }
                    try
                    {
                        if (saveAsPdf)
                        {

                            // The file name is ReportName followed directly by
                            // RequestId_Counter_copyIndex, with no separator: "Labels" with 7, 3
                            // and copy 0 gives Labels7_3_0.pdf. This overload does not set
                            // OutputFilePdf.
                            string counter = string.Format("{0}_{1}_{2}", parameters.RequestId, parameters.Counter, i);
                            string locationToSave = Path.Combine(outPutPathPDF, report.ReportName + counter + ".pdf");
                            logger.Trace("Save as Pdf ? Yes. Loc: " + locationToSave);
                            rm.ExportToDisk(ExportFormatType.PortableDocFormat, locationToSave);
                        }
                        else
                        {
                            logger.Trace("Save as Pdf ? No");
                        }
                    }
                    catch (Exception exGlobalSettings)
                    {
                        printResult.AddError(2, exGlobalSettings.Message);
                        logger.Error("Error Spotted. Message = " + exGlobalSettings.Message + Environment.NewLine);
                    }

                }

            }
            catch (Exception exGeneral)
            {
                printResult.AddError(3, exGeneral.Message);
                logger.Error("Error spotted. Message: " + exGeneral.Message + Environment.NewLine);
            }
            finally
            {
                if (rm != null)
                {
                    try
                    {
                        Thread.Sleep(800);
                        rm.Close();
                        rm.Dispose();
                    }
                    catch (Exception fex) { logger.Error("Error spotted finally. Message: " + fex.Message + Environment.NewLine); }
                }
            }
            return printResult;
        }



        /// <summary>
        /// Replaces the driver's settings with a single PrintToFile entry. Because SaveAsPdf is
        /// then missing, no PDF is exported. That settings list also remains in place for later
        /// calls.
        /// </summary>
        public PrintResult Test(string printercode, string reportpath)
        {
            logger.Trace("Operation Test");
            DriverSettings = new List<IDriverProperty>();

            DriverSettings.Add(new DriverProperty()
            {
                ParameterCode = "PrintToFile",
                ParameterName = "PrintToFile",
                Description = "Print report to file",
                Value = "True",
                ValueType = typeof(bool)
            });
            var rparameters = new RunParameters()
            {
                StringPar1 = "StringPar1",
                StringPar2 = "StringPar2",
                IntPar1 = 22,
                IntPar2 = 11,
                DatePar1 = DateTime.Today,
                PrinterCode = printercode
            };

            // The path is stored as ASCII bytes, and PrintDocument decodes them back as UTF-8, so
            // the round trip is exact only for ASCII paths.
            var myReport = new Report("CrystalTest", System.Text.Encoding.ASCII.GetBytes(reportpath));


            return Print(myReport, rparameters, DriverSettings);
        }
        /// <summary>
        /// Copies dpList into the driver's settings, then builds the document from the connection
        /// string like the four-argument overload.
        /// </summary>
        public PrintResult Print(Report report, RunParameters parameters, List<KeyValuePair<string, string>> repParameters, string connection, IList<IDriverProperty> dpList)
        {
            driverSettings = new List<IDriverProperty>(dpList);
            return Print(report, parameters, repParameters, connection);
        }
        /// <summary>
        /// Returns a constant, so a caller can check that the driver assembly loaded and responds.
        /// </summary>
        public string GetTestString()
        {
            return "OK";
        }
        /// <summary>
        /// Uses BlobManager rather than BlobManager2 and returns its result unchanged.
        /// </summary>
        public bool GetFile(string ReportCode, string FileName, SAPbobsCOM.CompanyService companyService)
        {
            return BlobManager.GetFile(ReportCode, FileName, companyService);
        }
    }

}

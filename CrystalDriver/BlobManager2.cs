/*
 * Turns a layout file into a Crystal ReportDocument that is logged on to the company database and
 * carries the report parameters. GetReportToTest chains the steps: BlobManager.GetFile fetches the
 * layout from SAP into the Crystal report folder, then GetReportDocument loads it. Both methods
 * log and rethrow, so an error inside GetReportDocument reaches the log twice when it is called
 * through GetReportToTest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;

using NLog;

namespace CrystalDriver
{
    class BlobManager2
    {
        public static Logger logger = LogManager.GetLogger("CrystalLogger");

        /// <summary>
        /// Logon values for the layout's database connection; NDBName may be null or empty.
        /// </summary>
        public class Conf
        {
            public string Company { get; set; }
            public string SQLServer { get; set; }
            public string SQLUserName { get; set; }
            public string SQLPassword { get; set; }
            public string NDBName { get; set; }
        }

        /// <summary>
        /// Loads the layout whose path is blobData, logs it on to the company database and sets
        /// the report parameters.
        /// </summary>
        public static ReportDocument GetReportDocument(ref string blobData, Conf conf, List<KeyValuePair<string, string>> repParameters)
        {
            try
            {
                logger.Trace("Load layout " + blobData);
                var rm = new ReportDocument();
                // The layout is loaded first, because the logon and the parameters act on the
                // loaded document.
                rm.Load(blobData);

                // A HANA tenant database (NDBName) is named beside the server.
                string server = string.IsNullOrEmpty(conf.NDBName) ? conf.SQLServer : conf.SQLServer + ";DATABASENAME=" + conf.NDBName;
                // Example: SQLServer "hana:30015" and NDBName "T1" give the server
                // "hana:30015;DATABASENAME=T1"; Company is passed as the database name.
                rm.SetDatabaseLogon(conf.SQLUserName, conf.SQLPassword, server, conf.Company);

                // Parameters are set in list order; an empty list sets none.
                foreach (var repParameter in repParameters)
                {
                    rm.SetParameterValue(repParameter.Key, repParameter.Value);
                }
                return rm;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Fetches the layout reportType from SAP into the driver's report folder and loads it.
        /// </summary>
        public static (ReportDocument doc, string fileName) GetReportToTest(SAPbobsCOM.CompanyService companyService, string company, string sqlServer, string sqlUserName, string sqlPassword, string NDBName, string reportType)
        {
            try
            {
                // Example: reportType "LBL1" is written to the Crystal report folder as LBL1.rpt,
                // replacing any earlier copy.
                string fileName = Path.Combine(FolderPaths.ReportDir("Crystal"), reportType + ".rpt");
                if (!BlobManager.GetFile(reportType, fileName, companyService))
                {
                    // GetFile has already logged the cause; this only reports that the layout
                    // could not be fetched.
                    throw new Exception(string.Format("Report {0} not found in SAP", reportType));
                }

                var conf = new Conf
                {
                    Company = company,
                    SQLServer = sqlServer,
                    SQLUserName = sqlUserName,
                    SQLPassword = sqlPassword,
                    NDBName = NDBName
                };
                // No report parameters are set, and the file name is returned so the caller can
                // find the copy on disk.
                var doc = GetReportDocument(ref fileName, conf, new List<KeyValuePair<string, string>>());
                return (doc, fileName);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}

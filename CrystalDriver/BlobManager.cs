/*
 * Copies a Crystal layout out of the SAP Business One company database into a local file, turning
 * every failure into a false return so the caller decides whether to stop.
 */
using System;
using System.IO;

using NLog;

namespace CrystalDriver
{
    class BlobManager
    {
        /// <summary>
        /// BlobManager2 and ReportManager use the same named logger, so their entries land
        /// together.
        /// </summary>
        public static Logger logger = LogManager.GetLogger("CrystalLogger");

        /// <summary>
        /// Writes the layout stored in SAP under reportCode (RDOC.Template) into fileName; false
        /// when SAP could not give it.
        /// </summary>
        public static bool GetFile(string reportCode, string fileName, SAPbobsCOM.CompanyService companyService)
        {
            try
            {
                logger.Trace(string.Format("Get layout {0} from SAP into {1}", reportCode, fileName));
                var blobParams = (SAPbobsCOM.BlobParams)companyService.GetDataInterface(SAPbobsCOM.CompanyServiceDataInterfaces.csdiBlobParams);
                blobParams.Table = "RDOC";
                blobParams.Field = "Template";
                // A single key segment, DocCode = reportCode, picks the RDOC row whose Template is
                // read.
                var keySegment = blobParams.BlobTableKeySegments.Add();
                keySegment.Name = "DocCode";
                keySegment.Value = reportCode;

                var blob = companyService.GetBlob(blobParams);
                // Content arrives as Base64 and an existing file is overwritten; Content that is
                // not valid Base64 throws FormatException, which the catch below turns into false.
                File.WriteAllBytes(fileName, Convert.FromBase64String(blob.Content));
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                return false;
            }
        }
    }
}

/*
 * Builds the folder path from the machine-wide application data folder and makes sure the folder
 * exists, so BlobManager2 can write a fetched layout into it without checking first.
 */
using System;
using System.IO;

namespace CrystalDriver
{
    class FolderPaths
    {
        /// <summary>
        /// The driver's report folder, CommonApplicationData\CylaLia\&lt;shortDriverName&gt;; created when missing.
        /// </summary>
        public static string ReportDir(string shortDriverName)
        {
            string reportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", shortDriverName);
            if (!Directory.Exists(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }
            return reportDir;
        }
    }
}

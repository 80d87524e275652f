/*
 * Queries WMI's Win32_Printer class in the local default namespace and returns one four-string
 * array per installed printer: name, port name, driver name, and the Network flag as text. The
 * scope is kept in a static field and replaced on every call.
 */
using System.Collections.Generic;
using System.Management;

namespace CylaLia.LabelPrintingProxy.Core.tools
{
    class SystemPrinterSettings
    {
        private static ManagementScope oManagementScope;
        public static List<string[]> GetInstalledPrintersInfo()
        {
            string[] collectData;
            List<string[]> dataCollection = new List<string[]>();

            oManagementScope = new ManagementScope(ManagementPath.DefaultPath);
            oManagementScope.Connect();
            SelectQuery oSelectQuery = new SelectQuery();

            oSelectQuery.QueryString = "SELECT * FROM Win32_Printer";

            using ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);
            using ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            foreach (ManagementObject oItem in oObjectCollection)
            {
                collectData = new string[4];
                int i = 0;
                // Each value goes through ToString, so a printer with a null property throws
                // NullReferenceException and no list is returned.
                collectData[i] = oItem["Name"].ToString();
                // Pre-increment moves to slots 1, 2 and 3, so index 0 holds the name and index 2
                // the driver name, the positions SystemPrinters reads.
                collectData[++i] = oItem["PortName"].ToString();
                collectData[++i] = oItem["DriverName"].ToString();
                collectData[++i] = oItem["Network"].ToString();

                i++;

                dataCollection.Add(collectData);
            }
            return dataCollection;
            
        }
    }
}

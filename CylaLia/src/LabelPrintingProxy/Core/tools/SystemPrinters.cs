/*
 * Builds a list of printer-name to driver-name pairs from the WMI printer query and stores it in
 * Printers. InitializeSystemPrinters runs the query on a thread-pool task and blocks until it
 * finishes; until it has run, Printers is an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CylaLia.LabelPrintingProxy.Core.tools
{
    public class SystemPrinters
    {
        public List<KeyValuePair<string, string>> GetInfo()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            string[][] allPrinters = SystemPrinterSettings.GetInstalledPrintersInfo().ToArray();            

            for (int i = 0; i < allPrinters.Length; i++)
            {
                // Index 0 is the printer name and index 2 its driver name, in the order
                // SystemPrinterSettings fills each array.
                result.Add(new KeyValuePair<string, string>(allPrinters[i][0], allPrinters[i][2]));
            }


            // A None entry is always added last, so the list holds at least one entry even with no
            // printers installed.
            result.Add(new KeyValuePair<string, string>("None", "None"));
            return result;
        }
        public IList<KeyValuePair<string, string>> Printers = new List<KeyValuePair<string,string>>();
        public void InitializeSystemPrinters()
        {
            // Blocking on Result wraps any query failure in an AggregateException.
            List<KeyValuePair<string, string>> result =  GetInfoAsync().Result;
            Printers = result;            
        }
        private async Task<List<KeyValuePair<string, string>>> GetInfoAsync()
        {
            return await Task.Run(() => GetInfo()).ConfigureAwait(false);
        }
    }
}

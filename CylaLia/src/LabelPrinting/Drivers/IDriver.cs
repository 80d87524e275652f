using System.Collections.Generic;

namespace CylaLia.LabelPrinting.Drivers
{
    /// <summary>
    /// A label driver plug-in, loaded by DriverManager from the Drivers folder.
    /// </summary>
    public interface IDriver
    {
        string DriverName { get; }
        List<IDriverProperty> DriverSettings { get; set; }
        /// <summary>
        /// The given settings replace the driver's own before printing.
        /// </summary>
        PrintResult Print(Report report, RunParameters parameters, IList<IDriverProperty> dpList);
        /// <summary>
        /// Prints with the report's parameters, the layout reading its data through the connection
        /// ("serverName=...;databaseName=...;userName=...;password=..."); the settings replace the
        /// driver's own.
        /// </summary>
        PrintResult Print(Report report, RunParameters parameters, List<KeyValuePair<string, string>> repParameters, string connection, IList<IDriverProperty> dpList);
    }
}

namespace CylaLia.Gateway.Plugin.Interfaces.Models.Labels
{
    /// <summary>
    /// A label printer as the gateway knows it.
    /// </summary>
    public class PrinterDefinition
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Localization { get; set; }
    }
}

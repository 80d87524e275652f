/*
 * One named scale parameter value, copied into custom scale settings.
 */
namespace CylaLia.WeightService.ProxyClient.Models
{
    public class WeightScaleSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

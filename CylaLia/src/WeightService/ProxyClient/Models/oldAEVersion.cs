/*
 * Holds a major and a minor version number as public fields.
 */
namespace CylaLia.WeightService.ProxyClient.Models
{
    public class oldAEVersion
    {
        public int _Major;
        public int _Minor;
    }
}

/*
 * Read mode of a scale, which decides where incoming readings go.
 */
namespace CylaLia.WeightService.ProxyClient.Models
{
    public enum Status
    {
        None,
        ContinuedRead,
        StabileWeightRead
    }
}

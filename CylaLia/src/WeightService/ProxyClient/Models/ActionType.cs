/*
 * Names the five request kinds a scale handles: continuous read start/stop, stable weight, tare,
 * zero.
 */
namespace CylaLia.WeightService.ProxyClient.Models
{
    public enum ActionType
    {
        StartContinousRead,
        StopContionousRead,
        StabileWeight,
        Tare,
        Zero
    }
}

/*
 * Two SignalR implementation kinds: AspNetCore and AspCore.
 */
namespace CylaLia.WeightService.ProxyClient.SignalrImplementation
{
    public enum SignalrImplementationType
    {
        AspNetCore,
        AspCore
    }
}

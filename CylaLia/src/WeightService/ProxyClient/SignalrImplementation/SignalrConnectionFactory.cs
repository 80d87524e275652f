/*
 * Chooses and builds the SignalR connection manager for a given implementation type. The manager
 * comes back initialized with the address and hub name and a logger named "SignalR", but not
 * started.
 */
using NLog;

namespace CylaLia.WeightService.ProxyClient.SignalrImplementation;
public class SignalrConnectionFactory
{
    /// <summary>
    /// Only AspNetCore selects the ASP.NET Core manager. Any other value, including an undefined
    /// one, falls through to the classic manager. The caller still has to call Start.
    /// </summary>
    public static ISignalrConnectionManager Create(string configurationWebAddress, string HubName,SignalrImplementationType signalrImplementationType)
    {
        if (signalrImplementationType == SignalrImplementationType.AspNetCore)
            return CreateAspNetCoreSignalR(configurationWebAddress,HubName);
        return CreateAspCoreSignalr(configurationWebAddress, HubName);
    }
    private static ISignalrConnectionManager CreateAspCoreSignalr(string configurationWebAddress, string HubName)
    { 
        OldSignalRManager manager = new OldSignalRManager(LogManager.GetLogger("SignalR"));
        manager.Initialize(configurationWebAddress, HubName);
        return manager;
    }
    private static ISignalrConnectionManager CreateAspNetCoreSignalR(string configurationWebAddress, string HubName)
    {
        NewSignalRManager manager = new NewSignalRManager(LogManager.GetLogger("SignalR"));
        manager.Initialize(configurationWebAddress, HubName);
        return manager;
    }
}

/*
 * Adapts a classic ASP.NET SignalR hub connection and hub proxy to ISignalrConnectionManager.
 * Initialize must run first, since the connection and proxy are null until then. Initialize also
 * hooks the connection's Closed and Reconnected events and relays them to this class's own events,
 * logging handler exceptions. Handler registration is de-duplicated by case-insensitive name.
 * Start connects through a custom HTTP client with a certificate check, and RestartConnection
 * keeps calling Start until ApplicationClosed is set.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using NLog;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CylaLia.WeightService.ProxyClient.SignalrImplementation;
public class OldSignalRManager : ISignalrConnectionManager
{

    private readonly ILogger _logger;

    private HubConnection hubConnection;
    private IHubProxy hubProxy;
    /// <summary>
    /// The classic hub proxy matches event names ignoring case, so a name registered in a second
    /// spelling would run its handler twice; only the first registration is kept.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> subscribedEvents = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public event Func<Exception, Task> Closed;
    public event Func<string, Task> Reconnected;


    public OldSignalRManager(ILogger logger)
    {
        _logger = logger;
    }
    public bool IsConnected()
    {
        return hubConnection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected;
    }
    public Func<ISignalrConnectionManager, Task> OnConnected
    {
        get;
        set;
    }

    internal void Initialize(string hostUrl, string hubName)
    {
        // HubName is used only in log messages.
        HubName = hubName;
        hubConnection = new HubConnection(hostUrl);
        hubProxy = hubConnection.CreateHubProxy(hubName);

        hubConnection.Reconnected += Connection_Reconnected;
        hubConnection.Closed += Connection_Closed;
    }

    public string HubName
    {
        get;
        private set;
    }
    private void Connection_Closed()
    {
        _logger.Log(LogLevel.Info, $"Hub {HubName} Connection_Closed  ");

        // The handler's returned task is not awaited. The catch sees only exceptions a handler
        // throws before its first await; a later fault in that task is not observed here.
        if (Closed != null)
        {
            try
            {
                Closed.Invoke(new Exception("Connection Closed"));
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Connection_Closed Error {e.Message} \n{e.StackTrace}\nurl:\nlocalfile:");
            }
        }
    }

    private void Connection_Reconnected()
    {
        _logger.Log(LogLevel.Info, $"Hub {HubName} Connection_Reconnected  ");

        if (Reconnected != null)
        {
            try
            {
                // Subscribers receive the connection id the connection holds after reconnecting.
                Reconnected.Invoke(hubConnection.ConnectionId);
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"Connection_Reconnected Error {e.Message} \n{e.StackTrace}\nurl:\nlocalfile:");
            }
        }
    }

    public void On<T1, T2>(string eventName, Action<T1, T2> onData)
    {
        // Add returns false for a name already present in any casing, e.g. "weightChanged" after
        // "WeightChanged", so that call registers nothing.
        if (!subscribedEvents.Add(eventName)) return;
        hubProxy.On(eventName, onData);
    }

    public void On<T1>(string eventName, Action<T1> onData)
    {
        if (!subscribedEvents.Add(eventName)) return;
        hubProxy.On(eventName, onData);
    }

    public void On(string eventName, Action onData)
    {
        if (!subscribedEvents.Add(eventName)) return;
        hubProxy.On(eventName, onData);

    }

    public void On<T1, T2, T3>(string eventName, Action<T1, T2, T3> onData)
    {
        if (!subscribedEvents.Add(eventName)) return;
        hubProxy.On(eventName, onData);
    }
    public Task Invoke(string methodName, object arg1)
    {
        return hubProxy.Invoke(methodName, arg1);
    }
    public Task Invoke(string methodName, object arg1, object arg2)
    {
        return hubProxy.Invoke(methodName, arg1, arg2);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3)
    {
        return hubProxy.Invoke(methodName, arg1, arg2, arg3);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4)
    {
        return hubProxy.Invoke(methodName, arg1, arg2, arg3, arg4);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4, object arg5)
    {
        return hubProxy.Invoke(methodName, arg1, arg2, arg3, arg4, arg5);
    }
    public Task<T> Invoke<T>(string methodName)
    {
        return hubProxy.Invoke<T>(methodName);
    }

    public Task Start()
    {
        // The callback accepts the server certificate only when there are no SSL policy errors.
        return hubConnection.Start(new CustomHttpClient((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; }));
    }

    /// <summary>
    /// Loops until ApplicationClosed is set, calling Start every 6 seconds; Thread.Sleep blocks the
    /// calling thread during each wait. A failed Start is logged and tried again.
    /// </summary>
    public async Task RestartConnection()
    {
        restarting = true;
        while (!ApplicationClosed)
        {
            try
            {
                await Start();
            }
            catch (Exception e)
            {
                _logger.Log(LogLevel.Error, $"RestartConnection Error {e.Message} \n{e.StackTrace}");
            }
            Thread.Sleep(6000);
        }
    }

    private bool restarting;

    /// <summary>
    /// RestartConnection checks this before each attempt. Setting it during a 6-second wait ends
    /// the loop when that wait is over.
    /// </summary>
    public bool ApplicationClosed
    {
        get;
        set;
    }
}

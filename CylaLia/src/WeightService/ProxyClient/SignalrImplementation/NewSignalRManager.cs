/*
 * Adapts an ASP.NET Core SignalR hub connection to ISignalrConnectionManager. Initialize must run
 * before any other member, because the connection is null until then. It builds the connection to
 * hostUrl/hubName with a JSON payload format and unlimited automatic reconnection, and forwards
 * the connection's Reconnected event. The On overloads register server-to-client handlers, Invoke
 * forwards client-to-server calls, and Start opens the connection.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Threading.Tasks;
using System.Net.Http;

namespace CylaLia.WeightService.ProxyClient.SignalrImplementation;
public class NewSignalRManager : ISignalrConnectionManager
{
    private HubConnection connection;
    private readonly ILogger _logger;
    public event Func<Exception, Task> Closed;
    public event Func<string, Task> Reconnected;
    public NewSignalRManager(ILogger logger)
    {
        _logger = logger;
    }

    internal void Initialize(string hostUrl, string hubName)
    {
        connection = new HubConnectionBuilder()
             .WithUrl($"{hostUrl}/{hubName}", options =>
                        {
                            // The factory receives the default message handler. When that handler
                            // is an HttpClientHandler, a callback is added that accepts the server
                            // certificate only when there are no SSL policy errors; other handler
                            // types are returned unchanged.
                            options.HttpMessageHandlerFactory = msg =>
                            {
                                if (msg is HttpClientHandler hch)
                                {
                                    hch.ServerCertificateCustomValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                                           {
                                               return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                                           };
                                }

                                return msg;
                            };
                        }
                    )
             .AddJsonProtocol(options =>
             {
                 // A null naming policy keeps member names exactly as declared rather than
                 // camel-casing them.
                 options.PayloadSerializerOptions.PropertyNamingPolicy = null;
                 // System.Text.Json ignores public fields by default; this makes them part of the
                 // payload.
                 options.PayloadSerializerOptions.IncludeFields = true;
                 // Enums travel as their names rather than as numbers.
                 options.PayloadSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
             })
             .WithAutomaticReconnect(new UnlimitedRetryPolicy()).Build();

        connection.Closed += async (exception) =>
        {
        };
        connection.Reconnected += async (arg) =>
        {
            // The null check skips the call when nothing has subscribed; the new connection id is
            // passed on.
            if (Reconnected != null)
                await Reconnected.Invoke(arg);
        };
    }

    public Func<ISignalrConnectionManager, Task> OnConnected
    {
        get;
        set;
    }
    /// <summary>
    /// Each call adds another handler, so registering the same name twice makes both handlers run.
    /// </summary>
    public void On<T1, T2>(string eventName, Action<T1, T2> onData)
    {
        connection.On(eventName, onData);
    }

    public void On<T1>(string eventName, Action<T1> onData)
    {
        connection.On(eventName, onData);
    }

    public void On(string eventName, Action onData)
    {
        connection.On(eventName, onData);

    }

    public void On<T1, T2, T3>(string eventName, Action<T1, T2, T3> onData)
    {
        connection.On(eventName, onData);
    }
    public Task Invoke(string methodName, object arg1)
    {
        // The returned task completes when the hub method finishes, and faults if the server
        // throws or the connection is not active.
        return connection.InvokeAsync(methodName, arg1);
    }
    public Task Invoke(string methodName, object arg1, object arg2)
    {
        return connection.InvokeAsync(methodName, arg1, arg2);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3)
    {
        return connection.InvokeAsync(methodName, arg1, arg2, arg3);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4)
    {
        return connection.InvokeAsync(methodName, arg1, arg2, arg3, arg4);
    }
    public Task Invoke(string methodName, object arg1, object arg2, object arg3, object arg4, object arg5)
    {
        return connection.InvokeAsync(methodName, arg1, arg2, arg3, arg4, arg5);
    }
    public Task<T> Invoke<T>(string methodName)
    {
        return connection.InvokeAsync<T>(methodName);
    }
    public bool IsConnected()
    {
        // Connecting and Reconnecting states report false.
        return connection.State == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected;
    }

    public async Task Start()
    {
        // A failed first start throws here and is not retried automatically.
        await connection.StartAsync();
    }
}

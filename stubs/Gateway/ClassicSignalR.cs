// Stand-in for the classic ASP.NET SignalR 2.x server side of the gateway (what the proxy's
// OldSignalRManager, Microsoft.AspNet.SignalR.Client 2.4.2, talks to when the gateway's version is
// below 3). A plain subset of that wire protocol: negotiate, connect/reconnect over server-sent
// events or long polling, start, send, poll, ping, abort. Hub calls go to the same method list as
// the ASP.NET Core hubs and are printed the same way.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GatewayStandIn;

/// <summary>
/// Serves classic ASP.NET SignalR 2.x under /signalr/{action}. Negotiate, or any request with a
/// token it does not know, creates a Connection keyed by that token, holding the hub names from
/// connectionData; later requests find it by connectionToken. Send queues one serialized hub call
/// per joined hub. An open server-sent-events stream writes each call as its own frame, and writes
/// {} every KeepAliveSeconds/3 seconds when idle; a long poll drains all queued calls into one
/// frame. Each frame raises the connection's Cursor by one. Connections with no open request for
/// over 30 seconds are dropped on the next negotiate or Send.
/// </summary>
public class ClassicSignalR
{
    private const int KeepAliveSeconds = 20, DisconnectSeconds = 30, LongPollSeconds = 20;

    private class Connection
    {
        public string Id;             // also the connection token
        public List<string> Hubs = new List<string>();   // hub names as the client gave them
        public Channel<string> Queue = Channel.CreateUnbounded<string>();
        public long Cursor;
        public int Active;                                // open connect/reconnect/poll requests
        public DateTime LastSeen = DateTime.UtcNow;
        public CancellationTokenSource Aborted = new CancellationTokenSource();
    }

    private readonly ConcurrentDictionary<string, Connection> connections = new();

    private CancellationToken stopping;  // open streams and polls end when the stand-in stops

    public void Map(WebApplication app)
    {
        stopping = app.Lifetime.ApplicationStopping;
        app.Map("/signalr/{action}", async (string action, HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            string transport = q["transport"];
            if (action == "negotiate")
            {
                DropStale();
                var c = Create(Guid.NewGuid().ToString(), q);
                await Json(ctx, new
                {
                    Url = "/signalr", ConnectionToken = c.Id, ConnectionId = c.Id,
                    KeepAliveTimeout = (double)KeepAliveSeconds, DisconnectTimeout = (double)DisconnectSeconds,
                    ConnectionTimeout = 110.0, TryWebSockets = false,
                    ProtocolVersion = (string)q["clientProtocol"] ?? "2.1",
                    TransportConnectTimeout = 5.0, LongPollDelay = 0.0,
                });
                return;
            }
            if (action == "ping")
            {
                await Json(ctx, new { Response = "pong" });
                return;
            }
            string token = q["connectionToken"];
            if (string.IsNullOrEmpty(token) || (action == "abort" && !connections.ContainsKey(token)))
            {
                ctx.Response.StatusCode = string.IsNullOrEmpty(token) ? 400 : 200;
                return;
            }
            // Like the real server, whose tokens outlive a restart: an unknown token (say, a
            // reconnect after the stand-in was restarted) is taken as that connection.
            if (!connections.TryGetValue(token, out var conn))
            {
                conn = Create(token, q);
                Connected(conn, transport);
            }
            conn.LastSeen = DateTime.UtcNow;
            // Only serverSentEvents and longPolling are served, so webSockets (which negotiate
            // turns off through TryWebSockets) and foreverFrame, both of which the ASP.NET SignalR
            // 2.x server offers, fall to the 400 default.
            switch (action)
            {
                case "connect" or "reconnect" when transport == "serverSentEvents":
                    await ServerSentEvents(ctx, conn, action == "connect");
                    break;
                case "connect" when transport == "longPolling":
                    await Json(ctx, new { C = conn.Cursor.ToString(), S = 1, M = Array.Empty<object>() });
                    break;
                case "reconnect" or "poll" when transport == "longPolling":
                    await LongPoll(ctx, conn);
                    break;
                case "start":
                    Connected(conn, transport);
                    await Json(ctx, new { Response = "started" });
                    break;
                case "send":
                    string reply = await Invoke(ctx);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsync(reply, ctx.RequestAborted);
                    break;
                case "abort":
                    Remove(conn);
                    break;
                default:
                    ctx.Response.StatusCode = 400;
                    break;
            }
        });
    }

    /// <summary>A connection to the hubs named in connectionData ([{"Name":"WeightHub"}]).</summary>
    private Connection Create(string token, IQueryCollection q)
    {
        var c = new Connection { Id = token };
        try
        {
            foreach (var h in JsonDocument.Parse((string)q["connectionData"] ?? "[]").RootElement.EnumerateArray())
                foreach (var p in h.EnumerateObject().Where(p => p.NameEquals("Name") || p.NameEquals("name")))
                    c.Hubs.Add(p.Value.GetString());
        }
        catch (JsonException) { }
        return connections[token] = c;
    }

    /// <summary>Queues a hub call for every classic connection that joined the hub; returns how many.</summary>
    public int Send(string hub, string method, JsonElement[] args)
    {
        DropStale();
        int n = 0;
        foreach (var c in connections.Values)
            foreach (var h in c.Hubs.Where(h => h.Equals(hub, StringComparison.OrdinalIgnoreCase)))
            {
                c.Queue.Writer.TryWrite(JsonSerializer.Serialize(new { H = h, M = method, A = args }, Out.Json));
                n++;
            }
        return n;
    }

    /// <summary>Body of /send is form data "data={"H":..,"M":..,"A":[..],"I":..}" (no Content-Type).</summary>
    private static async Task<string> Invoke(HttpContext ctx)
    {
        string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        string data = body.Split('&').Where(p => p.StartsWith("data=")).Select(p => WebUtility.UrlDecode(p.Substring(5))).FirstOrDefault();
        var inv = JsonDocument.Parse(data ?? "{}").RootElement;
        string hub = inv.TryGetProperty("H", out var h) ? h.GetString() : null;
        string method = inv.TryGetProperty("M", out var m) ? m.GetString() : null;
        var args = inv.TryGetProperty("A", out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
        var id = inv.TryGetProperty("I", out var i) ? i : default;
        string name = Hubs.Canonical(hub ?? "");
        var target = name == null ? null : Hubs.Method(name, method ?? "");
        Out.Call(name ?? hub, target?.Name ?? method, args);
        if (target == null || target.GetParameters().Length != args.Length)
            return JsonSerializer.Serialize(new { I = id, E = $"'{method}' method could not be resolved on hub '{hub}'." }, Out.Json);
        return JsonSerializer.Serialize(new { I = id }, Out.Json);
    }

    private async Task ServerSentEvents(HttpContext ctx, Connection c, bool connect)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, c.Aborted.Token, stopping).Token;
        async Task Write(string data)
        {
            await ctx.Response.WriteAsync("data: " + data + "\n\n", stop);
            await ctx.Response.Body.FlushAsync(stop);
        }
        Interlocked.Increment(ref c.Active);
        try
        {
            await Write("initialized");
            if (connect)
                await Write(JsonSerializer.Serialize(new { C = c.Cursor.ToString(), S = 1, M = Array.Empty<object>() }));
            while (!stop.IsCancellationRequested)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop);
                wait.CancelAfter(TimeSpan.FromSeconds(KeepAliveSeconds / 3.0));
                string msg = null;
                try { msg = await c.Queue.Reader.ReadAsync(wait.Token); }
                catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
                await Write(msg == null ? "{}" : Frame(c, new List<string> { msg }));
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            Interlocked.Decrement(ref c.Active);
            c.LastSeen = DateTime.UtcNow;
        }
    }

    private async Task LongPoll(HttpContext ctx, Connection c)
    {
        var msgs = new List<string>();
        Interlocked.Increment(ref c.Active);
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, c.Aborted.Token, stopping);
            wait.CancelAfter(TimeSpan.FromSeconds(LongPollSeconds));
            if (await c.Queue.Reader.WaitToReadAsync(wait.Token))
                while (c.Queue.Reader.TryRead(out var m)) msgs.Add(m);
        }
        catch (OperationCanceledException) { }
        finally
        {
            Interlocked.Decrement(ref c.Active);
            c.LastSeen = DateTime.UtcNow;
        }
        if (!ctx.RequestAborted.IsCancellationRequested)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(Frame(c, msgs));
        }
    }

    /// <summary>A persistent-connection message: {"C":cursor,"M":[hub calls]}.</summary>
    private static string Frame(Connection c, List<string> msgs) =>
        $"{{\"C\":\"{Interlocked.Increment(ref c.Cursor)}\",\"M\":[{string.Join(",", msgs)}]}}";

    private static Task Json(HttpContext ctx, object value)
    {
        ctx.Response.ContentType = "application/json";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(value, Out.Json));
    }

    private static void Connected(Connection c, string transport)
    {
        foreach (var h in c.Hubs)
            Out.Line($"{Hubs.Canonical(h) ?? h} connected classic {c.Id} {transport}");
    }

    private void Remove(Connection c)
    {
        if (!connections.TryRemove(c.Id, out _))
            return;
        c.Aborted.Cancel();
        foreach (var h in c.Hubs)
            Out.Line($"{Hubs.Canonical(h) ?? h} disconnected classic {c.Id}");
    }

    /// <summary>Connections with no open request for longer than the disconnect timeout are gone.</summary>
    private void DropStale()
    {
        foreach (var c in connections.Values)
            if (c.Active == 0 && DateTime.UtcNow - c.LastSeen > TimeSpan.FromSeconds(DisconnectSeconds))
                Remove(c);
    }
}

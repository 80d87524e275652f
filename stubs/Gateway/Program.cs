// Stand-in for the CylaLia gateway server, the central server that the weight and label proxy
// connects to. Not the real server: it offers only what the proxy uses, prints every call it gets on
// stdout (one line each) and calls the proxy back only when told to through /control.
//   GET  /api/About/Version                     the version the proxy checks (see --version)
//   hubs /WeightHub and /LabelHub               ASP.NET Core SignalR, JSON protocol
//   /signalr/*                                  classic ASP.NET SignalR 2.x (ClassicSignalR.cs), only when the version is below 3
//   POST /control/{hub}/{method}                body: JSON array of the arguments; the hub calls that method on its clients
//   GET  /api/LabelPrint/Download?fileIdentifier=X   file X from the --files folder
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatewayStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        string urls = "http://127.0.0.1:5080", files = null, version = null;
        bool oldShape = false;
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
            switch (args[i])
            {
                case "--urls": urls = Next(); break;
                case "--files": files = Path.GetFullPath(Next()); break;
                case "--version": version = Next(); break;
                case "--old-version-shape": oldShape = true; break;
                default:
                    Console.Error.WriteLine("usage: Gateway [--urls http://127.0.0.1:PORT] [--files DIR] [--version V] [--old-version-shape]");
                    return 2;
            }
        }
        foreach (var u in urls.Split(';'))
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1")
            {
                Console.Error.WriteLine("only http://127.0.0.1:PORT is allowed in --urls, not " + u);
                return 2;
            }
        }
        version ??= oldShape ? "2.0.0" : "3.1.0";
        var parts = version.Split('.', '-');
        int.TryParse(parts[0], out int major);
        int minor = parts.Length > 1 && int.TryParse(parts[1], out int m) ? m : 0;
        bool classic = int.TryParse(parts[0], out _) && major < 3;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR().AddJsonProtocol(o =>
        {
            o.PayloadSerializerOptions.PropertyNamingPolicy = null;
            o.PayloadSerializerOptions.IncludeFields = true;
            o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        var app = builder.Build();

        app.MapHub<WeightHub>("/WeightHub");
        app.MapHub<LabelHub>("/LabelHub");
        var classicServer = classic ? new ClassicSignalR() : null;
        classicServer?.Map(app);

        app.MapGet("/api/About/Version", () =>
        {
            Out.Line("About.Version " + (oldShape ? $"{{\"_Major\":{major},\"_Minor\":{minor}}}" : JsonSerializer.Serialize(version)));
            return oldShape
                ? Results.Content($"{{\"_Major\":{major},\"_Minor\":{minor}}}", "application/json")
                : Results.Json(version);
        });

        app.MapGet("/api/LabelPrint/Download", (HttpContext ctx) =>
        {
            string id = ctx.Request.Query["fileIdentifier"];
            string path = null;
            if (files != null && !string.IsNullOrEmpty(id))
            {
                path = Path.GetFullPath(Path.Combine(files, id));
                if (!path.StartsWith(files.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
                    path = null;
            }
            Out.Line($"LabelPrint.Download {JsonSerializer.Serialize(new[] { id }, Out.Json)} {(path == null ? 404 : 200)}");
            return path == null ? Results.NotFound() : Results.File(path, "application/octet-stream", Path.GetFileName(path));
        });

        app.MapPost("/control/{hub}/{method}", async (string hub, string method, HttpContext ctx,
            IHubContext<WeightHub> weight, IHubContext<LabelHub> label) =>
        {
            string name = Hubs.Canonical(hub);
            if (name == null)
                return Results.NotFound("hub must be WeightHub or LabelHub");
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
            catch (JsonException) { body = default; }
            if (body.ValueKind != JsonValueKind.Array)
                return Results.BadRequest("body must be a JSON array of the arguments");
            var a = body.EnumerateArray().Select(e => e.Clone()).ToArray();
            Out.Line($"control {name}.{method} {JsonSerializer.Serialize(a, Out.Json)}");
            var clients = name == "WeightHub" ? weight.Clients : label.Clients;
            await clients.All.SendCoreAsync(method, a.Cast<object>().ToArray());
            int classicCount = classicServer?.Send(name, method, a) ?? 0;
            return Results.Json(new { core = Hubs.Core[name].Count, classic = classicCount });
        });

        app.Lifetime.ApplicationStarted.Register(() =>
            Out.Line($"Gateway stand-in ready on {urls} (version {version}{(oldShape ? ", old shape" : "")}, classic SignalR {(classic ? "on" : "off")}, files {files ?? "-"})"));
        app.Run();
        return 0;
    }
}

/// <summary>One line per event on stdout, flushed at once, never interleaved.</summary>
public static class Out
{
    private static readonly object Lock = new object();
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Line(string text)
    {
        lock (Lock)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
    }

    public static void Call(string hub, string method, JsonElement[] args) =>
        Line($"{hub}.{method} {JsonSerializer.Serialize(args, Json)}");
}

/// <summary>The hubs and the methods the proxy calls on them (with their argument counts).</summary>
public static class Hubs
{
    public static readonly string[] Names = { "WeightHub", "LabelHub" };
    public static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> Core = new(
        Names.ToDictionary(n => n, _ => new ConcurrentDictionary<string, byte>()));

    public static string Canonical(string hub) => Names.FirstOrDefault(n => n.Equals(hub, StringComparison.OrdinalIgnoreCase));

    /// <summary>The method as the hub declares it, or null when the hub has no such method.</summary>
    public static System.Reflection.MethodInfo Method(string hub, string method)
    {
        var type = hub == "WeightHub" ? typeof(WeightHub) : hub == "LabelHub" ? typeof(LabelHub) : null;
        return type?.GetMethods().FirstOrDefault(mi => mi.DeclaringType == type && mi.Name.Equals(method, StringComparison.OrdinalIgnoreCase));
    }
}

public abstract class StandInHub : Hub
{
    protected abstract string Name { get; }

    public override Task OnConnectedAsync()
    {
        Hubs.Core[Name].TryAdd(Context.ConnectionId, 0);
        Out.Line($"{Name} connected core {Context.ConnectionId}");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        Hubs.Core[Name].TryRemove(Context.ConnectionId, out _);
        Out.Line($"{Name} disconnected core {Context.ConnectionId}");
        return base.OnDisconnectedAsync(exception);
    }

    protected void Print(string method, params JsonElement[] args) => Out.Call(Name, method, args);
}

/// <summary>Arguments are taken as they come (JsonElement) and printed.</summary>
public class WeightHub : StandInHub
{
    protected override string Name => "WeightHub";
    public void RegisterDevices(JsonElement devices) => Print(nameof(RegisterDevices), devices);
    public void SendWeight(JsonElement scaleId, JsonElement measurement) => Print(nameof(SendWeight), scaleId, measurement);
    public void SendStableWeight(JsonElement scaleId, JsonElement measurement) => Print(nameof(SendStableWeight), scaleId, measurement);
}

public class LabelHub : StandInHub
{
    protected override string Name => "LabelHub";
    public void RegisterDevices(JsonElement printers) => Print(nameof(RegisterDevices), printers);
}

/*
 * Test fixtures for the proxy. GatewayStandIn runs the built gateway as a dotnet child process on
 * a free loopback port and collects its output lines. MettlerStandIn is a TCP listener that writes
 * a fixed scale printout to each connection. ProxySite owns one of each and a temp folder that it
 * makes the current directory, holding the driver DLLs. WriteConfig, which needs both fixtures
 * already running, points the machine-wide Configuration.json at them, and StartClient starts
 * ProxyClients against it. Dispose stops the clients through reflection, then the child process
 * and the listener, and restores the config file and the working directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLia.WeightService.ProxyClient;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>stubs/Gateway on a free port of 127.0.0.1: its stdout lines and its /control calls.</summary>
    internal sealed class GatewayStandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        public readonly string Url;
        /// <summary>
        /// A fresh folder per instance, named with a dash-free GUID; the gateway receives it as
        /// --files, and Dispose deletes it.
        /// </summary>
        public readonly string Files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gateway-" + Guid.NewGuid().ToString("N"))).FullName;

        public GatewayStandIn(string version = null)
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped right away so
            // the child process can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The gateway must already be built in Debug for net10.0 under Root; nothing here
            // builds it.
            var dll = Path.Combine(ProxySite.Root, "stubs", "Gateway", "bin", "Debug", "net10.0", "Gateway.dll");
            // Paths are quoted for spaces; with no version the flag is omitted, so the gateway
            // falls back to its own default of 3.1.0.
            var args = $"\"{dll}\" --urls {Url} --files \"{Files}\"" + (version == null ? "" : " --version " + version);
            process = new Process { StartInfo = new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Stdout and stderr feed the same list, so WaitLine and Count also see error output; a
            // null Data only marks the end of a stream and is skipped.
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The constructor blocks until the ready line appears, or fails through WaitLine's
            // assert after 30 seconds.
            WaitLine("Gateway stand-in ready");
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>For WaitLine/Count: only lines printed from now on.</summary>
        public int Mark { get { lock (lines) return lines.Count; } }

        public int Count(string start, int from = 0) => Lines.Skip(from).Count(l => l.StartsWith(start));

        /// <summary>The first line from index from on that starts with start and contains every part.</summary>
        public string WaitLine(string start, int from = 0, params string[] parts)
        {
            string found = null;
            // Polls every 100 ms for up to 30 seconds; found is set inside the condition. With no
            // parts, All is true, so any line with the prefix matches.
            ProxySite.WaitFor(() => (found = Lines.Skip(from).FirstOrDefault(l => l.StartsWith(start) && parts.All(l.Contains))) != null);
            Assert.True(found != null, $"no line '{start}' with '{string.Join("', '", parts)}' from line {from} in:\n{string.Join("\n", Lines)}");
            return found;
        }

        /// <summary>POST /control/hub/method; the answer, e.g. {"core":1,"classic":0}.</summary>
        public string Control(string hub, string method, string jsonArgs)
        {
            // UploadString posts the raw text; a 404 (unknown hub) or 400 (body not a JSON array)
            // comes back as a thrown WebException.
            using (var web = new WebClient())
                return web.UploadString($"{Url}/control/{hub}/{method}", jsonArgs);
        }

        public void Dispose()
        {
            // Kill or WaitForExit can throw if the process is already gone, and Delete can throw
            // on a locked file; both are ignored so disposal continues.
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(Files, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A Mettler Toledo ICS429 terminal on a free port of 127.0.0.1: the printout every 200 ms (gross
    /// 16, net 13, tare 3 kg) on every connection; keeps what it receives.
    /// </summary>
    internal sealed class MettlerStandIn : IDisposable
    {
        private const string Printout = "Date 01/02/2024\r\nTime 10:11:12\r\nGross     16.00 kg\r\nNet     13.00 kg\r\nTare      3.00 kg\r\nSNo. Terminal 4711\r\n";
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly StringBuilder received = new StringBuilder();
        private volatile bool stopped;
        /// <summary>
        /// Counts connections whose reader loop has not ended yet.
        /// </summary>
        private int open;
        /// <summary>While set, the connections stay open but nothing is written.</summary>
        public volatile bool Silent;

        public MettlerStandIn()
        {
            listener.Start();
            Run(() =>
            {
                while (!stopped)
                {
                    // Blocks until a client connects; after Dispose stops the listener this
                    // throws, and Run's catch ends the accept loop.
                    var c = listener.AcceptTcpClient();
                    lock (clients) clients.Add(c);
                    Interlocked.Increment(ref open);
                    // The whole printout is written every 200 ms, and not at all while Silent is
                    // set. Once the socket is closed, Write throws and Run's catch ends the
                    // thread.
                    Run(() => { for (var b = Encoding.ASCII.GetBytes(Printout); !stopped; Thread.Sleep(200)) if (!Silent) c.GetStream().Write(b, 0, b.Length); });
                    Run(() =>
                    {
                        var buffer = new byte[256];
                        // Read returns 0 when the peer closes, and throws after Drop; either way
                        // the finally lowers open exactly once per connection.
                        try { for (int n; (n = c.GetStream().Read(buffer, 0, buffer.Length)) > 0;) lock (received) received.Append(Encoding.ASCII.GetString(buffer, 0, n)); }
                        finally { Interlocked.Decrement(ref open); }
                    });
                }
            });
        }

        /// <summary>
        /// Background threads do not keep the test process alive, and every exception is swallowed,
        /// since a failed socket call is how each loop ends.
        /// </summary>
        private static void Run(Action a) => new Thread(() => { try { a(); } catch (Exception) { } }) { IsBackground = true }.Start();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        /// <summary>Connections accepted so far, and those the other side has not closed yet.</summary>
        public int Connections { get { lock (clients) return clients.Count; } }
        public int Open => Volatile.Read(ref open);
        public string Received { get { lock (received) return received.ToString(); } }

        /// <summary>Closes the connections it has, as a terminal switched off does.</summary>
        public void Drop()
        {
            // Closing each client makes its pending reads and writes fail, which ends both of its
            // threads.
            lock (clients) foreach (var c in clients) c.Close();
        }

        public void Dispose()
        {
            // stopped is set before the listener stops, so the loops see it once their blocking
            // calls fail.
            stopped = true;
            listener.Stop();
            Drop();
        }
    }

    /// <summary>
    /// Gateway and Mettler stand-ins, Configuration.json (the old one, or no file and no folder, put back
    /// on Dispose), scale drivers in WeightScaleLib of the current directory, Crystal/lp stand-in folders.
    /// </summary>
    internal sealed class ProxySite : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// This is a machine-wide path, so the real file is read into savedConfig before anything
        /// overwrites it.
        /// </summary>
        public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "WeightScaleConfig", "Configuration.json");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "proxysite-" + Guid.NewGuid().ToString("N"));
        public readonly MettlerStandIn Scale = new MettlerStandIn();
        public readonly GatewayStandIn Gateway;
        /// <summary>
        /// Field initializers run before the constructor body, so the old config and the folder's
        /// absence are captured before WriteConfig can change them.
        /// </summary>
        private readonly string savedConfig = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
        private readonly bool configFolderMade = !Directory.Exists(Path.GetDirectoryName(ConfigFile));
        private readonly string cwd = Environment.CurrentDirectory;
        private readonly List<ProxyClient> clients = new List<ProxyClient>();

        public ProxySite(string version = null)
        {
            // File.Copy throws if a driver DLL is missing from the test output folder, or if it
            // already exists in lib.
            var lib = Directory.CreateDirectory(Path.Combine(Dir, "WeightScaleLib")).FullName;
            foreach (var dll in new[] { "AveryWeighTronix.dll", "RalveRex.dll", "MetterToledo.dll", "Precisa.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(lib, dll));
            // Process-wide: every other test in the same process sees Dir as its working directory
            // until Dispose restores cwd.
            Environment.CurrentDirectory = Dir;
            UsePrinterStandIns(Dir);
            Gateway = new GatewayStandIn(version);
        }

        /// <summary>Printed jobs go under dir: Crystal's into crystal/, lp's (first on PATH) into lp/.</summary>
        public static void UsePrinterStandIns(string dir)
        {
            // These environment variables are process-wide and are not reset on Dispose.
            Environment.SetEnvironmentVariable("CRYSTAL_PRINT_DIR", Path.Combine(dir, "crystal"));
            Environment.SetEnvironmentVariable("LP_PRINT_DIR", Path.Combine(dir, "lp"));
            var lpDir = Path.Combine(Root, "stubs", "lp");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The prefix check keeps PATH from growing on every call: a second site finds lpDir
            // already at the front and leaves PATH as it is.
            if (!path.StartsWith(lpDir))
                Environment.SetEnvironmentVariable("PATH", lpDir + Path.PathSeparator + path);
        }

        private static string FindRoot()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "Gateway")))
                root = root.Parent;
            return root.FullName;
        }

        /// <summary>
        /// Returns false on a timeout while the task keeps running; if the action throws before the
        /// timeout, Wait rethrows it as an AggregateException.
        /// </summary>
        public static bool Within(Action action, int seconds) => Task.Run(action).Wait(seconds * 1000);

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is always tried once; after a timeout it is tried at most once
                // more, within about 100 ms.
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Scale 4 (Mettler, on the stand-in) and the printers Labels (Crystal) and office (PDF).</summary>
        public void WriteConfig(string scaleName = "ICS429", string office = "Documents")
        {
            // Values go into the JSON unescaped, so they must not contain quotes or backslashes.
            Func<string, string, string> p = (n, v) => $"{{\"Name\":\"{n}\",\"Value\":\"{v}\"}}";
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // WebAddress and TCPPort come from the running gateway and scale fixtures, so the
            // proxy reaches both on loopback.
            File.WriteAllText(ConfigFile, $@"{{""WebAddress"":""{Gateway.Url}"",
""weightScales"":[{{""ID"":""4"",""Name"":""{scaleName}"",""Localization"":""Hall"",""RangeFrom"":""0"",""RangeTo"":""150"",""parameters"":[{p("Driver", "Mettler Toledo ICS429")},{p("IPAddress", "127.0.0.1")},{p("TCPPort", Scale.Port.ToString())}]}}],
""Printers"":[{{""Name"":""Labels"",""Localization"":""Hall"",""parameters"":[{p("Driver", "CrystalDriver")},{p("PhysicalName", "LabelPrinter")},{p("SaveAsPdf", "0")},{p("Connection", "serverName=NDB1@db;databaseName=SBO;userName=u;password=p")}]}},
  {{""Name"":""{office}"",""Localization"":""Office"",""parameters"":[{p("Driver", "PDFDriver")},{p("PhysicalName", "OfficePrinter")}]}}]}}");
        }

        public ProxyClient StartClient()
        {
            var client = new ProxyClient();
            // The client is added before Start, so Dispose shuts it down even when Start fails or
            // times out.
            clients.Add(client);
            Assert.True(Within(() => client.Start().Wait(), 60), "ProxyClient.Start did not end");
            return client;
        }

        /// <summary>Stops what a ProxyClient runs (it has no method for it): config watcher, scales, hub connections.</summary>
        public static void Shutdown(ProxyClient client)
        {
            const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
            // These field names must match ProxyClient's private fields; a name that does not
            // match makes GetField return null, and GetValue then throws.
            var watcher = (FileSystemWatcher)typeof(ProxyClient).GetField("_watcher", f).GetValue(client);
            if (watcher != null) { watcher.EnableRaisingEvents = false; watcher.Dispose(); }
            try { client.CloseExistingConnectionToWeightScales(); } catch (Exception) { }
            foreach (var name in new[] { "weightConnection", "printingSignalrConnection" })
            {
                var manager = typeof(ProxyClient).GetField(name, f).GetValue(client);
                if (manager == null) continue;
                manager.GetType().GetField("Closed", f)?.SetValue(manager, null);
                // The field connection is tried first, then hubConnection; if neither exists,
                // GetValue on null throws and the shutdown stops there.
                var connection = (manager.GetType().GetField("connection", f) ?? manager.GetType().GetField("hubConnection", f)).GetValue(manager);
                // An ASP.NET Core HubConnection has StopAsync(CancellationToken), which is awaited
                // for up to 10 seconds; a connection without it is disposed instead.
                var stop = connection.GetType().GetMethod("StopAsync", new[] { typeof(CancellationToken) });
                try { if (stop != null) ((Task)stop.Invoke(connection, new object[] { CancellationToken.None })).Wait(10000); else (connection as IDisposable)?.Dispose(); }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Clients are stopped while the gateway and the scale still run. cwd is put back
            // before Dir is deleted, because Dir is the current directory until then.
            foreach (var client in clients)
                Shutdown(client);
            Gateway.Dispose();
            Scale.Dispose();
            if (savedConfig != null) File.WriteAllText(ConfigFile, savedConfig);
            else File.Delete(ConfigFile);
            // The whole folder is deleted only when this site created it, which also removes
            // anything else put there meanwhile.
            if (configFolderMade) Directory.Delete(Path.GetDirectoryName(ConfigFile), true);
            Environment.CurrentDirectory = cwd;
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}

/*
 * Fixes the state rules of the WeightScale base as seen through the Mettler ICS429 driver. The
 * driver talks to FakeTerminal, a loopback TCP listener that sends a fixed printout to each client
 * every 100 ms. Each test creates its own terminal and scale, and releases the scale in finally
 * inside the terminal's using block. Scales.WaitReading subscribes to DataReaded for one event and
 * then unsubscribes, so tests read a value without leaving handlers behind. The asserts pin down
 * which exception each wrong call raises: a plain Exception before initialization,
 * SettingsException for missing settings, ConnectionException for connection state, and
 * WeightModeException for read mode.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLia.ProcessForce.WeightScaleBase;
using CylaLia.ProcessForce.WeightScaleBase.Exceptions;
using MetterToledo;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>Mettler terminal on 127.0.0.1: writes a printout to every connection each 100 ms,
    /// so a blocked driver read always returns soon.</summary>
    internal sealed class FakeTerminal : IDisposable
    {
        /// <summary>
        /// Tests read values back from this line: gross 12.5 and the serial ABC123. The trailing
        /// CRLF ends each printout.
        /// </summary>
        public const string Printout = "Date 01/02/2024 Time 10:11:12 Gross 12.5 kg Net 10.0 kg Tare 2.5 kg SNo. Terminal ABC123\r\n";
        /// <summary>
        /// Port 0 lets the system pick a free port, which Settings reports, so two terminals in one
        /// test never collide.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// volatile because Dispose sets the flag on the test thread while the accept and feed
        /// loops read it on their own threads.
        /// </summary>
        volatile bool stopped;

        public FakeTerminal()
        {
            listener.Start();
            // LongRunning gives the blocking accept loop a dedicated thread instead of holding a
            // pool thread.
            Task.Factory.StartNew(AcceptLoop, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Each call builds a new object aimed at this listener, so tests can compare separate but
        /// equal instances.
        /// </summary>
        public CustomWeightScaleSettings Settings()
        {
            var s = new CustomWeightScaleSettings();
            s.Parameters.Add(new CustomWeightScaleSetting { Name = "IPAddress", Scope = SettingScope.System, Value = "127.0.0.1" });
            s.Parameters.Add(new CustomWeightScaleSetting { Name = "TCPPort", Scope = SettingScope.System, Value = ((IPEndPoint)listener.LocalEndpoint).Port.ToString() });
            return s;
        }

        void AcceptLoop()
        {
            try
            {
                while (!stopped)
                {
                    // Blocks until a client connects; listener.Stop in Dispose makes this throw,
                    // and the empty catch ends the loop.
                    var c = listener.AcceptTcpClient();
                    lock (clients) clients.Add(c);
                    Task.Factory.StartNew(() => Feed(c), TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Repeats the printout every 100 ms until stopped, or until a write fails because the
        /// connection was closed.
        /// </summary>
        void Feed(TcpClient c)
        {
            var bytes = Encoding.ASCII.GetBytes(Printout);
            try
            {
                var s = c.GetStream();
                while (!stopped) { s.Write(bytes, 0, bytes.Length); Thread.Sleep(100); }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            // Closing every accepted client ends its feed loop and any driver read still waiting
            // on that socket.
            lock (clients) foreach (var c in clients) c.Close();
        }
    }

    internal static class Scales
    {
        // Stops reading and disconnects before the terminal closes, so no reader spins.
        public static void Release(WeightScale scale) { try { scale.Dispose(); } catch (Exception) { } }

        /// <summary>
        /// Returns the first reading raised after subscribing, and fails after 10 seconds. The
        /// handler is removed in finally, so a later reading cannot set the disposed event.
        /// </summary>
        public static WeightEvArgs WaitReading(WeightScale scale)
        {
            using (var got = new ManualResetEventSlim())
            {
                WeightEvArgs last = null;
                // last is written on the reading thread; Set followed by Wait makes the value
                // visible to the return.
                WeightReaded h = (s, a) => { last = a; got.Set(); };
                scale.DataReaded += h;
                try
                {
                    Assert.True(got.Wait(TimeSpan.FromSeconds(10)), "no reading within 10 s");
                    return last;
                }
                finally { scale.DataReaded -= h; }
            }
        }
    }

    public class NoDefaultsMettler : MettlerToledoICS429
    {
        /// <summary>
        /// Returning null lets ReconnectAndDispose check that GetDefaultSettings still hands back
        /// an object with an empty parameter list.
        /// </summary>
        protected override CustomWeightScaleSettings InternalGetDefaultSettings() { return null; }
    }

    public class WeightScaleRulesTests
    {
        [Fact]
        public void ConnectDisconnectInitializeFollowTheState()
        {
            using (var terminal = new FakeTerminal())
            {
                var scale = new MettlerToledoICS429();
                try
                {
                    // Not initialized: a plain Exception, not a ConnectionException.
                    Assert.IsType<Exception>(Assert.ThrowsAny<Exception>(() => scale.Connect()));
                    Assert.IsType<Exception>(Assert.ThrowsAny<Exception>(() => scale.Disconnect()));
                    // Null settings are refused and leave Settings unset.
                    Assert.Throws<SettingsException>(() => scale.Initialize(null));
                    Assert.Null(scale.Settings);

                    var settings = terminal.Settings();
                    scale.Initialize(settings);
                    Assert.Same(settings, scale.Settings);
                    // Once the scale is initialized, disconnecting it while unconnected raises
                    // ConnectionException instead of the plain Exception seen before.
                    Assert.Throws<ConnectionException>(() => scale.Disconnect());

                    scale.Connect();
                    Assert.True(scale.IsConnected());
                    Assert.Throws<ConnectionException>(() => scale.Connect());
                    // Initialize while connected throws and keeps the stored settings.
                    Assert.Throws<ConnectionException>(() => scale.Initialize(terminal.Settings()));
                    Assert.Same(settings, scale.Settings);

                    scale.Disconnect();
                    Assert.False(scale.IsConnected());
                }
                finally { Scales.Release(scale); }
            }
        }

        [Fact]
        public void ChangeSettingsSkipsEqualSettingsAndReconnectsAConnectedScale()
        {
            using (var terminal = new FakeTerminal())
            {
                var scale = new MettlerToledoICS429();
                try
                {
                    Assert.Throws<SettingsException>(() => scale.ChangeSettings(null));
                    var first = terminal.Settings();
                    scale.Initialize(first);
                    scale.Connect();

                    // Same names and values in another case: equal, so nothing is replaced.
                    var equal = terminal.Settings();
                    // Only the names change case; the values stay as Settings wrote them.
                    foreach (var p in equal.Parameters) p.Name = p.Name.ToUpperInvariant();
                    scale.ChangeSettings(equal);
                    Assert.Same(first, scale.Settings);

                    // Same entries in another order: different, so the scale is reconnected.
                    var reordered = terminal.Settings();
                    reordered.Parameters.Reverse();
                    scale.ChangeSettings(reordered);
                    // The new object is stored, and the scale is connected again afterwards.
                    Assert.Same(reordered, scale.Settings);
                    Assert.True(scale.IsConnected());
                }
                finally { Scales.Release(scale); }
            }
        }

        [Fact]
        public void ContinuousReadTareAndZeroNeedAConnection()
        {
            using (var terminal = new FakeTerminal())
            {
                var scale = new MettlerToledoICS429();
                try
                {
                    scale.Initialize(terminal.Settings());
                    // Before Connect, all three calls raise ConnectionException.
                    Assert.Throws<ConnectionException>(() => scale.StartContiniousRead());
                    Assert.Throws<ConnectionException>(() => scale.Tare());
                    Assert.Throws<ConnectionException>(() => scale.Zero());

                    scale.Connect();
                    // Stopping a read that never started, or starting one twice, is a mode error
                    // rather than a connection error.
                    Assert.Throws<WeightModeException>(() => scale.StopContiniousRead());
                    scale.StartContiniousRead();
                    Assert.Throws<WeightModeException>(() => scale.StartContiniousRead());
                    // 12.5 is the Gross figure in the printout.
                    Assert.Equal(12.5, Scales.WaitReading(scale).GrossWeight);
                    scale.StopContiniousRead();
                    Assert.False(scale.IsContiniousReadEnabled());
                }
                finally { Scales.Release(scale); }
            }
        }

        [Fact]
        public void ReconnectAndDispose()
        {
            using (var terminal = new FakeTerminal())
            {
                var scale = new MettlerToledoICS429();
                try
                {
                    // A driver giving no defaults still yields a settings object.
                    Assert.Empty(new NoDefaultsMettler().GetDefaultSettings().Parameters);
                    // Nothing stored to reconnect with.
                    Assert.Throws<SettingsException>(() => scale.Reconnect());

                    var settings = terminal.Settings();
                    scale.Initialize(settings);
                    scale.Connect();
                    scale.StartContiniousRead();
                    Scales.WaitReading(scale);

                    // Dispose stops the reading and disconnects.
                    scale.Dispose();
                    Assert.False(scale.IsConnected());

                    // Reconnect reuses the settings kept through Dispose, so the same object is
                    // still stored and readings flow again.
                    scale.Reconnect();
                    Assert.True(scale.IsConnected());
                    Assert.Same(settings, scale.Settings);
                    scale.StartContiniousRead();
                    // The serial number is taken from the end of the printout.
                    Assert.Equal("ABC123", Scales.WaitReading(scale).SerialNo);
                }
                finally { Scales.Release(scale); }
            }
        }
    }
}

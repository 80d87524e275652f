/*
 * Tests four scale drivers, ZM510, ZM5DFWATEX2GDIO10, Precisa and MettlerToledoICS429, by playing
 * the device at the other end of the line. The serial drivers talk to a PtyDevice, which runs
 * socat to make a pty link and reads and writes its far end. MettlerToledoICS429 instead connects
 * to a TcpListener on the loopback address. Each test initializes a driver from its default
 * settings with a few values changed by With, connects, and collects every DataReaded event in a
 * Readings queue. It then writes printouts and waits for the commands the driver sends. Every wait
 * gives up after 10 s with a TimeoutException rather than hanging.
 */
using AveryWeigh_Tronix;
using CylaLia.ProcessForce.WeightScaleBase;
using MetterToledo;
using RalveRex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>
    /// The scale drivers through their WeightScale API, with the test playing the device: the
    /// far end of a pty made by socat (needs LD_PRELOAD=stubs/pty/libptyserial.so) or a TCP
    /// listener on 127.0.0.1.
    /// </summary>
    public class ScaleDriverTests
    {
        /// <summary>
        /// One printout: gross 12.50 kg with the date 12-05-24 at 14:30, tare 2.50 and net 10.00.
        /// The expected 12 May 2024 shows the date is read day first.
        /// </summary>
        const string Zm510Printout = "\x02" + "3 12.50!kg 12-05-24 14:30\r\n!0 2.50 T\r\n!0 10.00!N\r\n\x03";

        [Fact]
        public void Zm510_PrintoutGivesReadingAndCommandsReachScale()
        {
            using (var device = new PtyDevice())
            {
                var scale = new ZM510();
                // The link path is the serial port the driver opens. SerialNo comes from the
                // Serial Number setting, since the printout carries none.
                scale.Initialize(With(scale, "Port", device.Link, "Serial Number", "ZM7"));
                scale.Connect();
                var readings = new Readings(scale);
                try
                {
                    scale.StartContiniousRead();
                    // Continuous reading begins with the driver sending P, which the test waits
                    // for before answering.
                    device.WaitFor("P\r\n");
                    device.Write(Zm510Printout);
                    var reading = readings.Next(e => true);
                    // Net 10, gross 12.5 and tare 2.5 in kg, with the printed date and time.
                    AssertReading(reading, 10, 12.5, 2.5, "kg", "ZM7", new DateTime(2024, 5, 12, 14, 30, 0));

                    scale.Tare();
                    device.WaitFor("T\r\n");
                    scale.Zero();
                    device.WaitFor("Z\r\n");
                    // The stable weight is the last reading, given again at once.
                    scale.ChangeToGetStabileWeigth();
                    // It is the same object, so no new printout was read.
                    Assert.Same(reading, readings.Next(e => true));

                    // Without unit and date only the weight-only pattern matches.
                    device.Write("3 7.00!\r\n!0 1.50!\r\n!0 5.50!\r\n");
                    // Gross 7, tare 1.5 and net 5.5, read in the same three-line order as the full
                    // printout.
                    var weightOnly = readings.Next(e => true);
                    Assert.Equal((5.5, 7.0, 1.5), (weightOnly.NetWeight, weightOnly.GrossWeight, weightOnly.TarWeight));

                    // In diagnostic mode a line without a weight still raises a reading, with
                    // SerialNo noweight and net 0. A full printout gives SerialNo "Standard regex
                    // recognition" and net 0.
                    scale.SetDiagnosticMode(true);
                    device.Write("no weight\r\n");
                    // Next skips readings until one matches, so earlier readings still in the
                    // queue do not fail the test.
                    readings.Next(e => e.SerialNo == "noweight" && e.NetWeight == 0);
                    device.Write(Zm510Printout);
                    readings.Next(e => e.SerialNo == "Standard regex recognition" && e.NetWeight == 0);
                }
                finally
                {
                    scale.Dispose();
                }
            }
        }

        [Fact]
        public void RalveRex_PollAnswerGivesReadingAndTareReachesScale()
        {
            using (var device = new PtyDevice())
            {
                var scale = new ZM5DFWATEX2GDIO10();
                scale.Initialize(With(scale, "Port", device.Link, "Serial Number", "RX1"));
                scale.Connect();
                var readings = new Readings(scale);
                try
                {
                    scale.StartContiniousRead();
                    // Continuous reading polls with REXT, and the scale answers with a
                    // comma-separated line.
                    device.WaitFor("REXT\r\n");
                    // The fields after ST are net 10.00, tare 2.50, gross 12.50 and the unit kg.
                    device.Write("ST,10.00,2.50,12.50,kg\r\n");
                    var reading = readings.Next(e => true);
                    // The answer has no time, so the reading carries the clock time, which
                    // AssertReading checks in its null case.
                    AssertReading(reading, 10, 12.5, 2.5, "kg", "RX1", null);

                    scale.Tare();
                    device.WaitFor("TARE\r\n");
                    scale.ChangeToGetStabileWeigth();
                    Assert.Same(reading, readings.Next(e => true));

                    // The port closed under the poll ends it, so reading can be started again.
                    scale.Disconnect();
                    // Mode returns to None once the poll has ended, and only then is reading
                    // started again.
                    Until(() => scale.Mode == ZM5DFWATEX2GDIO10.ReadModeEnum.None, "the poll to end");
                    scale.Connect();
                    scale.StartContiniousRead();
                    device.Write("ST,11.00,2.50,13.50,kg\r\n");
                    // A new answer after reconnecting gives net 11.
                    Assert.Equal(11, readings.Next(e => true).NetWeight);

                    scale.SetDiagnosticMode(true);
                    device.Write("no weight\r\n");
                    readings.Next(e => e.SerialNo == "noweight" && e.NetWeight == 0);
                }
                finally
                {
                    scale.Dispose();
                }
            }
        }

        [Fact]
        public void MettlerToledo_PrintoutGivesReadingAndCommandsReachTerminal()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var scale = new MettlerToledoICS429();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                scale.Initialize(With(scale, "IPAddress", "127.0.0.1", "TCPPort", port));
                // Initialize probes the terminal with a connection of its own before the one it keeps.
                listener.AcceptTcpClient().Close();
                // This second connection is the one the driver keeps, and all commands and
                // printouts go over it.
                using (var terminal = listener.AcceptTcpClient())
                {
                    // A ReadLine on commands fails after 10 s instead of blocking the test.
                    terminal.ReceiveTimeout = 10000;
                    var stream = terminal.GetStream();
                    var commands = new StreamReader(stream, Encoding.ASCII);
                    Action<string> write = text => { var b = Encoding.ASCII.GetBytes(text); stream.Write(b, 0, b.Length); };
                    scale.Connect();
                    var readings = new Readings(scale);
                    try
                    {
                        scale.StartContiniousRead();
                        // A report with date, time, gross, net, tare and serial lines. The date
                        // 05/03/2021 is read day first as 5 March.
                        write("Date 05/03/2021\r\nTime 14:07:09\r\nGross     12.50 kg\r\nNet       10.00 kg\r\n" +
                              "Tare       2.50 kg\r\nSNo. Terminal 4711\r\n");
                        AssertReading(readings.Next(e => true), 10, 12.5, 2.5, "kg", "4711", new DateTime(2021, 3, 5, 14, 7, 9));
                        // A report cut in its serial, with the start of the next one behind it, and
                        // one-digit date and time fields.
                        write("Date 5/3/2021 Time 9:7:9 Gross 12.50 kg Net 10.00 kg Tare 2.50 kg SNo. Terminal 47");
                        // The pauses make the pieces arrive separately, so the driver has to join
                        // one report across several reads.
                        Thread.Sleep(300);
                        write("11\r\nDate 06/03/2021 Time 1");
                        Thread.Sleep(300);
                        write("4:07:09 Gross 13.50 kg Net 11.00 kg Tare 2.50 kg SNo. Terminal 4712\r\n");
                        // Both reports come out whole. The first has serial 4711, joined from 47
                        // and 11. The second has the time 14:07:09, joined from 1 and 4:07:09.
                        AssertReading(readings.Next(e => true), 10, 12.5, 2.5, "kg", "4711", new DateTime(2021, 3, 5, 9, 7, 9));
                        AssertReading(readings.Next(e => true), 11, 13.5, 2.5, "kg", "4712", new DateTime(2021, 3, 6, 14, 7, 9));
                        // A date that does not parse stops the reader, which can be started again.
                        write("Date 31/13/2021 Time 14:07:09 Gross 1 kg Net 1 kg Tare 0 kg SNo. Terminal 4711\r\n");
                        Until(() => !scale.IsContiniousReadEnabled(), "reading to stop");
                        scale.StartContiniousRead();
                        // FakeTerminal.Printout carries the serial ABC123 and shows that reading
                        // works again after the restart.
                        write(FakeTerminal.Printout);
                        Assert.Equal("ABC123", readings.Next(e => true).SerialNo);

                        scale.Tare();
                        // The commands arrive as the lines T and Z.
                        Assert.Equal("T", commands.ReadLine());
                        scale.Zero();
                        Assert.Equal("Z", commands.ReadLine());

                        scale.SetDiagnosticMode(true);
                        write("no weight\r\n");
                        // In diagnostic mode the raw text, line end included, becomes the
                        // SerialNo.
                        readings.Next(e => e.SerialNo == "no weight\r\n" && e.NetWeight == 0);

                        // Disconnect does not wait for the silent terminal.
                        Assert.True(System.Threading.Tasks.Task.Run(() => scale.Disconnect()).Wait(10000), "Disconnect waited for the terminal");
                        // A terminal that closes the connection leaves the scale disconnected.
                        scale.Connect();
                        scale.StartContiniousRead();
                        // Accepts the driver's new connection and closes it at once.
                        listener.AcceptTcpClient().Close();
                        Until(() => !scale.IsConnected(), "the scale to disconnect");
                    }
                    finally
                    {
                        terminal.Close();
                        scale.Dispose();
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Precisa_FrameGivesReadingAndCommandsReachScale()
        {
            using (var device = new PtyDevice())
            {
                var scale = new Precisa.Precisa();
                scale.Initialize(With(scale, "Port", device.Link));
                scale.Connect();
                var readings = new Readings(scale);
                try
                {
                    scale.StartContiniousRead();
                    // Continuous reading begins with the driver sending P4 0.5.
                    device.WaitFor("P4 0.5\r\n");
                    // The frame holds the date, time, serial and signed N, G and T values, each
                    // followed by its unit.
                    device.Write("Date 05.03.2021 Time 14:07:09 Serialno : 1234567 N : + 10.00 \x1btab.kg " +
                                 "G : + 12.50 \x1btab.kg T : + 2.50 \x1btab.kg.\x1bret.");
                    AssertReading(readings.Next(e => true), 10, 12.5, 2.5, "kg", "1234567", new DateTime(2021, 3, 5, 14, 7, 9));
                    device.Write("Date 05.03.2021 Time 14:07:10 Serialno : 1234567 N : - 2.50 \x1btab.kg " +
                                 "G : + 0.00 \x1btab.kg T : + 2.50 \x1btab.kg.\x1bret.");
                    // A minus sign gives a negative net of -2.5, with gross 0 and tare 2.5.
                    AssertReading(readings.Next(e => true), -2.5, 0, 2.5, "kg", "1234567", new DateTime(2021, 3, 5, 14, 7, 10));

                    scale.Tare();
                    device.WaitFor("T\r\n");
                    scale.Zero();
                    device.WaitFor("ZERO\r\n");

                    scale.SetDiagnosticMode(true);
                    device.Write("no weight");
                    readings.Next(e => e.SerialNo == "no weight" && e.NetWeight == 0);
                    // Stopping continuous reading sends N.
                    scale.StopContiniousRead();
                    device.WaitFor("N\r\n");
                }
                finally
                {
                    scale.Dispose();
                }
            }
        }

        [Fact]
        public void Precisa_CustomPatternReadsMinusGroupAndDerivesTare()
        {
            using (var device = new PtyDevice())
            {
                var scale = new Precisa.Precisa();
                // The custom pattern has named groups for minus, net, unit and gross, but none for
                // tare.
                scale.Initialize(With(scale, "Port", device.Link,
                    "Regular Expression", @"N:(?<minus>[-+]?)(?<NetWeight>[0-9.]+)(?<Uom>[a-z]{1,2})G:(?<GrossWeight>[0-9.]+)[a-z]"));
                scale.Connect();
                var readings = new Readings(scale);
                try
                {
                    // StartContiniousRead is not called: output the scale sends after Connect is
                    // read anyway.
                    device.Write("N : - 2.50 kg\r\nG :   0.00 kg\r\n");
                    // Tare is derived from gross and net: 0 - (-2.5) = 2.5.
                    AssertReading(readings.Next(e => true), -2.5, 0, 2.5, "kg", "", null);
                }
                finally
                {
                    scale.Dispose();
                }
            }
        }

        /// <summary>
        /// Each case puts the number 1.2.3 into a field the driver parses.
        /// </summary>
        [Theory]
        [InlineData(typeof(ZM510), "P\r\n", "3 12.50!kg 12-05-24 14:30\r\n!0 2.50 T\r\n!0 1.2.3!N\r\n")]
        [InlineData(typeof(ZM5DFWATEX2GDIO10), "REXT\r\n", "ST,1.2.3,12.50,2.50,kg\r\n")]
        public void UnparsableNumber_GivesTheErrorReading(Type driver, string command, string printout)
        {
            using (var device = new PtyDevice())
            {
                var scale = (WeightScale)Activator.CreateInstance(driver);
                scale.Initialize(With(scale, "Port", device.Link));
                scale.Connect();
                var readings = new Readings(scale);
                try
                {
                    scale.StartContiniousRead();
                    device.WaitFor(command);
                    device.Write(printout);
                    var reading = readings.Next(e => true);
                    // A number that does not parse gives a reading with net 543210 and the
                    // FormatException message as SerialNo. The message is compared with what
                    // double.Parse gives for the same text.
                    Assert.Equal(543210, reading.NetWeight);
                    Assert.Equal(Assert.Throws<FormatException>(() => double.Parse("1.2.3", CultureInfo.InvariantCulture)).Message, reading.SerialNo);
                }
                finally
                {
                    scale.Dispose();
                }
            }
        }

        [Theory]
        [InlineData(typeof(ZM510), "Port")]
        [InlineData(typeof(ZM5DFWATEX2GDIO10), "Port")]
        [InlineData(typeof(Precisa.Precisa), "Port")]
        [InlineData(typeof(MettlerToledoICS429), "TCPPort")]
        public void Initialize_NeedsItsSettingsAndAListedPort(Type driver, string required)
        {
            var scale = (WeightScale)Activator.CreateInstance(driver);
            var settings = scale.GetDefaultSettings();
            // Never the terminal address of the defaults.
            settings.Parameters.Where(p => p.Name == "IPAddress").ToList().ForEach(p => p.Value = "127.0.0.1");
            // The serial drivers check the port against the listed ports, whereas
            // MettlerToledoICS429 needs TCPPort.
            if (required == "Port")
            {
                // The default COM port is not among the ports listed here.
                Assert.Equal("Selected port is not found", Assert.Throws<Exception>(() => scale.Initialize(settings)).Message);
            }
            // Without the required setting, Initialize throws KeyNotFoundException instead.
            settings.Parameters.RemoveAll(p => p.Name == required);
            Assert.Throws<KeyNotFoundException>(() => scale.Initialize(settings));
        }

        /// <summary>
        /// Starts from the driver's defaults and sets the name and value pairs in turn. First
        /// throws for a name that the defaults lack.
        /// </summary>
        static CustomWeightScaleSettings With(WeightScale scale, params string[] namesAndValues)
        {
            var settings = scale.GetDefaultSettings();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                settings.Parameters.First(p => p.Name == namesAndValues[i]).Value = namesAndValues[i + 1];
            return settings;
        }

        static void AssertReading(WeightEvArgs reading, double net, double gross, double tare, string unit, string serialNo, DateTime? time)
        {
            // A single tuple comparison reports all five fields in one failure message.
            Assert.Equal((net, gross, tare, unit, serialNo), (reading.NetWeight, reading.GrossWeight, reading.TarWeight, reading.UoM, reading.SerialNo));
            // Without a time in the printout the reading carries the clock time.
            if (time.HasValue)
                Assert.Equal(time.Value, reading.TimeSignature);
            else
                Assert.InRange(reading.TimeSignature, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 s, then throws a TimeoutException naming what was
        /// awaited.
        /// </summary>
        static void Until(Func<bool> condition, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Waited 10 s for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Every reading the scale raises, in order.</summary>
        sealed class Readings
        {
            /// <summary>
            /// A BlockingCollection lets the driver's event thread add readings while the test
            /// thread waits to take them.
            /// </summary>
            readonly BlockingCollection<WeightEvArgs> queue = new BlockingCollection<WeightEvArgs>();

            public Readings(WeightScale scale)
            {
                // Only readings raised after construction are queued.
                scale.DataReaded += (sender, e) => queue.Add(e);
            }

            public WeightEvArgs Next(Func<WeightEvArgs, bool> match)
            {
                var until = DateTime.UtcNow.AddSeconds(10);
                // The wait given to TryTake is whatever is left of the 10 s, never below 0.
                // Readings that do not match are taken and dropped.
                while (queue.TryTake(out var reading, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                {
                    if (match(reading))
                        return reading;
                }
                throw new TimeoutException("No matching reading within 10 s");
            }
        }

        /// <summary>
        /// The serial scale: socat makes a pty linked as /dev/ttyS&lt;N&gt; (a name Mono lists),
        /// and its standard input and output are the far end of the line.
        /// </summary>
        sealed class PtyDevice : IDisposable
        {
            /// <summary>
            /// Starts at 40000 plus ten times the last four digits of the process id. For example,
            /// pid 51234 gives 52340, and the first link is /dev/ttyS52341.
            /// </summary>
            static int lastNumber = 40000 + Process.GetCurrentProcess().Id % 10000 * 10;
            /// <summary>
            /// Interlocked.Increment gives each PtyDevice in the process its own number, even when
            /// several are created at the same time.
            /// </summary>
            public readonly string Link = "/dev/ttyS" + Interlocked.Increment(ref lastNumber);
            readonly Process socat;
            readonly StringBuilder received = new StringBuilder();

            public PtyDevice()
            {
                // raw,echo=0 keeps the pty from altering or echoing bytes, so the driver sees
                // exactly what Write sends and the test sees exactly the driver's commands.
                socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={Link},raw,echo=0 STDIO")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                // A background thread copies socat's output into received, so WaitFor can search
                // it without blocking. The thread ends when socat closes its output.
                new Thread(() =>
                {
                    var buffer = new byte[256];
                    int n;
                    while ((n = socat.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                        lock (received) received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }) { IsBackground = true }.Start();
                // socat creates the link shortly after it starts, and the driver cannot open the
                // port before then.
                Until(() => File.Exists(Link), Link);
            }

            public void Write(string text)
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                // Flush sends the bytes on at once, so the driver reads them without waiting.
                socat.StandardInput.BaseStream.Flush();
            }

            /// <summary>Waits for a command from the driver and takes it off what was received.</summary>
            public void WaitFor(string command)
            {
                Until(() =>
                {
                    lock (received)
                    {
                        // The search is ordinal. Everything up to the end of the match is removed,
                        // so each command is matched once and a repeated command must be sent
                        // again.
                        var at = received.ToString().IndexOf(command, StringComparison.Ordinal);
                        if (at >= 0)
                            received.Remove(0, at + command.Length);
                        return at >= 0;
                    }
                }, "command " + command.Trim());
            }

            public void Dispose()
            {
                // At the end of its input socat ends and removes the link.
                socat.StandardInput.Close();
                // Gives socat 5 s to end on its own, otherwise kills it, then waits for the exit
                // either way.
                if (!socat.WaitForExit(5000))
                    socat.Kill();
                socat.WaitForExit();
                // Removes the link in case socat was killed before it could remove it.
                File.Delete(Link);
            }
        }
    }
}

/*
 * Drives a serial-port weighing scale for the WeightScale base class. InternalInitialize builds a
 * SerialPort from named settings and compiles the regexes, InternalConnect opens the port, and
 * tare, zero and continuous start/stop are sent as text command lines. Incoming text arrives
 * through SerialPortDataReaded, or through a polling loop under Mono, and takes one of two paths.
 * With the default pattern, chunks are joined until an end marker and each frame is parsed by the
 * full regex or a net-only fallback; with any other pattern, chunks are stripped of whitespace
 * into a string buffer and matched directly. Parsed readings are raised through DataReaded as
 * WeightEvArgs, and the last serial number and unit are kept for DeviceID and Uom.
 */
using CylaLia.ProcessForce.WeightScaleBase;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Precisa
{

    /// <summary>
    /// Mode starts as None, so no default-path reading is raised until a continuous read or a
    /// stable-weight request switches it.
    /// </summary>
    [WeightScaleInfoAttribute("Universal Precsia Driver", WeightScaleComponentFullName = "Universal Precsia Driver", WeightScaleManufacturer = "Example Scales Ltd.")]
    public class Precisa : WeightScale
    {
        private bool ContiniousReadEnabled = false;
        /// <summary>
        /// Separators copied into internalCulture by InternalInitialize; a change here takes effect
        /// only at the next initialization.
        /// </summary>
        private string DecimalIndicatior = ".";
        private string ThousendIndicator = "";
        /// <summary>
        /// Last serial number taken from a full match; empty until the first match, and returned by
        /// both DeviceID and InternalGetDeviceId.
        /// </summary>
        private string _deviceID = "";
        /// <summary>
        /// Accumulates whitespace-stripped text for the custom-pattern path; cleared after a
        /// successful match or once it grows past 1000 characters.
        /// </summary>
        private string buffor = "";
        /// <summary>
        /// Token for the current Mono polling loop; each InternalConnect replaces it, so a loop
        /// holding an older token stops at its next check.
        /// </summary>
        private object monoReadLoop = null;
        private string _Uom = "";

        /// <summary>
        /// Continous is the only value under which SendMessage raises DataReaded.
        /// </summary>
        public enum ReadModeEnum
        {
            Continous,
            SingleRead,
            None
        }

        public override event WeightReaded DataReaded;

        public ReadModeEnum Mode { get; private set; } = ReadModeEnum.None;

        public string DeviceID
        {
            get { return _deviceID; }
        }

        /// <summary>
        /// Default frame layout: date and time, serial number, a net field after 'N :' with an
        /// optional minus captured apart from the digits, the unit after 'tab.', then gross after
        /// 'G :' and tare after 'T :'. In the gross and tare skip sets, '+-.' is a range that
        /// includes comma and minus, so a minus there is skipped rather than captured.
        /// </summary>
        private string mainPattern = @"Date\s*(?<DATE>[0-9]{1,2}.[0-9]{1,2}.[0-9]{4}) *Time\s*(?<TIME>[0-9]{1,2}:[0-9]{1,2}:[0-9]{1,2}).*Serialno\s*:\s*(?<SerialNO>\d*).*N\s*:[\s\u001bkp+,.]*(?<minus>-?)[\s\u001bkp+,.]*(?<NetWeight>[0-9.]*).*tab\.(?<Uom>[a-zA-Z]{1,2}).*G\s*:[\s\u001bkp+-.]*(?<GrossWeight>[0-9.]*).*T\s*:[\s\u001bkp+-.]*(?<Tare>[0-9.]*)";
        /// <summary>
        /// Net-only subset of mainPattern; it becomes the fallback regex only when the configured
        /// pattern equals mainPattern.
        /// </summary>
        private string netWeightPattern = @"N\s*:[\s\u001bkp+,.]*(?<minus>-?)[\s\u001bkp+,.]*(?<NetWeight>[0-9.]*)";

        /// <summary>
        /// Pattern read from settings; comparing it with mainPattern chooses between the end-marker
        /// path and the whitespace-stripping path in SerialPortDataReaded.
        /// </summary>
        private string settingsPattern = "";

        /// <summary>
        /// Frame terminator for the default path, built around the text ret; the text before it
        /// forms one frame.
        /// </summary>
        private string End = String.Format("{0}{1}ret{0}", (char)0x2E, (char)0x1B);
        /// <summary>
        /// sb holds partial frames across calls; lck guards it because the handler can run on the
        /// port's event thread and on the Mono polling task.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private Object lck = new object();

        public string Uom
        {
            get
            {                
                    return _Uom;
               
            }
            
        }
        /// <summary>
        /// Decodes the bytes as ASCII, where bytes above 127 become '?', then continues on the text
        /// path.
        /// </summary>
        private void raiseAppSerialDataEventcont(byte[] received)
        {
            var str = System.Text.Encoding.ASCII.GetString(received);
            raiseAppSerialDataEventcont(str);
        }
        /// <summary>
        /// Appends the chunk, and when the End marker appears after the first character, cuts the
        /// text before it as one frame and keeps the rest for the next call. Only one frame is cut
        /// per call, so a second complete frame in the same chunk waits until more data arrives.
        /// Example: 'A' + End + 'B' yields frame 'A' and leaves 'B'. Parsing runs outside the lock.
        /// </summary>
        private void raiseAppSerialDataEventcont(string text)
        {
            string str = null;

            lock (lck)
            {
                sb.Append(text);
                var b = sb.ToString();
                int ix = b.IndexOf(End);
                if (ix > 0)
                {
                    str = b.Substring(0, ix);
                    sb = new StringBuilder(b.Substring(ix + End.Length));
                }

            }
            if (!String.IsNullOrEmpty(str))
            {
                // The full pattern is tried first; a frame that does not match it falls back to
                // the net-only regex, which yields the net weight alone.
                WeightEvArgs evArgs = ParseReceivedData(str);
                if (evArgs == null)
                    evArgs = ParseAnyNetWeightData(str);
                if (evArgs != null)
                    SendMessage(evArgs);
            }

        }

        /// <summary>
        /// Readings parsed while Mode is not Continous are dropped here, not queued.
        /// </summary>
        private void SendMessage(WeightEvArgs args)
        {
            if (Mode == ReadModeEnum.Continous)
            {
                if (DataReaded != null)
                {
                    DataReaded(this, args);
                }
            }
        }

        /// <summary>
        /// Sets only NetWeight; gross, tare, unit and serial keep their defaults, and _deviceID and
        /// _Uom stay unchanged. Example: 'N : - 1.25' gives -1.25. The generic fallback regex has
        /// no minus group, whose lookup yields an empty value, so its results stay positive.
        /// </summary>
        private WeightEvArgs ParseAnyNetWeightData(string data)
        {
            Match m = RegexNetWeightEngine.Match(data);
            if (m.Success)
            {
                string netWeight = m.Groups["NetWeight"].Value;

                WeightEvArgs evArgs = new WeightEvArgs();

                evArgs.NetWeight = ParseString(netWeight);
                // A minus before the net weight is taken in the "minus" group.
                if (m.Groups["minus"].Value == "-")
                    evArgs.NetWeight *= -1;
                return evArgs;
            }
            return null;
        }
        /// <summary>
        /// Built by InternalInitialize from the configured pattern; RegexEngine serves both the
        /// default and the custom path.
        /// </summary>
        private Regex RegexEngine;
        private Regex RegexNetWeightEngine;
        private Regex NetUniversal;
        private Match regexMatch;

        /// <summary>
        /// Maps named groups into event args; an empty group becomes weight 0 or an empty string.
        /// Date and time must fit dd.MM.yyyy HH:mm:ss exactly, so a one-digit day or hour that the
        /// regex accepts fails the exact parse and the current local time is used instead.
        /// </summary>
        private WeightEvArgs ParseReceivedData(string data)
        {
            Match m = RegexEngine.Match(data);
            if (m.Success)
            {
                string serialNo = m.Groups["SerialNO"].Value;
                string netWeight = m.Groups["NetWeight"].Value;
                string Uom = m.Groups["Uom"].Value;
                string grossWeight = m.Groups["GrossWeight"].Value;
                string tarWeight = m.Groups["Tare"].Value;

                string date = m.Groups["DATE"].Value;
                string time = m.Groups["TIME"].Value;

                DateTime signatureDT = DateTime.Now;
                if (!DateTime.TryParseExact(date + " " + time, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out signatureDT))
                    signatureDT = DateTime.Now;

                WeightEvArgs evArgs = new WeightEvArgs();

                evArgs.GrossWeight = ParseString(grossWeight);
                evArgs.NetWeight = ParseString(netWeight);
                // A minus before the net weight is taken in the "minus" group.
                if (m.Groups["minus"].Value == "-")
                    evArgs.NetWeight *= -1;
                evArgs.TarWeight = ParseString(tarWeight);
                evArgs.SerialNo = serialNo;
                evArgs.UoM = Uom;
                evArgs.TimeSignature = signatureDT;
                // Comparisons ignore case, so a serial or unit that differs only in letter case
                // keeps the stored spelling.
                if(!serialNo.Equals(_deviceID, StringComparison.CurrentCultureIgnoreCase))
                {
                    _deviceID = serialNo;
                }
                if (!Uom.Equals(_Uom, StringComparison.CurrentCultureIgnoreCase))
                {
                    _Uom = Uom;
                }
                return evArgs;
            }
            return null;
        }

        /// <summary>
        /// Empty text becomes 0; other text that does not parse as a number throws FormatException,
        /// which propagates out of the data handler.
        /// </summary>
        private double ParseString(string data)
        {
            if (string.IsNullOrEmpty(data))
                return 0;
            else
                return double.Parse(data, internalCulture);
        }

        private NumberFormatInfo internalCulture;

        /// <summary>
        /// Each getter looks a setting up by exact, case-sensitive name and throws
        /// KeyNotFoundException when it is absent; only GetRegex falls back, returning mainPattern.
        /// </summary>
        private string getPort(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Port");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            return ret.Value;
        }
        private Parity getparity(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Parity");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            // Enum.Parse accepts member names such as the default 'None', and numeric text as
            // well.
            return (Parity)Enum.Parse(typeof(Parity), ret.Value);
        }
        private int getBaudRate(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Baud rate");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(ret.Value);
        }
        private Handshake getHandshake(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Handshake");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            return (Handshake)Enum.Parse(typeof(Handshake), ret.Value);
        }
        private int getDataBits(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Data bits");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(ret.Value);
        }
        private string GetRegex(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Regular Expression");
            if (ret == null)
            {
                return mainPattern;
            }
            return ret.Value;
        }

        private int getTimeInterval(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Time interval");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(ret.Value);
        }
        private StopBits getStopBits(CustomWeightScaleSettings settings)
        {
            var ret = settings.Parameters.FirstOrDefault(p => p.Name == "Stop bits");
            if (ret == null)
            {
                throw new KeyNotFoundException();
            }
            // The default value '1' parses as numeric text to StopBits.One.
            return (StopBits)Enum.Parse(typeof(StopBits), ret.Value);
        }

        /// <summary>
        /// Only switches Mode so that parsed readings start flowing; no command is sent to the
        /// scale.
        /// </summary>
        protected override Result InternalChangeToGetStabileWeigth()
        {
            Mode = ReadModeEnum.Continous;
            return new Result();
        }

        protected override Result InternalConnect()
        {
            SerialPort.Open();
            // Mono never raises DataReceived on Linux, so there a loop calls the handler while
            // bytes are waiting. It ends when the port is closed or connected again.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // The port and token are captured in locals, so the loop keeps polling the port it
                // started with even after SerialPort is replaced.
                var port = SerialPort;
                var readLoop = monoReadLoop = new object();
                Task.Run(() =>
                {
                    while (port.IsOpen && readLoop == monoReadLoop)
                    {
                        // Polls every 100 ms and passes null event args, which the handler never
                        // reads.
                        if (port.BytesToRead > 0)
                            SerialPortDataReaded(port, null);
                        Thread.Sleep(100);
                    }
                });
            }
            return new Result();
        }

        protected override Result InternalDisconnect()
        {
            // Closing the port also ends a Mono polling loop, because its condition checks IsOpen.
            SerialPort.Close();
            return new Result();
        }

        protected override Result InternalDispose()
        {
            SerialPort.Dispose();
            // With SerialPort null, InternalIsInitialized and InternalIsConnected report errors
            // until InternalInitialize runs again.
            SerialPort = null;
            return new Result();
        }

        /// <summary>
        /// Defaults are 4800 baud, 8 data bits, no parity or handshake and one stop bit; the regex
        /// default is mainPattern, which selects the end-marker path.
        /// </summary>
        protected override CustomWeightScaleSettings InternalGetDefaultSettings()
        {
            CustomWeightScaleSettings settings = new CustomWeightScaleSettings();
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Port", Scope = SettingScope.Client, Value = "COM4" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Parity", Scope = SettingScope.Client, Value = "None" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Baud rate", Scope = SettingScope.Client, Value = "4800" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Handshake", Scope = SettingScope.Client, Value = "None" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Data bits", Scope = SettingScope.Client, Value = "8" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Stop bits", Scope = SettingScope.Client, Value = "1" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "Regular Expression", Scope = SettingScope.Client, Value = mainPattern });
            return settings;
        }

        protected override string InternalGetDeviceId()
        {
            return _deviceID;
        }

        SerialPort SerialPort { get; set; }

        /// <summary>
        /// Tears down any previous port, unhooking its handlers before disposal so the old object
        /// stops calling into this instance, then builds a new port from settings and compiles the
        /// regexes. A port name missing from SerialPort.GetPortNames throws, as does any missing
        /// setting. The port is not opened here; InternalConnect opens it.
        /// </summary>
        protected override Result InternalInitialize(CustomWeightScaleSettings settings)
        {
            if (SerialPort != null)
            {
                try
                {
                    SerialPort.ErrorReceived -= onErrorReceived;
                    SerialPort.DataReceived -= SerialPortDataReaded;
                    SerialPort.Dispose();
                    SerialPort = null;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            ChangeSettings(settings);
            // Rebuilt on each initialization from the separator fields.
            internalCulture = new NumberFormatInfo();
            internalCulture.CurrencyDecimalSeparator = DecimalIndicatior;
            internalCulture.CurrencyGroupSeparator = ThousendIndicator;
            string[] PortTable = SerialPort.GetPortNames();
            string port = getPort(settings);
            if (port != null)
            {
                if (PortTable.Contains(port))
                {
                    if (new SerialPort(getPort(settings)).IsOpen)
                    {
                        throw new Exception("Selected port is already used");
                    }
                    SerialPort = new SerialPort(getPort(settings));
                    SerialPort.Parity = getparity(settings);
                    SerialPort.BaudRate = getBaudRate(settings);
                    SerialPort.Handshake = getHandshake(settings);
                    SerialPort.DataBits = getDataBits(settings);
                    SerialPort.StopBits = getStopBits(settings);
                    // Removing each handler before adding it keeps it attached only once.
                    SerialPort.ErrorReceived -= onErrorReceived;
                    SerialPort.ErrorReceived += onErrorReceived;
                    SerialPort.DataReceived -= SerialPortDataReaded;
                    SerialPort.DataReceived += SerialPortDataReaded;
                    settingsPattern = GetRegex(settings);


                    // An empty configured pattern falls back to mainPattern for matching, but
                    // settingsPattern stays empty, so the data handler still takes the
                    // whitespace-stripping path.
                    RegexEngine = string.IsNullOrEmpty(settingsPattern) ? new Regex(mainPattern) : new Regex(settingsPattern);
                    // With a custom pattern, the fallback is a generic 'N :' regex that allows
                    // letters and a sign around the number and has no minus group.
                    RegexNetWeightEngine = settingsPattern == mainPattern ? new Regex(netWeightPattern) : new Regex(@".*N\s*:\s*[a-zA-Z]*\s*[-+]?\s*[a-zA-Z]*\s*(?<NetWeight>[0-9.]*)\s*(?<Uom>[a-zA-Z]{1,2}).*");
                    NetUniversal = new Regex("N.*;[kp+-.]*(?<NetWeight>[0-9]+\\.[0-9]+)");
                    return new Result();
                }
                else
                {
                    throw new Exception("Selected port is not found");
                }
            }
            return new Result();

        }

        /// <summary>
        /// A port error is reported as a reading with -2000 in all three weights, an empty unit and
        /// the error type in SerialNo. The event is raised directly, not through SendMessage, so it
        /// fires in any mode, and exceptions thrown by subscribers are swallowed.
        /// </summary>
        private void onErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.WriteLine(string.Format("Error received for event type {0}", e.EventType));

            try
            {
                WeightEvArgs evArgs = new WeightEvArgs();
                evArgs.NetWeight = -2000;
                evArgs.GrossWeight = -2000;
                evArgs.TarWeight = -2000;
                evArgs.SerialNo = string.Format("Precisa - Error received for event type {0}", e.EventType);
                evArgs.UoM = "";
                evArgs.TimeSignature = DateTime.Now;
                DataReaded?.Invoke(this, evArgs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an error result when the port is absent or closed, and success otherwise.
        /// </summary>
        protected override Result InternalIsConnected()
        {
            if (SerialPort == null)
            {
                return new Result { Errors = new List<Error> { new Error("Serial port is not initialized") } };
            }
            if (!SerialPort.IsOpen)
            {
                return new Result { Errors = new List<Error> { new Error("Serial port is not open") } };
            }
            return new Result();
        }

        protected override Result InternalIsContiniousReadEnabled()
        {
            if (this.Mode == ReadModeEnum.Continous)
            {
                return new Result();
            }
            else
            {
                return new Result { Errors = new List<Error> { new Error("Continous mode is disabled") } };
            }
        }

        protected override Result InternalIsInitialized()
        {
            if (SerialPort != null)
            {
                return new Result();
            }
            else
            {
                return new Result { Errors = new List<Error> { new Error("SerialPort is not initialized") } };
            }
        }

        /// <summary>
        /// Mode is set before the command is written, so replies already pass the SendMessage
        /// check.
        /// </summary>
        protected override Result InternalStartContiniousRead()
        {
            Mode = ReadModeEnum.Continous;
            SerialPort.Write("P4 0.5\r\n");
            return new Result();
        }

        /// <summary>
        /// The stop command is written before Mode turns None, so readings that arrive in between
        /// are still raised.
        /// </summary>
        protected override Result InternalStopContiniousRead()
        {
            SerialPort.Write("N\r\n");
            Mode = ReadModeEnum.None;
            return new Result();
        }

        /// <summary>
        /// Tare and zero write a text command and return at once, without waiting for a reply.
        /// </summary>
        protected override Result InternalTare()
        {
            SerialPort.Write("T\r\n");
            return new Result();
        }

        protected override Result InternalZero()
        {
            SerialPort.Write("ZERO\r\n");
            return new Result();
        }
        Object _lock = new object();


        private bool IsDiagnosticMode = false;

        /// <summary>
        /// Reads whatever text the port has buffered. In diagnostic mode the raw chunk is placed in
        /// SerialNo and sent through SendMessage, so it appears only in Continous mode. Otherwise
        /// the configured pattern picks the path: mainPattern goes to end-marker framing, and any
        /// other pattern goes to the stripped buffer.
        /// </summary>
        private void SerialPortDataReaded(object sender, SerialDataReceivedEventArgs e)
        {

            var dataread = SerialPort.ReadExisting();
            if (!IsDiagnosticMode)
            {
                if (settingsPattern == mainPattern)
                {
                    raiseAppSerialDataEventcont(dataread);
                }
                else
                {

                    // Tabs, spaces, CR and LF are removed before matching, so a custom pattern
                    // must match text without whitespace; for example, 'N : 12.5 kg' becomes
                    // 'N:12.5kg'.
                    buffor += dataread;
                    buffor = buffor.Replace("\t", "");
                    buffor = buffor.Replace(" ", "");
                    buffor = buffor.Replace("\n", "");
                    buffor = buffor.Replace("\r", "");
                    // Past 1000 characters the buffer is dropped without a final match attempt,
                    // which keeps unmatched text from growing without limit.
                    if (buffor.Length > 1000)
                        buffor = "";
                    else
                        ParseCustomPattern(buffor);
                }
            }
            else
            {
                WeightEvArgs evArgs = new WeightEvArgs();
                evArgs.SerialNo = dataread;
                SendMessage(evArgs);
            }
        }
        /// <summary>
        /// Unlike ParseReceivedData, tare is derived as gross minus the signed net, and DataReaded
        /// is raised directly in any mode. Example: gross 15.0 and net 12.5 give tare 2.5; with a
        /// captured minus, net -12.5 gives tare 27.5. The buffer is cleared only after a match, so
        /// partial text keeps accumulating.
        /// </summary>
        private void ParseCustomPattern(string data)
        {
            Match m = RegexEngine.Match(data);
            if (m.Success)
            {
                string serialNo = m.Groups["SerialNO"].Value;
                string netWeight = m.Groups["NetWeight"].Value;
                string Uom = m.Groups["Uom"].Value;
                string grossWeight = m.Groups["GrossWeight"].Value;
                string tarWeight = m.Groups["Tare"].Value;

                string date = m.Groups["DATE"].Value;
                string time = m.Groups["TIME"].Value;

                DateTime signatureDT = DateTime.Now;
                if (!DateTime.TryParseExact(date + " " + time, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out signatureDT))
                    signatureDT = DateTime.Now;

                WeightEvArgs evArgs = new WeightEvArgs();

                evArgs.GrossWeight = ParseString(grossWeight);
                evArgs.NetWeight = ParseString(netWeight);
                if(m.Groups["minus"].Value.Equals("-",StringComparison.CurrentCultureIgnoreCase))
                {
                    evArgs.NetWeight *= -1;
                }
                evArgs.TarWeight = evArgs.GrossWeight - evArgs.NetWeight;
                evArgs.SerialNo = serialNo;
                evArgs.UoM = Uom;
                evArgs.TimeSignature = signatureDT;
                if (!serialNo.Equals(_deviceID, StringComparison.CurrentCultureIgnoreCase))
                {
                    _deviceID = serialNo;
                }
                if (!Uom.Equals(_Uom, StringComparison.CurrentCultureIgnoreCase))
                {
                    _Uom = Uom;
                }
                DataReaded?.Invoke(this, evArgs);
                buffor = "";

            }
        }

        /// <summary>
        /// Only sets the flag that SerialPortDataReaded reads, so the change applies from the next
        /// received chunk.
        /// </summary>
        protected override Result InternalSetDiagnosticMode(bool IsEnabled)
        {
            IsDiagnosticMode = IsEnabled;
            return new Result();
        }
    }
}

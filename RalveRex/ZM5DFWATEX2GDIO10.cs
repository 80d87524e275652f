/*
 * Drives a serial-port weighing scale for the WeightScale base: initialization builds and
 * configures a SerialPort from named settings, Connect and Disconnect open and close it, and Tare
 * sends a TARE command. Continuous reading runs a pool-thread loop that once a second writes a
 * REXT request, adds whatever text has arrived to a buffer, strips it, and matches it against a
 * configurable regular expression. That expression's NetWeight, GrossWeight and Uom groups become
 * a WeightEvArgs raised through DataReaded. Mode and the readLoop token object are shared between
 * the control methods and that loop, which checks both on each pass to know when to end. In
 * diagnostic mode the loop reports raw buffer text or a recognition notice instead of weights, and
 * serial errors and parse failures also go out through DataReaded as events with marker values.
 */
using CylaLia.ProcessForce.WeightScaleBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RalveRex
{
    /// <summary>
    /// Settings are read by name: Port, Parity, Baud rate, Handshake, Data bits and Stop bits are
    /// required at initialization, while Regular Expression and Serial Number may be absent.
    /// </summary>
    [WeightScaleInfoAttribute("RalveRex DFWATEX2GDIO", WeightScaleComponentFullName = "RalveRex DFWATEX2GDIO", WeightScaleManufacturer = "CylaLia S.A.")]
    public class ZM5DFWATEX2GDIO10 : WeightScale
    {
        /// <summary>
        /// Created in InternalInitialize and set to null by InternalDispose; the connect, tare and
        /// read methods use it without a null check, so Initialize must run first.
        /// </summary>
        private SerialPort SerialPort;
        
           
        private bool ContiniousReadEnabled = false;
        /// <summary>
        /// Copied into internalCulture as its currency decimal separator, and ThousendIndicator
        /// likewise as its currency group separator.
        /// </summary>
        private string DecimalIndicatior = ".";
        private string ThousendIndicator = "";

        /// <summary>
        /// Set from the Serial Number setting each time a frame parses, not from anything the
        /// device sends.
        /// </summary>
        private string _deviceID = "";

        /// <summary>
        /// Gathers cleaned serial text across loop passes, because ReadExisting returns only what
        /// has arrived so far and a frame can be split over passes. It is emptied after a
        /// successful parse, after a parse failure, or when it grows past 200 characters.
        /// </summary>
        private string buffor = "";
        private string diagnosticBuffor = "";

        /// <summary>
        /// Rebuilt in each InternalInitialize; ParseString uses it, so a new culture-independent
        /// NumberFormatInfo decides parsing rather than the machine's culture.
        /// </summary>
        private NumberFormatInfo internalCulture;

        private bool IsDiagnosticMode = false;

        private Regex RegexEngine;
        private Regex RegexWeightEngine;
        /// <summary>
        /// Last successfully parsed reading, replayed by InternalChangeToGetStabileWeigth.
        /// </summary>
        private WeightEvArgs lastEvargs = null;
        /// <summary>
        /// Identity token of the current read loop; each start stores a fresh object, so an older
        /// loop sees a mismatch and stops.
        /// </summary>
        private object readLoop = null;
        /// <summary>
        /// This class only ever assigns Continous or None.
        /// </summary>
        public enum ReadModeEnum
        {
            Continous,
            SingleRead,
            None,
        }

        private string _Uom = "";

        public ReadModeEnum Mode { get; private set; } = ReadModeEnum.None;

        /// <summary>
        /// Expects a two-letter header, comma-separated net and gross digits, any further fields,
        /// and a one- or two-letter unit. For example, "ST,1.5,2.0,X,kg" gives NetWeight "1.5",
        /// GrossWeight "2.0" and Uom "kg". Spaces are stripped before matching, so the pattern
        /// needs none.
        /// </summary>
        private string mainPattern = "[A-Z]{2},(?<NetWeight>[0-9.]+),(?<GrossWeight>[0-9.]+),.*,(?<Uom>[a-zA-Z]{1,2})";
        private string weightPattern = "[A-Z]{2},(?<NetWeight>[0-9.]+),(?<GrossWeight>[0-9.]+),.*,(?<Uom>[a-zA-Z]{1,2})";
        private string settingsPattern = "";

        /// <summary>
        /// Raised from the read loop's pool thread and from the serial port's error callback, so
        /// handlers run off the caller's thread.
        /// </summary>
        public override event WeightReaded DataReaded;

        

        #region Protected Methods

        public string DeviceID
        {
            get { return _deviceID; }
        }

        public string Uom
        {
            get { return _Uom; }
        }

        /// <summary>
        /// Removes every run of characters outside the printable ASCII range, space through tilde,
        /// so control bytes from the line never reach the regex.
        /// </summary>
        private string TrimNonAscii(string value)
        {
            string pattern = @"[^ -~]+";
            Regex reg_exp = new Regex(pattern);
            return reg_exp.Replace(value, "");
        }

        /// <summary>
        /// Drops the event unless Mode is Continous; only the diagnostic branch uses this, while
        /// parsed weights and errors are raised directly.
        /// </summary>
        private void SendMessage(WeightEvArgs args)
        {
            if (Mode == ReadModeEnum.Continous)
            {
                DataReaded?.Invoke(this, args);

            }
        }

        /// <summary>
        /// Null or empty gives 0, which happens when a custom pattern lacks the named group. Other
        /// non-numeric text throws FormatException, for example "1.2.3", which [0-9.]+ accepts.
        /// ParseCustomPattern then reports that exception.
        /// </summary>
        private double ParseString(string data)
        {
            if (string.IsNullOrEmpty(data))
                return 0;

            return double.Parse(data, internalCulture);
        }

        /// <summary>
        /// Each get helper looks up one setting by exact name, taking the first match. A missing
        /// entry throws KeyNotFoundException, and exceptions from int.Parse or Enum.Parse propagate
        /// to the caller.
        /// </summary>
        private string getPort(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Port");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return setting.Value;
        }

        private Parity getparity(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Parity");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            // The value must be a Parity member name or number, such as "None" or "Even".
            return (Parity)Enum.Parse(typeof(Parity), setting.Value);
        }

        private int getBaudRate(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Baud rate");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(setting.Value);
        }

        private Handshake getHandshake(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Handshake");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return (Handshake)Enum.Parse(typeof(Handshake), setting.Value);
        }

        private int getDataBits(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Data bits");
            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(setting.Value);
        }

        /// <summary>
        /// Unlike the other helpers, a missing setting falls back to mainPattern rather than
        /// throwing.
        /// </summary>
        private string GetRegex(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Regular Expression");
            if (setting == null)
            {
                return mainPattern;
            }
            return setting.Value;
        }

        private int getTimeInterval(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Time interval");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return int.Parse(setting.Value);
        }

        private StopBits getStopBits(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Stop bits");

            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            // "1" parses as StopBits.One through its numeric value, which is how the default
            // setting works.
            return (StopBits)Enum.Parse(typeof(StopBits), setting.Value);
        }

        /// <summary>
        /// Returns an empty string when there are no settings or no Serial Number entry.
        /// </summary>
        private string GetSerialNumber(CustomWeightScaleSettings settings)
        {
            if (settings != null)
            {
                CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault((p) => p.Name == "Serial Number");

                if (setting == null)
                {
                    return string.Empty;
                }
                return setting.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Switches to Continous and at once replays the last parsed reading, if any, so a listener
        /// gets a value without waiting for the next frame. It does not start the read loop itself.
        /// </summary>
        protected override Result InternalChangeToGetStabileWeigth()
        {
            Mode = ReadModeEnum.Continous;
            if (lastEvargs != null)
                DataReaded?.Invoke(this, lastEvargs);
            
            return new Result();
        }

        /// <summary>
        /// Throws if Initialize has not created the port; SerialPort.Open also throws if the port
        /// is missing or in use.
        /// </summary>
        protected override Result InternalConnect()
        {
            SerialPort.Open();

            return new Result();
        }

        protected override Result InternalDisconnect()
        {
            SerialPort.Close();

            return new Result();
        }

        /// <summary>
        /// After this the port is null, so IsInitialized reports an error until Initialize runs
        /// again.
        /// </summary>
        protected override Result InternalDispose()
        {
            SerialPort.Dispose();
            SerialPort = null;
            return new Result();
        }

        #endregion Protected Methods

        /// <summary>
        /// Supplies every setting InternalInitialize requires, plus Regular Expression and Serial
        /// Number; all values are strings that the get helpers parse later.
        /// </summary>
        protected override CustomWeightScaleSettings InternalGetDefaultSettings()
        {
            CustomWeightScaleSettings settings = new CustomWeightScaleSettings();

            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Port", Scope = SettingScope.User, Value = "COM7" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Parity", Scope = SettingScope.User, Value = "None" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Baud rate", Scope = SettingScope.User, Value = "9600" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Handshake", Scope = SettingScope.User, Value = "None" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Data bits", Scope = SettingScope.User, Value = "8" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Stop bits", Scope = SettingScope.User, Value = "1" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Regular Expression", Scope = SettingScope.User, Value = mainPattern });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Serial Number", Scope = SettingScope.User, Value = "" });

            return settings;
        }

        protected override string InternalGetDeviceId()
        {
            return _deviceID;
        }

        protected override Result InternalInitialize(CustomWeightScaleSettings settings)
        {
           

            // Any previous port is unsubscribed and disposed before a new one is made, so
            // re-initializing does not leave two ports or two handlers behind.
            if (SerialPort != null)
            {
                try
                {
                    SerialPort.ErrorReceived -= onErrorReceived;
                    SerialPort.Dispose();
                    SerialPort = null;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            ChangeSettings(settings);
            // Built before any port work, so the culture exists even if a later step throws.
            internalCulture = new NumberFormatInfo();
            internalCulture.CurrencyDecimalSeparator = DecimalIndicatior;
            internalCulture.CurrencyGroupSeparator = ThousendIndicator;

            // The configured name must appear in this list exactly; string array Contains compares
            // case-sensitively, so "com7" is not found when the system lists "COM7".
            string[] ports = SerialPort.GetPortNames();

            string com = getPort(settings);
       
            if (com != null)
            {
                if (ports.Contains(com))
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
                    // Removing before adding keeps at most one subscription of onErrorReceived.
                    SerialPort.ErrorReceived -= onErrorReceived;
                    SerialPort.ErrorReceived += onErrorReceived;

                    settingsPattern = GetRegex(settings);
                    // An empty Regular Expression setting falls back to mainPattern, and an
                    // invalid pattern makes the Regex constructor throw out of Initialize.
                    RegexEngine = string.IsNullOrEmpty(settingsPattern) ? new Regex(mainPattern) : new Regex(settingsPattern);
                    RegexWeightEngine = new Regex(weightPattern);

                    return new Result();
                }
                throw new Exception("Selected port is not found");
            }

            // Reached only when the Port setting's value is null; the port then stays null, so
            // IsInitialized still reports an error.
            return new Result();
        }

        /// <summary>
        /// A serial error becomes a reading with -1000 in all three weights and the error type in
        /// SerialNo. It is raised whether or not continuous mode is on, and handler exceptions are
        /// swallowed so they stay inside this callback.
        /// </summary>
        private void onErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"Error received for event type {e.EventType}");
            try
            {
                WeightEvArgs weightEvArgs = new WeightEvArgs();
                weightEvArgs.NetWeight = -1000;
                weightEvArgs.GrossWeight = -1000;
                weightEvArgs.TarWeight = -1000;
                weightEvArgs.SerialNo = $"RalveRex DFWATEX2GDIO - Error received for event type {e.EventType}"; ;
                weightEvArgs.UoM = "";
                weightEvArgs.TimeSignature = DateTime.Now;

                DataReaded?.Invoke(this, weightEvArgs);
            }
            catch { }
        }

        /// <summary>
        /// Tells apart a port never created from one created but not open, giving each its own
        /// error.
        /// </summary>
        protected override Result InternalIsConnected()
        {
            if (SerialPort == null)
            {
                return new Result()
                {
                    Errors = new List<Error> { new Error("Serial port is not initialized") }
                };
            }
            else if (!SerialPort.IsOpen)
            {
                return new Result()
                {
                    Errors = new List<Error> { new Error("Serial port is not open") }
                };
            }

            return new Result();
        }

        protected override Result InternalIsContiniousReadEnabled()
        {
            if (Mode == ReadModeEnum.Continous)
            {
                return new Result();
            }
            else
            {
                return new Result()
                {
                    Errors = new List<Error> { new Error("Continous mode is disabled") }
                };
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
                return new Result()
                {
                    Errors = new List<Error> { new Error("SerialPort is not initialized") },
                    
                };
            }
        }

        protected override Result InternalStartContiniousRead()
        {
            Mode = ReadModeEnum.Continous;

            // Each start creates and captures a new token, so starting again while a loop runs
            // makes the old loop exit at its next check instead of running alongside.
            var loop = readLoop = new object();
            var t = Task.Run(() =>
            {
                // The loop runs on a pool thread until Mode leaves Continous or a later start
                // replaces it; the check comes once per pass, so after a stop one more write and
                // read may still happen.
                while (Mode == ReadModeEnum.Continous && loop == readLoop)
                {
                    // ReadExisting does not wait, so the reply to this request usually arrives in
                    // a later pass, and the buffer joins the pieces.
                    SerialPort.Write("REXT\r\n");
                    string data = SerialPort.ReadExisting();

                    #region Cleanup data

                    data = TrimNonAscii(data);
                    // Removing spaces lets input such as "ST, 1.5, 2.0" still match a pattern
                    // whose commas sit right next to the digits.
                    data = data.Replace("\t", "").Replace(" ", "").Replace("\n", "").Replace("\r", "");
                    
                    

                    #endregion Cleanup data

                    if (!IsDiagnosticMode)
                    {
                        buffor += data;
                        
                        // Past 200 characters the whole buffer, including this pass's text, is
                        // discarded without parsing. Otherwise the buffer is parsed, and it is
                        // emptied only when a frame matches or parsing fails.
                        if (buffor.Length > 200) buffor = ""; else ParseCustomPattern(buffor);
                    }
                    else
                    {
                        diagnosticBuffor += data;

                        if (diagnosticBuffor.Length > 200) diagnosticBuffor = "";

                        // Nothing here clears the buffer on a match, so once it holds a match each
                        // later pass reports recognition until it passes 200 characters and is
                        // emptied.
                        if (RegexEngine.Match(diagnosticBuffor).Success)
                        {
                            WeightEvArgs weightEvArgs = new WeightEvArgs();
                            weightEvArgs.SerialNo = "Standard regex recognition";
                            SendMessage(weightEvArgs);
                        }
                        else
                        {
                            WeightEvArgs weightEvArgs = new WeightEvArgs();
                            weightEvArgs.SerialNo = diagnosticBuffor;
                            SendMessage(weightEvArgs);
                        }
                    }
                    // Each pass waits one second, which paces the REXT requests.
                    Thread.Sleep(1000);
                }
            });
            // A port that fails under the loop, closed or gone, ends it, and reading counts as
            // stopped, so it can be started again. A failure other than a port closed by
            // Disconnect is logged.
            t.ContinueWith(failed =>
            {
                if (SerialPort?.IsOpen == true)
                    logger.Error(failed.Exception.InnerException, failed.Exception.InnerException.Message);
                if (loop == readLoop)
                    Mode = ReadModeEnum.None;
            }, TaskContinuationOptions.OnlyOnFaulted);

            return new Result();
        }

        /// <summary>
        /// Only changes Mode; the loop notices at its next check, and nothing here waits for it to
        /// finish.
        /// </summary>
        protected override Result InternalStopContiniousRead()
        {
            Mode = ReadModeEnum.None;

            return new Result();
        }

        /// <summary>
        /// Sends the tare command without reading a reply; the new tare shows up in later frames.
        /// </summary>
        protected override Result InternalTare()
        {
            SerialPort.Write("TARE\r\n");

            return new Result();
        }

        /// <summary>
        /// Returns success without sending anything to the device.
        /// </summary>
        protected override Result InternalZero()
        {
            return new Result();
        }




        private void ParseCustomPattern(string data)
        {
            try
            {
                Match multipleMatcher = RegexEngine.Match(data);

                if (multipleMatcher.Success)
                {
                    // The serial number comes from the current Settings, not from the frame.
                    string idValue = GetSerialNumber(Settings);
                    string NetWeightValue = multipleMatcher.Groups["NetWeight"].Value;
                    string UomValue = multipleMatcher.Groups["Uom"].Value;
                    string GrossWeightValue = multipleMatcher.Groups["GrossWeight"].Value;
                    DateTime time = DateTime.Now;

                    

                    WeightEvArgs weightEvArgs = new WeightEvArgs();
                    weightEvArgs.NetWeight = ParseString(NetWeightValue);
                    // The GrossWeight group is added to net, and tare is the difference, so tare
                    // equals the group's value. For example, net 1.5 and a group of 2.0 give gross
                    // 3.5 and tare 2.0.
                    weightEvArgs.GrossWeight = ParseString(GrossWeightValue) + weightEvArgs.NetWeight;
                    weightEvArgs.TarWeight = weightEvArgs.GrossWeight - weightEvArgs.NetWeight;
                    weightEvArgs.SerialNo = idValue;
                    weightEvArgs.UoM = UomValue;
                    weightEvArgs.TimeSignature = time;

                    #region Set internal properties

                    // The comparison ignores case, so a value differing only in case leaves the
                    // stored one unchanged.
                    if (!idValue.Equals(_deviceID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _deviceID = idValue;
                    }

                    if (!UomValue.Equals(_Uom, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _Uom = UomValue;
                    }

                    #endregion Set internal properties

                    // Kept for replay by InternalChangeToGetStabileWeigth.
                    lastEvargs = weightEvArgs;

                    // Raised whatever the Mode is, unlike SendMessage. The whole buffer is then
                    // cleared, so the same frame is not reported twice and any text after the
                    // match is dropped.
                    DataReaded?.Invoke(this, weightEvArgs);
                    buffor = "";
                }
            }
            catch (Exception ex)
            {
                // On a parse failure the exception text travels in SerialNo and NetWeight is set
                // to 543210, which receivers can test for; GrossWeight and TarWeight keep their
                // defaults. The frame is dropped from the buffer, so it is reported once.
                WeightEvArgs weightEvArgs = new WeightEvArgs();
                weightEvArgs.NetWeight = 543210;
                weightEvArgs.SerialNo = ex.Message;
                buffor = "";

                DataReaded?.Invoke(this, weightEvArgs);
            }
        }

        /// <summary>
        /// Takes effect at the loop's next pass; the two modes use separate buffers, so switching
        /// does not carry text between them.
        /// </summary>
        protected override Result InternalSetDiagnosticMode(bool IsEnabled)
        {
            IsDiagnosticMode = IsEnabled;
            return new Result();
        }
    }
}

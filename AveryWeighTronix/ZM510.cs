/*
 * Drives a weight scale over a serial port: InternalInitialize builds the port from named string
 * settings and compiles the recognition patterns, and InternalConnect opens the port, adding a
 * polling loop on Mono. Received text is stripped of control characters and whitespace, appended
 * to a buffer and matched against the configurable full pattern, then against a fixed pattern that
 * holds only the weights. A match raises DataReaded with the parsed values and clears the buffer.
 * Tare, zero and print requests are sent as single letters followed by CR LF. Initialize must run
 * before Connect or any command, because every one of them uses the port it creates.
 */
using System;
using System.IO.Ports;
using CylaLia.ProcessForce.WeightScaleBase;
using System.Linq;

namespace AveryWeigh_Tronix
{
    [WeightScaleInfo("Avery Weigh-Tronix ZM510", WeightScaleComponentFullName = "Avery Weigh-Tronix ZM510",
            WeightScaleManufacturer = "CylaLia S.A.")]
    public class ZM510 : WeightScale
    {
        /// <summary>
        /// Stays null until InternalInitialize finds the configured port, and is set back to null
        /// by InternalDispose; InternalIsInitialized and InternalIsConnected test it.
        /// </summary>
        private SerialPort SerialPort = null;
        /// <summary>
        /// Separators copied into internalCulture during initialization.
        /// </summary>
        private string DecimalIndicatior = ".";
        private string ThousendIndicator = "";

        private string _deviceID = "";
        public string DeviceID
        {
            get
            {
                return _deviceID;
            }
        }

        /// <summary>
        /// Only the Continous value changes behaviour: SendMessage and
        /// InternalIsContiniousReadEnabled check for it, and the other two values are treated
        /// alike.
        /// </summary>
        public enum ReadModeEnum
        {
            Continous = 0,
            SingleRead = 1,
            None = 2,
        }

        public ReadModeEnum Mode { get; private set; } = ReadModeEnum.None;

        /// <summary>
        /// Built in InternalInitialize and passed to Double.Parse in ParseString; a new
        /// NumberFormatInfo reads "." as the decimal point whatever the machine's culture.
        /// </summary>
        private System.Globalization.NumberFormatInfo internalCulture;

        // A generic search term.
        private string mainPattern = @"3(?<GrossWeight>[0-9.]+)!(?<Uom>[a-zA-Z]{1,2}).*(?<DATE>[0-9]{2}.[0-9]{2}.[0-9]{2})(?<TIME>[0-9]{1,2}:[0-9]{1,2}).*!0(?<Tare>[0-9.]+).*!0(?<NetWeight>[0-9.]+)!";
        /// <summary>
        /// Fallback pattern for printouts without unit, date or time, tried only when RegexEngine
        /// finds no match; the readings it yields keep the unit, serial number and time stamp at
        /// their defaults.
        /// </summary>
        private string weightPattern = @"3(?<GrossWeight>[0-9.]+)!.*!0(?<Tare>[0-9.]+).*!0(?<NetWeight>[0-9.]+)!";

        // Switching weight pattern with settings pattern
        private string settingsPattern = "";
        /// <summary>
        /// Compiled from the "Regular Expression" setting, or from mainPattern when that setting is
        /// missing or empty.
        /// </summary>
        private System.Text.RegularExpressions.Regex RegexEngine;
        private System.Text.RegularExpressions.Regex RegexWeightEngine;

        // End

        // Continiouse reading
        public override event WeightReaded DataReaded;
        private bool ContiniousReadEnabled = false;
        private bool IsDiagnosticMode = false;
        /// <summary>
        /// Holds cleaned text across DataReceived calls, because one printout can arrive split over
        /// several reads; it is cleared after each match, after a parse error, and whenever it
        /// grows past 200 characters.
        /// </summary>
        private string buffor = "";
        private string diagnosticBuffor = "";
        /// <summary>
        /// Most recent successful reading, replayed by InternalChangeToGetStabileWeigth so a
        /// listener gets a value without waiting for the next printout.
        /// </summary>
        private WeightEvArgs lastEvargs = null;
        /// <summary>
        /// Token for the Mono polling loop: each InternalConnect stores a new object here, and a
        /// loop keeps running only while its own token is still the current one.
        /// </summary>
        private object monoReadLoop = null;
        private string _Uom = "";
        public string Uom
        {
            get
            {
                return _Uom;
            }
        }

        private string TrimNonAscii(string value)
        {
            // The class [^ -~] covers every character outside printable ASCII from space to tilde,
            // so control bytes such as STX or ETX are removed.
            string strRegex = "[^ -~]+";
            System.Text.RegularExpressions.Regex myRegularExpressionAscii = new System.Text.RegularExpressions.Regex(strRegex);
            return myRegularExpressionAscii.Replace(value, "");
        }

        private void SendMessage(WeightEvArgs args)
        {

            // Only the diagnostic path in SerialPortDataReaded calls this, so diagnostic reports
            // reach listeners only in continuous mode.
            if (Mode == ReadModeEnum.Continous)
            {
                DataReaded?.Invoke(this, args);
            }
        }

        private double ParseString(string data)
        {
            // An optional group that did not take part in the match gives an empty string, which
            // becomes 0 here rather than a FormatException.
            if (string.IsNullOrEmpty(data))
                return 0;

            return Double.Parse(data, internalCulture);
        }

        // Settings
        private string getPort(CustomWeightScaleSettings settings)
        {
            // This getter and the other required-setting getters below throw KeyNotFoundException
            // when the named parameter is missing, which stops InternalInitialize before a port is
            // created.
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Port");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            return setting.Value;
        }
        private Parity getparity(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Parity");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            // Enum.Parse takes either the member name, such as "None", or its number as text.
            return (Parity)Enum.Parse(typeof(Parity), setting.Value);
        }
        private int getBaudRate(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Baud rate");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            return Int32.Parse(setting.Value);
        }
        private Handshake getHandshake(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Handshake");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            return (Handshake)Enum.Parse(typeof(Handshake), setting.Value);
        }
        private int getDataBits(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Data bits");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            return Int32.Parse(setting.Value);
        }
        private string GetRegex(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Regular Expression");
            if (setting == null)
            {
                // Unlike the required settings, a missing pattern falls back to mainPattern
                // instead of throwing.
                return mainPattern;
            }
            return setting.Value;
        }
        private int getTimeInterval(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Time interval");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            return Int32.Parse(setting.Value);
        }
        private StopBits getStopBits(CustomWeightScaleSettings settings)
        {
            var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Stop bits");
            if (setting == null)
            {
                throw new System.Collections.Generic.KeyNotFoundException();
            }
            // The default "1" is parsed as a number, so it maps to StopBits.One, whose value is 1.
            return (StopBits)Enum.Parse(typeof(StopBits), setting.Value);
        }

        private string GetSerialNumber(CustomWeightScaleSettings settings)
        {
            // Returns an empty string for null settings or a missing entry, so ParseCustomPattern
            // can compare the result with _deviceID without a null check.
            if (settings != null)
            {
                var setting = settings.Parameters.FirstOrDefault(p => p.Name == "Serial Number");
                if (setting == null)
                {
                    return string.Empty;
                }
                return setting.Value;
            }
            return string.Empty;
        }
        // End Settings

        #region WeightScale
        protected override Result InternalChangeToGetStabileWeigth()
        {
            // Switches to continuous mode without writing any command to the scale.
            Mode = ReadModeEnum.Continous;
            if (lastEvargs != null)
                DataReaded?.Invoke(this, lastEvargs);
            return new Result();
        }

        protected override Result InternalConnect()
        {
            // Throws if InternalInitialize has not created the port, because SerialPort is still
            // null.
            SerialPort.Open();
            // Mono never raises DataReceived on Linux, so there a loop calls the handler while
            // bytes are waiting. It ends when the port is closed or connected again.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // The loop captures this port object rather than reading the field, so it is
                // unaffected when InternalDispose or a later initialization sets the field to null
                // or replaces it.
                var port = SerialPort;
                var readLoop = monoReadLoop = new object();
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (port.IsOpen && readLoop == monoReadLoop)
                    {
                        if (port.BytesToRead > 0)
                            SerialPortDataReaded(port, null);
                        // Polls every 100 ms, so a reading can reach listeners up to that long
                        // after its bytes arrive.
                        System.Threading.Thread.Sleep(100);
                    }
                });
            }
            return new Result();
        }

        protected override Result InternalDisconnect()
        {
            // Closing the port also ends the Mono polling loop, which checks IsOpen on each pass.
            SerialPort.Close();
            return new Result();
        }

        protected override Result InternalDispose()
        {
            SerialPort.Dispose();
            // After this InternalIsInitialized reports an error and InternalConnect cannot be
            // called until InternalInitialize runs again.
            SerialPort = null;
            return new Result();
        }

        protected override CustomWeightScaleSettings InternalGetDefaultSettings()
        {



            // Every value is a string: the getters parse them on initialization, so an edited
            // value that cannot be parsed fails there and not here.
            var defaultSettings = new CustomWeightScaleSettings();
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Port",
                    Scope = SettingScope.Global,
                    Value = "COM7"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Parity",
                    Scope = SettingScope.Global,
                    Value = "None"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Baud rate",
                    Scope = SettingScope.Global,
                    Value = "9600"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Handshake",
                    Scope = SettingScope.Global,
                    Value = "None"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Data bits",
                    Scope = SettingScope.Global,
                    Value = "8"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Stop bits",
                    Scope = SettingScope.Global,
                    Value = "1"
                });
            defaultSettings.Parameters.Add(
                new CustomWeightScaleSetting()
                {
                    Name = "Regular Expression",
                    Scope = SettingScope.Global,
                    Value = mainPattern
                });
            defaultSettings.Parameters.Add(
              new CustomWeightScaleSetting()
              {
                  Name = "Serial Number",
                  Scope = SettingScope.Global,
                  Value = ""
              });
            return defaultSettings;
        }

        protected override string InternalGetDeviceId()
        {
            return _deviceID;
        }

        protected override Result InternalInitialize(CustomWeightScaleSettings settings)
        {
            // Detaches both handlers before disposing the old port, so re-initializing never
            // leaves two ports feeding the same buffer.
            if (this.SerialPort != null)
            {
                try
                {
                    this.SerialPort.ErrorReceived -= onErrorReceived;
                    this.SerialPort.DataReceived -= SerialPortDataReaded;
                    this.SerialPort.Dispose();
                    this.SerialPort = null;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // Stores the settings before the port is checked, so ParseCustomPattern reads the
            // serial number from them through Settings.
            base.ChangeSettings(settings);
            internalCulture = new System.Globalization.NumberFormatInfo();
            internalCulture.CurrencyDecimalSeparator = DecimalIndicatior;
            internalCulture.CurrencyGroupSeparator = ThousendIndicator;

            // Check if the port exists

            var ports = SerialPort.GetPortNames();
            // getPort either returns the value or throws, so the null branch is reached only when
            // the setting exists with a null Value.
            var settingsPort = getPort(settings);
            if (settingsPort != null)
            {
                // The name must appear in SerialPort.GetPortNames exactly, so "com7" does not
                // match a port listed as "COM7".
                if (ports.Contains(settingsPort))
                {
                    var tmpPort = new SerialPort(getPort(settings));
                    if (tmpPort.IsOpen)
                    {
                        throw new Exception("Selected port is already used");
                    }
                    SerialPort = new SerialPort(getPort(settings));
                    SerialPort.Parity = getparity(settings);
                    SerialPort.BaudRate = getBaudRate(settings);
                    SerialPort.Handshake = getHandshake(settings);
                    SerialPort.DataBits = getDataBits(settings);
                    SerialPort.StopBits = getStopBits(settings);
                    // Removing before adding keeps one subscription per handler, so each received
                    // chunk is processed once.
                    this.SerialPort.ErrorReceived -= onErrorReceived;
                    this.SerialPort.ErrorReceived += onErrorReceived;

                    this.SerialPort.DataReceived -= SerialPortDataReaded;
                    this.SerialPort.DataReceived += SerialPortDataReaded;
                    settingsPattern = GetRegex(settings);
                    // An empty pattern setting falls back to mainPattern, because new Regex("")
                    // would match every buffer and report a reading of all zeros.
                    this.RegexEngine = string.IsNullOrEmpty(settingsPattern) ? new System.Text.RegularExpressions.Regex(mainPattern) : new System.Text.RegularExpressions.Regex(settingsPattern);
                    this.RegexWeightEngine = new System.Text.RegularExpressions.Regex(weightPattern);
                    return new Result();

                }
                throw new Exception("Selected port is not found");
            }
            return new Result();
           

        }

        /// <summary>
        /// Serial line errors are only written to debug output; they neither raise DataReaded nor
        /// change the buffer.
        /// </summary>
        private void onErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"Error received for event type {e.EventType}");
        }

        protected override Result InternalIsConnected()
        {
            // Gives three outcomes: an error when the port was never created or was disposed,
            // success when it is open, and a different error when it exists but is closed.
            if(SerialPort == null)
            {
                return new Result()
                {
                    Errors = new System.Collections.Generic.List<Error>()
                    {
                        new Error("Serial port is not initialized" )
                    }
                };
            }
            else if (SerialPort.IsOpen)
            {
                return new Result();

            }
            return new Result()
            {
                Errors = new System.Collections.Generic.List<Error>()
                    {
                        new Error("Serial port is not open" )
                    }
            };
        }

        protected override Result InternalIsContiniousReadEnabled()
        {
            if (Mode == ReadModeEnum.Continous)
            {
                return new Result();
            }
            return new Result()
            {
                Errors = new System.Collections.Generic.List<Error>()
                                {
                                    new Error("Continous mode is disabled" )
                                }
            };
        }

        protected override Result InternalIsInitialized()
        {
            if (SerialPort != null)
            {
                return new Result();
            }
            return new Result()
            {
                Errors = new System.Collections.Generic.List<Error>()
                {
                    new Error("SerialPort is not initialized" )
                }
            };
        }

        protected override Result InternalStartContiniousRead()
        {
            // Sets the mode before writing "P", so a reading that comes back at once already meets
            // the continuous-mode check in SendMessage.
            Mode = ReadModeEnum.Continous;
            // Sending start request
            SerialPort.Write("P" + "\r\n");
            return new Result();
        }

        protected override Result InternalStopContiniousRead()
        {
            // Only the mode changes and nothing is sent to the scale; ParseCustomPattern raises
            // DataReaded without checking Mode, so readings that still arrive reach listeners.
            Mode = ReadModeEnum.None;

            return new Result();
        }

        protected override Result InternalTare()
        {
            SerialPort.Write("T" + "\r\n");
            return new Result();
        }

        protected override Result InternalZero()
        {
            SerialPort.Write("Z" + "\r\n");
            return new Result();
        }

        private void SerialPortDataReaded(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads from the field, not from sender, so on Mono it reads from whichever port the
            // field holds when the loop calls it.
            string data = SerialPort.ReadExisting();
            data = TrimNonAscii(data);
            // After this step a printout such as "3 12.5 !kg" becomes "312.5!kg", which is why the
            // patterns contain no whitespace.
            data = data.Replace("\t", "").Replace(" ", "").Replace("\n", "").Replace("\r", "");
            if (!IsDiagnosticMode)
            {
                buffor += data;
                // The check runs after appending, so with 190 characters stored and a 15-character
                // chunk arriving the buffer reaches 205 and is discarded together with that chunk,
                // without being parsed.
                if (buffor.Length > 200)
                    buffor = "";
                else
                ParseCustomPattern(buffor);
            }
            else
            {
                diagnosticBuffor += data;
                // Diagnostic text is never cleared on a match, so each new chunk reports again
                // until the buffer passes 200 characters.
                if (diagnosticBuffor.Length > 200)
                    diagnosticBuffor = "";
                if (RegexEngine.Match(diagnosticBuffor).Success)
                {
                    // In diagnostic mode the SerialNo field carries a status text instead of a
                    // serial number, naming which pattern matched or, if neither did, the raw
                    // buffer.
                    SendMessage(new WeightEvArgs() { SerialNo = "Standard regex recognition" });
                }
                else if (RegexWeightEngine.Match(diagnosticBuffor).Success)
                {
                    SendMessage(new WeightEvArgs() { SerialNo = "Only weight regex recognition" });
                }
                else
                {
                    SendMessage(new WeightEvArgs() { SerialNo = diagnosticBuffor });
                }
            }
        }
        #endregion

        private void ParseCustomPattern(string data)
        {
            try
            {
                // Match scans the whole buffer, so text left over before a printout does not stop
                // recognition; the buffer is cleared after the match together with anything that
                // came after it.
                System.Text.RegularExpressions.Match regMatch = RegexEngine.Match(data);
                if (regMatch.Success)
                {
                    // The serial number comes from the "Serial Number" setting, not from the
                    // printout.
                    var serialNo = GetSerialNumber(this.Settings);

                    var netWeight = regMatch.Groups["NetWeight"].Value;
                    var UOM = regMatch.Groups["Uom"].Value;

                    var grossWeight = regMatch.Groups["GrossWeight"].Value;
                    var tare = regMatch.Groups["Tare"].Value;
                    var d = regMatch.Groups["DATE"].Value;
                    var t = regMatch.Groups["TIME"].Value;
                    var time = DateTime.Now;
                    DateTime parsedTime;
                    // The date must use dashes, as in dd-MM-yy; a date written with dots, which
                    // the DATE group's wildcard also accepts, fails this exact parse and the
                    // reading keeps DateTime.Now.
                    if (DateTime.TryParseExact(d + " " + t, "dd-MM-yy HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out parsedTime))
                        time = parsedTime;
                    var args = new WeightEvArgs()
                    {
                        NetWeight = ParseString(netWeight),
                        TarWeight = ParseString(tare),
                        GrossWeight = ParseString(grossWeight),
                        SerialNo = serialNo,
                        UoM = UOM,
                        TimeSignature = time
                    };

                    // DeviceID and Uom therefore show the values of the last full-pattern match;
                    // weight-only matches leave them unchanged.
                    if (!serialNo.Equals(_deviceID, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _deviceID = serialNo;
                    }

                    if (!UOM.Equals(_Uom, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _Uom = UOM;
                    }
                    lastEvargs = args;
                    // Listeners run on the thread that delivered the data, a serial-port thread or
                    // the Mono polling task, and a listener that throws lands in the catch below.
                    DataReaded?.Invoke(this, args);
                    buffor = "";
                }
                else
                {
                    // Tried only after the full pattern fails on the same buffer, so a complete
                    // printout always takes the full path.
                    regMatch = RegexWeightEngine.Match(data);
                    if (regMatch.Success)
                    {
                        // data recognized
                        var netWeight = regMatch.Groups["NetWeight"].Value;
                        var grossWeight = regMatch.Groups["GrossWeight"].Value;
                        var tare = regMatch.Groups["Tare"].Value;
                        var args = new WeightEvArgs()
                        {
                            GrossWeight = ParseString(grossWeight),
                            NetWeight = ParseString(netWeight),
                            TarWeight = ParseString(tare)
                        };
                        // Overwrites lastEvargs, so InternalChangeToGetStabileWeigth may replay a
                        // reading that has no unit or time stamp.
                        lastEvargs = args;
                        DataReaded?.Invoke(this, args);
                        buffor = "";
                    }
                }
            }
            catch (Exception ex)
            {

                // Any parse failure, such as a number Double.Parse rejects, is reported as a
                // reading with net weight 543210 and the exception text in SerialNo. Listeners
                // have to recognise that pair as an error. The printout is dropped from the
                // buffer, so it is reported once.
                var args = new WeightEvArgs()
                {
                    NetWeight = 543210,
                    SerialNo = ex.Message
                };
                // The buffer is cleared before listeners are told, so a listener that triggers
                // more reading starts from an empty buffer.
                buffor = "";
                DataReaded?.Invoke(this, args);
            }
        }
        protected override Result InternalSetDiagnosticMode(bool IsEnabled)
        {
            // Takes effect on the next received chunk; the two modes fill separate buffers, so
            // switching leaves the other buffer's text in place.
            IsDiagnosticMode = IsEnabled;
            return new Result();
        }
    }
}

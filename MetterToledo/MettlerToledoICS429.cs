using CylaLia.ProcessForce.WeightScaleBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MetterToledo
{
    [WeightScaleInfo("Mettler Toledo ICS429", WeightScaleComponentFullName = "Mettler Toledo ICS429", WeightScaleManufacturer = "Example Scales Ltd.")]
    public class MettlerToledoICS429 : WeightScale
    {
        private TcpClient tcpClient;
        private NetworkStream networkStream;
        private System.IO.StreamReader reader;
        private System.IO.StreamWriter writer;
        private bool ContiniousReadEnabled = false;
        public enum ReadModeEnum
        {
            Continous,
            SingleRead,
            None
        }
        public ReadModeEnum Mode { get; private set; } = ReadModeEnum.None;
        private byte[] buffer = new byte[1024];

        private string DecimalIndicatior = ".";
        private string ThousendIndicator = "";
        public override event WeightReaded DataReaded;
        private string _deviceID = "";
        private NumberFormatInfo internalCulture;
        public string DeviceID
        {
            get
            {
                return _deviceID;
            }
        }
        private object _lock = new object();
        private bool IsDiagnosticMode = false;

        private Regex RegexEngine;
        private Match regexMatch;

        /// <summary>
        /// Each weight allows up to six digits before and one to six after an optional point. The
        /// unit is one or two letters, and the serial runs on to the first character that is not
        /// alphanumeric, which must have arrived, so a report cut in its serial waits for the rest.
        /// </summary>
        private string mainPattern = @"Date\s*(?<DATE>[0-9]{1,2}/[0-9]{1,2}/[0-9]{4})\s*Time\s*(?<TIME>[0-9]{1,2}:[0-9]{1,2}:[0-9]{1,2})\s*Gross\s*(?<GROSS>[0-9]{0,6}\.*[0-9]{1,6})\s*(?<Uom>[a-zA-Z]{1,2})\s*Net\s*(?<NET>[0-9]{0,6}\.*[0-9]{1,6})\s*[a-zA-Z]{1,2}\s*Tare\s*(?<TARE>[0-9]{0,6}\.*[0-9]{1,6})\s*[a-zA-Z]{1,2}\s*SNo. Terminal\s*(?<SERIAL>[a-zA-Z0-9]+)(?=[^a-zA-Z0-9])";
        private string settingsPattern = "";
        public byte[] TareCommand
        {
            get
            {
                return new byte[] { 0x54, 0x0d, 0x0a };
            }
        }
        public byte[] ZeroCommand
        {
            get
            {
                return new byte[] { 0x5a, 0x0d, 0x0a };
            }
        }
        /// <summary>
        /// Returns false only on a socket error. Other exceptions, such as an invalid host string,
        /// propagate to the caller.
        /// </summary>
        private static bool PingHost(string hostUri, int portNumber)
        {
            try
            {
                using (TcpClient client = new TcpClient(hostUri, portNumber))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
        protected override Result InternalInitialize(CustomWeightScaleSettings settings)
        {
            ChangeSettings(settings);
            internalCulture = new NumberFormatInfo();
            internalCulture.CurrencyDecimalSeparator = DecimalIndicatior;
            internalCulture.CurrencyGroupSeparator = ThousendIndicator;

            string ipAddress = GetIpAddress(settings);
            string TCPPort = GetTCPPort(settings);
            // The probe opens and closes a throwaway connection first, so an unreachable host
            // fails here with one clear message before the client that is kept gets created.
            if (PingHost(ipAddress, int.Parse(TCPPort)))
            {
                tcpClient = new TcpClient(ipAddress, int.Parse(TCPPort));
                settingsPattern = GetRegex(settings);
                // An empty configured pattern falls back to the built-in one. A custom pattern
                // must define the named groups DATE, TIME, GROSS, NET, TARE, Uom and SERIAL,
                // because parsing reads all of them.
                RegexEngine = string.IsNullOrEmpty(settingsPattern) ? new Regex(mainPattern) : new Regex(settingsPattern);

                return new Result();
            }
            else
            {
                throw new Exception("Invalid Ip Address or TCP Port");
            }

        }
        int SingleResultMax = 3;
        StringBuilder sb = new StringBuilder();


        private List<WeightEvArgs> SingleResults = new List<WeightEvArgs>();
        private string _Uom = "";
        public string Uom { get { return _Uom; } }
        private string weightOutput = "";
        private object lck = new object();
        private void SendMessage(WeightEvArgs args)
        {
            // Readings are raised only in continuous mode. Matches parsed in any other mode update
            // the device ID and unit but are not delivered.
            if (Mode == ReadModeEnum.Continous)
            {
                DataReaded?.Invoke(this, args);
            }
        }
        private void ParseReceivedData(string data)
        {
            Match match = RegexEngine.Match(data);
            if (match.Success)
            {
                // The matched report is taken off the accumulated text, so the next read does not
                // match it again, and what follows it is kept as the start of the next report.
                weightOutput = data.Substring(match.Index + match.Length);
                string SerialNo = match.Groups["SERIAL"].Value;
                string strNet = match.Groups["NET"].Value;
                string strUom = match.Groups["Uom"].Value;
                string strGros = match.Groups["GROSS"].Value;

                string strTare = match.Groups["TARE"].Value;
                string strDate = match.Groups["DATE"].Value;
                string strTime = match.Groups["TIME"].Value;

                // The date and time groups are joined with one space so that a single exact
                // pattern covers both, parsed with the invariant culture so the host machine's
                // regional settings do not change the result. Like the regular expression, the
                // pattern takes one or two digits for the day, month, hour, minute and second.
                DateTime d = DateTime.ParseExact(strDate + " " + strTime, "d/M/yyyy H:m:s", CultureInfo.InvariantCulture);



                WeightEvArgs args = new WeightEvArgs();
                args.GrossWeight = ParseString(strGros);
                args.NetWeight = ParseString(strNet);
                args.TarWeight = ParseString(strTare);
                args.SerialNo = SerialNo;
                args.UoM = strUom;
                args.TimeSignature = d;

                // The last serial seen becomes the device ID returned by InternalGetDeviceId.
                if (!SerialNo.Equals(_deviceID, StringComparison.CurrentCultureIgnoreCase))
                {
                    _deviceID = SerialNo;
                }
                // The unit taken from the gross weight becomes the public Uom. The units printed
                // after net and tare are matched but not kept.
                if (!strUom.Equals(_Uom, StringComparison.CurrentCultureIgnoreCase))
                {
                    _Uom = strUom;
                }
                SendMessage(args);

            }
            // This caps the accumulated text when no report has matched. For example, after 1001
            // characters of unmatched input everything gathered so far is dropped and matching
            // starts over from the next read.
            if (weightOutput.Count() > 1000) weightOutput = "";

        }
        private double ParseString(string data)
        {
            // An empty group, such as one an optional part of a custom pattern leaves unfilled,
            // counts as zero weight rather than throwing.
            if (string.IsNullOrEmpty(data)) return 0;
            else return double.Parse(data, internalCulture);
        }
        private string GetIpAddress(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault(p => p.Name.Equals("IPAddress", StringComparison.CurrentCultureIgnoreCase));
            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return setting.Value;
        }

        private string GetTCPPort(CustomWeightScaleSettings settings)
        {
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault(p => p.Name.Equals("TCPPort", StringComparison.CurrentCultureIgnoreCase));
            if (setting == null)
            {
                throw new KeyNotFoundException();
            }
            return setting.Value;
        }
        private string GetRegex(CustomWeightScaleSettings settings)
        {
            // This match is exact and case-sensitive, unlike the IP address and port lookups.
            CustomWeightScaleSetting setting = settings.Parameters.FirstOrDefault(p => p.Name == "Regular Expression");
            if (setting == null)
            {
                // A missing setting means the built-in pattern is used. An empty one is handled by
                // the caller.
                return mainPattern;
            }
            return setting.Value;
        }



        protected override Result InternalChangeToGetStabileWeigth()
        {
            // This follows the same rule as starting a continuous read: only a move from None
            // starts the reader task.
            if (Mode == ReadModeEnum.None)
            {
                Mode = ReadModeEnum.Continous;
                Task readingTask = new Task(AsynchronousReading);
                readingTask.Start();
            }
            Mode = ReadModeEnum.Continous;
            return new Result();
        }

        protected override Result InternalConnect()
        {
            // The stream comes from the client created during initialization, so Initialize must
            // run before Connect. Disconnect closes the client with its stream, so a closed client
            // is opened again on the current settings.
            if (!tcpClient.Connected)
            {
                tcpClient = new TcpClient(GetIpAddress(Settings), int.Parse(GetTCPPort(Settings)));
            }
            networkStream = tcpClient.GetStream();

            return new Result();
        }

        protected override Result InternalDisconnect()
        {
            // The flag is set first so the reader stops taking the lock after its current read, and
            // the stream is closed before the lock is taken, so a read waiting on a silent terminal
            // returns at once. Taking the same lock as the reader means the stream is never
            // dropped in the middle of a parse.
            Mode = ReadModeEnum.None;
            networkStream?.Close();
            lock (_lock)
            {
                networkStream?.Dispose();
                networkStream = null;
            }
            return new Result();
        }

        protected override Result InternalDispose()
        {
            networkStream?.Dispose();
            // The client opened by Initialize is closed too, also when it never got connected.
            tcpClient?.Close();
            tcpClient = null;
            return new Result();
        }

        protected override CustomWeightScaleSettings InternalGetDefaultSettings()
        {

            CustomWeightScaleSettings settings = new CustomWeightScaleSettings();
            // These are defaults. The regular expression default repeats the built-in pattern so
            // it can be seen and edited.
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "IPAddress", Scope = SettingScope.System, Value = "192.168.0.110" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "TCPPort", Scope = SettingScope.System, Value = "4305" });
            settings.Parameters.Add(new CustomWeightScaleSetting() { Name = "Regular Expression", Scope = SettingScope.System, Value = mainPattern });
            return settings;
        }

        protected override string InternalGetDeviceId()
        {
            return _deviceID;
        }

        protected override Result InternalIsConnected()
        {
            if (tcpClient == null)
            {
                return new Result() { Errors = new List<Error>() { new Error("TCP Client is not initialized") } };
            }
            if (networkStream == null)
            {
                return new Result() { Errors = new List<Error>() { new Error("Network stream is not initialized") } };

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
                return new Result() { Errors = new List<Error>() { new Error("Continous mode is disabled") } };
            }
        }

        protected override Result InternalIsInitialized()
        {
            if (tcpClient == null)
            {
                return new Result() { Errors = new List<Error>() { new Error("TCP Client is not initialized") } };
            }

            return new Result();
        }

        protected override Result InternalStartContiniousRead()
        {
            // A reader task is started only on the move from None, so repeated calls while already
            // reading do not start a second loop on the same stream.
            if (Mode == ReadModeEnum.None)
            {
                Mode = ReadModeEnum.Continous;
                Task readingTask = new Task(AsynchronousReading);
                readingTask.Start();
            }
            Mode = ReadModeEnum.Continous;
            return new Result();
        }
        private void AsynchronousReading()
        {
            try
            {
                // The loop runs until Mode becomes None. Stop only sets the flag, so the loop ends
                // after the current blocking read returns.
                while (Mode != ReadModeEnum.None)
                {
                    lock (_lock)
                    {
                        if (networkStream != null)
                        {
                            // Read blocks until the terminal sends data. The lock is held during
                            // the wait; disconnect closes the stream first, which ends the read.
                            int n = networkStream.Read(buffer, 0, buffer.Length);
                            // Nothing read means the terminal closed the connection: the scale is
                            // disconnected, so the checker connects it again.
                            if (n == 0)
                            {
                                InternalDisconnect();
                                break;
                            }
                            networkStream.Flush();
                            string ret = Encoding.UTF8.GetString(buffer, 0, n);
                            if (!IsDiagnosticMode)
                            {
                                // Reads can split one printed report across several chunks, so the
                                // chunks are appended and the whole text is matched each time.
                                weightOutput += ret;

                                ParseReceivedData(weightOutput);
                            }
                            else
                            {
                                // In diagnostic mode nothing is parsed. The raw received text is
                                // carried in SerialNo so it reaches listeners unchanged.
                                WeightEvArgs args = new WeightEvArgs();
                                args.SerialNo = ret;
                                SendMessage(args);
                                
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // A failure other than the disconnect that ended the read stops the reader, so
                // reading counts as stopped and can be started again.
                if (Mode != ReadModeEnum.None)
                {
                    logger.Error(ex, ex.Message);
                    Mode = ReadModeEnum.None;
                }
                throw;
            }
        }
        protected override Result InternalStopContiniousRead()
        {
            Mode = ReadModeEnum.None;
            return new Result();
        }

        protected override Result InternalTare()
        {

            // The command is written directly with no lock, so it may interleave with a read in
            // progress. The stream must be connected or this throws.
            networkStream.Write(TareCommand, 0, TareCommand.Length);

            return new Result();
        }

        protected override Result InternalZero()
        {
            networkStream.Write(ZeroCommand, 0, ZeroCommand.Length);
            return new Result();
        }

        protected override Result InternalSetDiagnosticMode(bool IsEnabled)
        {
            this.IsDiagnosticMode = IsEnabled;
            return new Result();
        }
    }
}

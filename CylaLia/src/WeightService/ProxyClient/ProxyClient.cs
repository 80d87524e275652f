/*
 * Runs a client that links local weight scales and label printers to a remote server over SignalR.
 * Start loads Configuration.json from the common application data folder and watches it for
 * changes. It then loads printer and scale drivers, asks the server's version endpoint which
 * SignalR implementation to use, and connects to a WeightHub and a LabelHub. Hub callbacks call
 * handlers that read scales through the weight manager, write print requests as files, or download
 * templates and PDFs. Configuration reloads and scale reconnect passes share one lock, so the two
 * never run at the same time.
 */
using Cylalia.WeightScale;
using CylaLia.LabelPrinting.API;
using CylaLia.LabelPrinting.Core;
using CylaLia.LabelPrintingProxy.Core.tools;
using CylaLia.LabelPrinting.Drivers;
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.ProcessForce.WeightScaleBase;
using CylaLia.WeightService.ProxyClient.Extensions;
using CylaLia.WeightService.ProxyClient.Models;
using CylaLia.WeightService.ProxyClient.SignalrImplementation;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WeightScaleConfigurationManager.Models;
using HubConnection = Microsoft.AspNetCore.SignalR.Client.HubConnection;

namespace CylaLia.WeightService.ProxyClient
{
    public class ProxyClient
    {
        /// <summary>
        /// The path ends with a backslash, so callers append file names directly, as in
        /// ConfDirectoryPath + "Configuration.json". The separators are written as backslashes
        /// rather than built with Path.
        /// </summary>
        public string ConfDirectoryPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CylaLia\\WeightScaleConfig\\";
            }
        }

        /// <summary>
        /// Sets the fallback that GetSignalRImplementationType returns when every version call
        /// fails. Start reads it only once, so it has to be set before Start runs.
        /// </summary>
        public void SetDefaultSignalrImplementationType(SignalrImplementationType type)
        {
            defaultSignalrImplementationType = type;
        }

        /// <summary>
        /// Lock shared by ConfigurationChanged and ConnectWeightScales, so a reload that closes and
        /// replaces the scales never overlaps a reconnect pass.
        /// </summary>
        private readonly object SyncObject = new object();
        /// <summary>
        /// Scale drivers from WeightScaleHelper. LoadDriver replaces the list on every call, and it
        /// is passed to weightManager.Initialize.
        /// </summary>
        private List<CylaLia.ProcessForce.WeightScaleBase.WeightScale> driverList;
        /// <summary>
        /// Printer drivers built by LoadLabelDriver, with duplicate driver names removed. It feeds
        /// labelManager.Initialize, and Start uses it to decide whether the print hub is wanted.
        /// </summary>
        private List<IDriver> printerDriverList;

        /// <summary>
        /// LoadConfiguration replaces the whole object. It is null only when the first load failed
        /// or deserialised to null, and Start turns that case into an exception.
        /// </summary>
        public Configuration configuration { get; set; }

        /// <summary>
        /// Static because the static helpers DownloadFiles and DeleteFileIfExists also log through
        /// it.
        /// </summary>
        public static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private WeightManager weightManager;
        private LabelManager labelManager;

        /// <summary>
        /// ConnectToWeightHub creates a new one on every call. ConfigurationChanged connects only
        /// while this is still null. SendMessageToHub and OnGetStabileWeight send through it.
        /// </summary>
        private ISignalrConnectionManager weightConnection;

        /// <summary>
        /// ConnectToSignalRServerLabel creates a new one on every call. ConfigurationChanged
        /// re-registers printers on it when it exists, but never creates one.
        /// </summary>
        private ISignalrConnectionManager printingSignalrConnection;

        /// <summary>
        /// Kept in a field so the watcher stays referenced for as long as the client lives and
        /// keeps raising Changed.
        /// </summary>
        private FileSystemWatcher _watcher;

        private SignalrImplementationType defaultSignalrImplementationType;
        /// <summary>
        /// Set once in Start from the version check. Every later hub connection reuses it,
        /// including reconnect attempts.
        /// </summary>
        public SignalrImplementationType CurrentSignalrImplementationType
        {
            get;
            private set;
        }

        /// <summary>
        /// True only when a web address is set and at least one printer driver loaded.
        /// </summary>
        public bool ShouldPrintingHubConnect { get; private set; } = false;
        /// <summary>
        /// True only when scale drivers loaded, a weight manager exists and WebAddress is not null.
        /// </summary>
        public bool ShouldWeightHubConnect { get; private set; } = false;

        /// <summary>
        /// Makes up to three attempts. A failed HTTP status gives null and a one-second pause
        /// before the next try. An exception is logged and the next attempt starts at once, with no
        /// pause. After three misses the value set through SetDefaultSignalrImplementationType is
        /// returned. Thread.Sleep blocks the calling thread for the pause.
        /// </summary>
        private async Task<SignalrImplementationType> GetSignalRImplementationType()
        {
            logger.Log(LogLevel.Trace, "Start GetSignalRImplementationType " + configuration.WebAddress + "/Version");

            for (var i = 0; i < 3; i++)
            {
                try
                {
                    logger.Log(LogLevel.Trace, $"Try GetSignalRImplementationType {i}");
                    var versionResult = await CallForVersion();
                    if (versionResult.HasValue)
                    {
                        return versionResult.Value;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, ex.Message);
                }
            }
            logger.Log(LogLevel.Trace, $"Calling for version failed Returning  default value {defaultSignalrImplementationType}");
            return defaultSignalrImplementationType;
        }

        /// <summary>
        /// Returns null only for a non-success HTTP status, which tells the caller to retry; every
        /// other path yields a type. With no web address there is nothing to ask, so AspCore comes
        /// back at once.
        /// </summary>
        private async Task<SignalrImplementationType?> CallForVersion()
        {
            if (string.IsNullOrEmpty(configuration.WebAddress))
            {
                return SignalrImplementationType.AspCore;
            }
            logger.Log(LogLevel.Trace, "Start GetSignalRImplementationType " + configuration.WebAddress + "/api/About/Version");

            // HttpClient disposes the handler it was given when the client itself is disposed.
            var httpClientHandler = new HttpClientHandler();
            using var httpClient = new HttpClient(httpClientHandler);
            var request = new HttpRequestMessage(HttpMethod.Get, configuration.WebAddress + "/api/About/Version");
            request.Headers.Add("Accept", "application/json");
            using HttpResponseMessage response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                logger.Log(LogLevel.Trace, $" response: {response.StatusCode}");
                return null;
            }
            var responseJson = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrEmpty(responseJson))
            {
                // Removing the quotes lets a JSON string body such as "3.1.0" parse as a plain
                // version. Major 3 maps to AspNetCore, while 2.5.0 maps to AspCore.
                responseJson = responseJson.Replace("\"", "");
            }
            // A body with quotes stripped that still fails as a version is read as the older JSON
            // shape; major 2 there maps to AspCore. Any other value falls through with no
            // version, so it also ends as AspCore.
            if (!NuGet.Versioning.NuGetVersion.TryParse(responseJson, out var version))
            {
                if (JsonConvert.DeserializeObject<oldAEVersion>(responseJson)._Major == 2)
                {
                    return SignalrImplementationType.AspCore;
                }
                else
                {
                    logger.Log(LogLevel.Error, " is not a product version response: " + responseJson);
                }
            }
            // Any version with major 3 or above, such as 3.0.0 or 4.2.1, selects AspNetCore. Lower
            // majors, or a version left null by a failed parse, fall to AspCore.
            if (version?.Major >= 3)
            {
                logger.Log(LogLevel.Trace, $"End GetSignalRImplementationType {SignalrImplementationType.AspNetCore}");
                return SignalrImplementationType.AspNetCore;
            }
            logger.Log(LogLevel.Trace, $"End GetSignalRImplementationType {SignalrImplementationType.AspCore}");
            return SignalrImplementationType.AspCore;
        }

        /// <summary>
        /// The steps run in a fixed order. Configuration is loaded before the watcher starts. Label
        /// drivers and the SignalR type are resolved before any connection is made. A failure while
        /// loading scale drivers is logged and leaves weightManager null, so printing can still
        /// start. Any exception escaping the outer try is logged and rethrown to the caller.
        /// </summary>
        public async Task Start()
        {
            try
            {
                // Static back-reference on WeightManager, assigned before any WeightManager is
                // constructed.
                WeightManager.proxyClient = this;
                logger.Log(LogLevel.Trace, "Start Proxy");
                
                LoadConfiguration();
                // Creates the folder first, because the FileSystemWatcher constructor throws for a
                // directory that does not exist.
                Directory.CreateDirectory(ConfDirectoryPath);
                // Only Configuration.json is watched, and only its Changed event is handled, so
                // creating, deleting or renaming the file does not start a reload.
                _watcher = new FileSystemWatcher(Path.GetFullPath(ConfDirectoryPath), "Configuration.json");
                _watcher.Changed += ConfigurationChanged;
                _watcher.EnableRaisingEvents = true;

                LoadLabelDriver();
                // Needs configuration.WebAddress, so it runs after LoadConfiguration. It must come
                // before both hub connections, because they read CurrentSignalrImplementationType.
                CurrentSignalrImplementationType = await GetSignalRImplementationType();

                try
                {
                    LoadDriver();
                    weightManager = new WeightManager();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Loading Drovers", ex.Message);
                    // A null manager makes InitializeWeightConnection skip the scales and the
                    // weight hub entirely.
                    weightManager = null;
                }

                labelManager = new LabelManager();

                // A missing file gives an empty Configuration rather than null, so this check
                // catches only a failed first load or a file that deserialised to null.
                if (configuration == null)
                {
                    throw new Exception("Configuration file not found Serive will not start");
                }
                await InitializeWeightConnection();
                // Must come before InitFirstConnection, because device registration reads
                // labelManager.printers.
                labelManager.Initialize(configuration.Printers, printerDriverList);
                // printerDriverList cannot be null here, because LoadLabelDriver rethrows when it
                // fails and Start stops.
                ShouldPrintingHubConnect = !string.IsNullOrEmpty(configuration.WebAddress) && printerDriverList.Any();
                if (ShouldPrintingHubConnect)
                {
                    // InitFirstConnection tries at most five times with five-second pauses, so
                    // Start can wait about 25 seconds plus connection time before it returns.
                    await InitFirstConnection();
                }
                else
                {
                    logger.Log(LogLevel.Warn, "WebAddress is not set or no drivers present Not COnnecting To Printers Hub");
                }
                logger.Log(LogLevel.Trace, "End Start Proxy");
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Does nothing when scale drivers failed to load or none were found, and
        /// ShouldWeightHubConnect then stays false. The address test is only != null, so an empty
        /// string still sets the flag and calls ConnectToWeightHub, which returns false at once.
        /// </summary>
        private async Task InitializeWeightConnection()
        {
            //Connect to Signal R Hub
            if (weightManager != null && driverList.Any())
            {
                // Scales are initialised before connecting, because RegisterDevices sends
                // OnGetDevices, which reads weightManager.weightScales.
                weightManager.Initialize(configuration.weightScales, driverList);
                if (configuration.WebAddress != null)
                {
                    ShouldWeightHubConnect = true;
                    logger.Log(LogLevel.Info, "ConnectingToHub");
                    // A single attempt whose result is not checked, so a failed first connection
                    // is not retried from here. Retrying starts only from the Closed handler of a
                    // connection that was made.
                    await ConnectToWeightHub();
                }
                else
                {
                    ShouldWeightHubConnect = false;
                    logger.Log(LogLevel.Warn, "WebAddress is not set or no drivers present Not COnnecting To Weight Hub");
                }
            }
        }

        /// <summary>
        /// Loops with a blocking five-second pause until ConnectToWeightHub reports connected.
        /// There is no attempt limit, so while the server stays unreachable the loop keeps running.
        /// </summary>
        public async Task EstablishWeightSignalrConnection()
        {
            bool connected = false;
            while (!connected)
            {
                logger.Log(LogLevel.Trace, "TryConnect TO  WeightHub");
                connected = await ConnectToWeightHub();

                if (!connected)
                {
                    System.Threading.Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Each call builds a new connection, replacing weightConnection, and attaches fresh
        /// handlers to it. Devices are registered once after Start and again on every Reconnected
        /// event. Closed hands over to the unbounded retry in EstablishWeightSignalrConnection.
        /// Returns false for an empty address or any exception, and otherwise returns the
        /// connection's real state.
        /// </summary>
        private async Task<bool> ConnectToWeightHub()
        {
            try
            {
                if (string.IsNullOrEmpty(configuration.WebAddress))
                {
                    return false;
                }

                logger.Log(LogLevel.Info, "Start ConnectToHub :" + configuration.WebAddress);
                configuration.WebAddress = configuration.WebAddress.StartsWith("http", StringComparison.CurrentCultureIgnoreCase) ? configuration.WebAddress : "http://" + configuration.WebAddress;
                weightConnection = SignalrConnectionFactory.Create(configuration.WebAddress,"WeightHub", CurrentSignalrImplementationType);

                // The handler blocks until the scale answers, as shown in OnGetStabileWeight.
                weightConnection.On<string>("GetWeight", scaleID =>
                {
                    OnGetStabileWeight(scaleID);
                });
                weightConnection.On("GetDevices", () =>
                {
                    weightConnection.Invoke("RegisterDevices", OnGetDevices());
                });
                weightConnection.On<string, Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions>("SendControlInstruction", (scaleID, instruction) =>
                {
                    OnReceiveControlInstruction(scaleID, instruction);
                });
                weightConnection.Reconnected += async arg =>
                {
                    logger.Log(LogLevel.Info, "Reconnected Connection To WeightHub :" + configuration.WebAddress);
                    await weightConnection.Invoke("RegisterDevices", OnGetDevices());
                };
                weightConnection.Closed += async ex =>
                {
                    logger.Log(LogLevel.Info, "Closed Connection To WeightHub :" + configuration.WebAddress);
                    // Every connection made by the retry attaches its own Closed handler, so a
                    // later close loops again until connected.
                    await EstablishWeightSignalrConnection();
                };

                await weightConnection.Start();
                await weightConnection.Invoke("RegisterDevices", OnGetDevices());
                logger.Log(LogLevel.Info, "End ConnectToHub :" + configuration.WebAddress);
                return weightConnection.IsConnected();

            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
            return false;

        }

        /// <summary>
        /// Uses the same address rule and factory as the weight hub, on "LabelHub". Each server
        /// method is bound under both a lower-case and a capitalised name, so either spelling
        /// reaches the same handler. Devices are registered on Connected, on Reconnected, and once
        /// more after Start when connected. Closed calls InitFirstConnection, which is limited to
        /// five tries.
        /// </summary>
        private async Task<bool> ConnectToSignalRServerLabel()
        {
            try
            {
                if (string.IsNullOrEmpty(configuration.WebAddress))
                {
                    return false;
                }

                logger.Log(LogLevel.Info, "Start ConnectToHub :" + configuration.WebAddress);
                configuration.WebAddress = configuration.WebAddress.StartsWith("http", StringComparison.CurrentCultureIgnoreCase) ? configuration.WebAddress : "http://" + configuration.WebAddress;

                printingSignalrConnection = SignalrConnectionFactory.Create(configuration.WebAddress, "LabelHub", CurrentSignalrImplementationType);

                printingSignalrConnection.On<string, List<string>, List<string>>("print", (printerId, report, runParameters) =>
                {
                    OnPrint(printerId, report, runParameters);
                });
                printingSignalrConnection.On<string, List<string>, List<string>>("Print", (printerId, report, runParameters) =>
                {
                    OnPrint(printerId, report, runParameters);
                });

                printingSignalrConnection.On<List<string>>("notificatificationOfTemplateChanges", templateIds =>
                {
                    OnNotificatificationOfTemplateChanges(templateIds);
                });
                printingSignalrConnection.On<List<string>>("NotificatificationOfTemplateChanges", templateIds =>
                {
                    OnNotificatificationOfTemplateChanges(templateIds);
                });

                printingSignalrConnection.On<string, List<string>>("notifyOfFilesToPrint", (printerId, files) =>
                {
                    NotifyOfFilesToPrint(printerId, files);
                });
                printingSignalrConnection.On<string, List<string>>("NotifyOfFilesToPrint", (printerId, files) =>
                {
                    NotifyOfFilesToPrint(printerId, files);
                });

                printingSignalrConnection.On<string, string, string>("notifyToPrintPDF", (printerId, host, fileName) =>
                {
                    NotifyToPrintPDF(printerId, host, fileName);
                });
                printingSignalrConnection.On<string, string, string>("NotifyToPrintPDF", (printerId, host, fileName) =>
                {
                    NotifyToPrintPDF(printerId, host, fileName);
                });

                printingSignalrConnection.On("getDevices", () =>
                {
                    printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());
                });
                printingSignalrConnection.On("GetDevices", () =>
                {
                    printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());
                });

                printingSignalrConnection.Reconnected += async arg =>
                {
                    logger.Log(LogLevel.Info, "Reconnected Connection To LabelPlintingHub :" + configuration.WebAddress);
                    await printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());
                };
                printingSignalrConnection.Closed += async ex =>
                {
                    logger.Log(LogLevel.Info, "Closed Connection To LabelPlintingHub :" + configuration.WebAddress);
                    await InitFirstConnection();
                };
                printingSignalrConnection.OnConnected += async connection =>
                {
                    logger.Log(LogLevel.Info, "Connected To LabelPlintingHub :" + configuration.WebAddress);
                    await printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());
                };

                await printingSignalrConnection.Start();
                var res = printingSignalrConnection.IsConnected();
                logger.Log(LogLevel.Info, $"End ConnectTo LabelPlintingHub :{configuration.WebAddress} IsConnected:{res}");
                // When Start ends without a connection, registration is skipped and false makes
                // InitFirstConnection try again.
                if (!res)
                {
                    return false;
                }

                await printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());

                return printingSignalrConnection.IsConnected();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Connecting To Label Hub:" + ex.Message);
                Console.WriteLine("Error ConnectToSignalRServerLabel: " + ex.Message);
            }

            // Exceptions are logged and swallowed, so InitFirstConnection keeps counting attempts
            // instead of stopping.
            return false;
        }

        /// <summary>
        /// Bounded retry for the print hub with a five second pause after each failure, at most
        /// five times.
        /// </summary>
        private async Task InitFirstConnection()
        {
            bool connected = false;
            int i = 0;
            // The loop ends either connected or once i reaches 5. Nothing is returned or thrown,
            // so callers cannot tell which happened.
            while (!connected && i < 5)
            {
                logger.Log(LogLevel.Info, $"Starting connection to Print Hub {i}");
                Console.WriteLine("TryRestart ConnectToSignalRServerLabel");
                connected = await ConnectToSignalRServerLabel();
                if (!connected)
                {
                    System.Threading.Thread.Sleep(5000);
                }
                i++;
            }
        }

        /// <summary>
        /// Builds one tuple per configured printer: its name, the PhysicalName parameter, the
        /// Driver parameter plus ".dll" (Driver "Lbl" gives "Lbl.dll"), and all parameters in a
        /// dictionary. Printers missing a name, physical name or driver are left out. The
        /// dictionary keys keep their original case, so two parameters with exactly the same name
        /// make Add throw.
        /// </summary>
        public List<Tuple<string, string, string, Dictionary<string, object>>> GetPrinterConfiguration()
        {
			var ret = new List<Tuple<string, string, string, Dictionary<string, object>>>();
            foreach (var p in labelManager.printers)
            {
                // Names are matched ignoring case, and FirstOrDefault takes the first of any
                // repeats, such as "Driver" and "driver".
                var printerType = p.parameters.Where(k => k.Name.Equals("Driver", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                var printerName = p.parameters.Where(k => k.Name.Equals("PhysicalName", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                var pars = new Dictionary<string, object>();
                foreach (var prm in p.parameters)
                {
                    pars.Add(prm.Name, prm.Value);
                }
                var printerDriverName = printerType?.Value;
                if (p != null && !string.IsNullOrEmpty(p.Name) && printerName != null && !string.IsNullOrEmpty(printerName.Value) && !string.IsNullOrEmpty(printerDriverName))
                {
                    var tap = new Tuple<string, string, string, Dictionary<string, object>>(p.Name, printerName.Value, printerDriverName + ".dll", pars);
                    ret.Add(tap);
                }
            }
            return ret;
        }

        private void OnNotificatificationOfTemplateChanges(List<string> templateIds)
        {
            if (templateIds.Count < 2)
            {
                logger.Log(LogLevel.Info, $"Notification with {templateIds.Count} templates");
                return;
            }

            logger.Log(LogLevel.Info, $"Notification with {templateIds.Count} templates");

            var reportsDirectory = CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.ConfDirectoryReports;

            string baseApiAddress = templateIds[0];
            string http = "http://";
            string https = "https://";
            if (!baseApiAddress.StartsWith(http) && !baseApiAddress.StartsWith(https))
            {
                baseApiAddress = http + baseApiAddress;
            }

            // Removes the address from the very list the hub handler passed in, so only template
            // identifiers are left for DownloadFiles.
            templateIds.RemoveAt(0);
            DownloadFiles(templateIds, reportsDirectory, baseApiAddress);
        }


        /// <summary>
        /// Downloads each identifier that does not start with "MD5:", one after another on a single
        /// HttpClient, blocking on Result and Wait. The URL is the base address plus
        /// /api/LabelPrint/Download?fileIdentifier= plus the identifier. The file is saved under
        /// the download directory with the identifier as its name. A failure is handled per file,
        /// so one bad file does not stop the others.
        /// </summary>
        private static void DownloadFiles(List<string> templateIds, string downloadDirectory, string baseApiAddress)
        {
            var clientHandler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(clientHandler))
            {
                templateIds.Where(k => !k.StartsWith("MD5:")).ToList().ForEach(filesToDownload =>
                {
                    string uri = baseApiAddress + "/api/LabelPrint/Download?fileIdentifier=" + filesToDownload;
                    // Path.Combine returns the identifier alone when it is rooted, and ".."
                    // segments move upward, which is why the containment check runs before
                    // anything is deleted or written.
                    string localFilePath = Path.Combine(downloadDirectory, filesToDownload);
                    try
                    {
                        if (!IsInsideDirectory(downloadDirectory, localFilePath))
                        {
                            logger.Log(LogLevel.Error, $"DownloadFiles file identifier ({filesToDownload}) resolves outside of download directory ({downloadDirectory})");
                            return;
                        }
                        // The old copy is removed first. If that delete fails, it is only logged,
                        // File.Exists stays true and the download is skipped, leaving the earlier
                        // file in place.
                        DeleteFileIfExists(localFilePath);
                        if (!File.Exists(localFilePath))
                        {
                            var response = client.GetAsync(uri).Result;
                            if (response.IsSuccessStatusCode)
                            {
                                response.Content.ReadAsFileAsync(localFilePath, true).Wait();
                            }
                            else
                            {
                                logger.Log(LogLevel.Error, $"DownloadFiles Unsuccsefull url ({uri})  localFilePath ({localFilePath}) status code ({response.StatusCode})");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Log(LogLevel.Error, $"DownloadFiles Error {ex.Message} \n{ex.StackTrace}\nurl:{uri}\nlocalfile:{localFilePath}");
                        // A partly written file is not left to be printed or used as a template.
                        DeleteFileIfExists(localFilePath);
                    }
                });
            }
        }

        /// <summary>
        /// Resolves both paths with GetFullPath and compares them by prefix, ignoring case. Adding
        /// a trailing separator to the base stops a sibling from matching: C:\Reports2\a.xml does
        /// not start with C:\Reports\. An empty base means the current directory. The base path
        /// itself, written without a trailing separator, fails the test.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string fullPath)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var targetPath = Path.GetFullPath(fullPath);
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false only for an existing file written at or after the given date. A missing
        /// file, an older one, or one whose time cannot be read all give true.
        /// </summary>
        private bool ExistFileOlderThanOrNotEx(string filename, DateTime date)
        {
            try
            {
                if (File.Exists(filename))
                {
                    return (File.GetLastWriteTime(filename) < date);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Turns a print request into files in the ConfDirectoryPathIN folder. File names come from
        /// the first run-parameters line, deserialised from XML: RequestId 42, TemplateCode L1 and
        /// NoOfCopies 3 give 42_L1_3_Run.da1 and 42_L1_3_Rep.dat. printerId is not used. Any
        /// exception is logged and swallowed, so the hub never sees an error.
        /// </summary>
        private void OnPrint(string printerId, List<string> xmlReport, List<string> xmlRunParameters)
        {
            try
            {
                var path = CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.ConfDirectoryPathIN;
                DateTime date = DateTime.Now;
                // Formats hours on a 12-hour clock with no AM/PM marker: 14:05:09.123 becomes
                // "020509123". The value is used only in the name of the .da2 file.
                var filemilis = date.ToString("hhmmssfff");

                var runParameter = CylaLia.LabelPrintingProxy.API.Utilities.Deserializer.XmlDeserializeFromString<CylaLia.LabelPrinting.Drivers.RunParameters>(xmlRunParameters[0]);
                var runParameterFilePath = path + string.Format("\\{0}_{1}_{2}_Run.da1", runParameter.RequestId, runParameter.TemplateCode, runParameter.NoOfCopies);
                var reportFilePath = path + string.Format("\\{0}_{1}_{2}_Rep.dat", runParameter.RequestId, runParameter.TemplateCode, runParameter.NoOfCopies);
                var processedResultPath = CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.ConfDirectoryPathOUT + string.Format("\\{0}_{1}_{2}_Run.da1", runParameter.RequestId, runParameter.TemplateCode, runParameter.NoOfCopies);
                if (!IsInsideDirectory(path, runParameterFilePath) || !IsInsideDirectory(path, reportFilePath))
                {
                    logger.Error($"OnPrint request {runParameter.RequestId} resolves outside of directory {path}");
                    return;
                }
                // Treats the request as a duplicate when its result file in ConfDirectoryPathOUT
                // was written within the last three minutes. In that case nothing is written. A
                // result file that is older, or missing, lets the request through.
                if (!ExistFileOlderThanOrNotEx(processedResultPath, DateTime.Now.AddMinutes(-3)))
                {
                    Console.WriteLine($"File {runParameterFilePath} already processed");
                    logger.Info($"File {runParameterFilePath} already processed");
                    return;
                }
                File.WriteAllLines(runParameterFilePath, xmlRunParameters);
                // Zero or one report line goes into the .dat file as it is. With more lines, the
                // first goes to .dat and the rest to a .da2 file named from RequestId and the time
                // stamp, so 5 lines become 1 in _Rep.dat and 4 in _Run.da2. The caller's list
                // loses its first element.
                if (xmlReport.Count <= 1)
                {
                    File.WriteAllLines(reportFilePath, xmlReport);
                }
                else
                {
                    List<string> reportHeaderLines = new List<string>();
                    reportHeaderLines.Add(xmlReport[0]);
                    xmlReport.RemoveAt(0);

                    string reportDetailsFilePath = path + string.Format("\\{0}_{1}_Run.da2", runParameter.RequestId, filemilis);
                    if (!IsInsideDirectory(path, reportDetailsFilePath))
                    {
                        logger.Error($"OnPrint request {runParameter.RequestId} resolves outside of directory {path}");
                        return;
                    }

                    File.WriteAllLines(reportFilePath, reportHeaderLines);
                    File.WriteAllLines(reportDetailsFilePath, xmlReport);
                    
                }

                
                
                logger.Log(LogLevel.Info, $"OnPrint succesfull, requestId={runParameter.RequestId}");
                Console.WriteLine($"OnPrint succesfull, requestId={runParameter.RequestId}");
                
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private void NotifyOfFilesToPrint(string printerId, List<string> files)
        {
            try
            {
                var path = CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.ConfDirectoryPDF;

                logger.Log(LogLevel.Info, $"NotifyOfFilesToPrint succesfull " + files);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Finds the configured printer by name, ignoring case, and returns its PhysicalName
        /// parameter value, or null when no printer has that name.
        /// </summary>
        private string GetPrinterCodeByDevice(string device)
        {
            var pM = configuration.Printers.Where(k => k.Name.Equals(device, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (pM == null)
            {
                return null;
            }
            var pS = pM.parameters.Where(z => z.Name.Equals("PhysicalName", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            return pS.Value;
        }

        /// <summary>
        /// Returns the first configured printer whose name matches ignoring case, or null when none
        /// does.
        /// </summary>
        private PrinterModel GetDeviceByDeviceCode(string device)
        {
            return configuration.Printers.Where(k => k.Name.Equals(device, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// Runs on a separate task, so the hub callback returns at once and errors are only logged.
        /// Only the file-name part of the path is used: "docs/a/label.pdf" gives "label.pdf", saved
        /// in ConfDirectoryPDF. The existing copy is deleted first, so the later existence check
        /// reflects this download alone. The printer model found for printerId is passed to
        /// PrintPDF even when it is null.
        /// </summary>
        private void NotifyToPrintPDF(string printerId, string baseApiAddress, string file)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    logger.Log(LogLevel.Trace, $"NotifyToPrintPDF deviceID {printerId} Base Address {baseApiAddress} File {file}");

                    var path = CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.ConfDirectoryPDF;

                    var fileName = Path.GetFileName(file);
                    String downloadFilePath = System.IO.Path.Combine(path, fileName);
                    DeleteFileIfExists(downloadFilePath);
                    DownloadFiles(new List<string>() { fileName }, path, baseApiAddress);

                    // Printing happens only when the download succeeded.
                    if (System.IO.File.Exists(downloadFilePath))
                    {
                        PrintPDF print = new PrintPDF();

                        PrinterModel printerModel = GetDeviceByDeviceCode(printerId);
                        print.ExecPrintPDFPrinter(printerModel, downloadFilePath);

                        logger.Log(LogLevel.Info, $"NotifyToPrintPDF succesfull " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// A failed delete is logged as a warning and not thrown, so a caller that needs the file
        /// gone must check File.Exists itself, as DownloadFiles does.
        /// </summary>
        private static void DeleteFileIfExists(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                try
                {
                    File.Delete(fullPath);
                }
                catch (Exception e)
                {
                    logger.Log(LogLevel.Warn, e.Message);
                }
            }
        }

        /// <summary>
        /// Initialises and connects again the scales that dropped, reconnects the silent ones.
        /// </summary>
        public void ConnectWeightScales()
        {
            // A checker pass waits for a running configuration reload, which closes and replaces the scales.
            lock (SyncObject)
                weightManager?.ConnectWeightScales();
        }

        /// <summary>
        /// Includes only scales whose device reports connected, with ID converted to a string. This
        /// list is what every RegisterDevices call sends, so a scale that is disconnected at that
        /// moment is not announced.
        /// </summary>
        public List<Gateway.Plugin.Interfaces.Models.Weight.WeightDefinition> OnGetDevices()
        {
            var result = new List<Gateway.Plugin.Interfaces.Models.Weight.WeightDefinition>();
            foreach (var c in weightManager.weightScales.Where(p => p.device.IsConnected()))
            {
                result.Add(new Gateway.Plugin.Interfaces.Models.Weight.WeightDefinition
                {
                    ID = c.ID.ToString(),
                    Name = c.Name,
                    BarCode = c.Barcode,
                    Localization = c.Localization,
                    Range = c.Range,
                    Tolerance = c.Tolerance,
                    SessionLifetime = c.SessionLifeTime
                });
            }
            return result;
        }

        /// <summary>
        /// One definition per printer in labelManager, with the printer name used as both ID and
        /// Name. Unlike the scales, no connection check is made.
        /// </summary>
        public List<Gateway.Plugin.Interfaces.Models.Labels.PrinterDefinition> OnGetLabelDevices()
        {
            var result = new List<Gateway.Plugin.Interfaces.Models.Labels.PrinterDefinition>();
            foreach (var p in labelManager.printers)
            {
                result.Add(new Gateway.Plugin.Interfaces.Models.Labels.PrinterDefinition
                {
                    ID = p.Name,
                    Name = p.Name,
                    Localization = p.Localization
                });
            }
            return result;
        }

        /// <summary>
        /// Unknown or disconnected scale IDs are ignored and get no reply. Otherwise it queues a
        /// StabileWeight element under a new GUID, blocks on GetStabileWeight for that GUID, and
        /// sends the result as SendStableWeight. The hub callback stays blocked until the scale
        /// answers.
        /// </summary>
        public void OnGetStabileWeight(string scaleId)
        {
            var weightScale = weightManager.weightScales.Where(p => p.ID == scaleId && p.device.IsConnected()).FirstOrDefault();
            if (weightScale != null)
            {
                var queueElem = new QueueElem();
                queueElem.ID = Guid.NewGuid().ToString();

                queueElem.Type = ActionType.StabileWeight;
                weightScale.AddToQueue(queueElem);
                var src = weightScale.GetStabileWeight(queueElem.ID);
                src.Wait();
                Gateway.Plugin.Interfaces.Models.Weight.WeightMeasurement result = src.Result;
                weightConnection.Invoke("SendStableWeight", scaleId, result);
            }
        }

        /// <summary>
        /// Acts only for a known, connected scale, and other instructions are dropped silently.
        /// Each case queues an element under a new GUID and then calls the scale method with the
        /// same GUID, which ties the queue entry to the call. Unlisted instructions do nothing.
        /// Exceptions are logged and rethrown into the SignalR callback.
        /// </summary>
        private void OnReceiveControlInstruction(string scaleID, Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions instruction)
        {
            try
            {
                logger.Log(LogLevel.Trace, "Receive request: " + instruction.ToString() + " | " + scaleID);
                if (weightManager.weightScales.Any(p => p.ID == scaleID && p.device.IsConnected()))
                {
                    switch (instruction)
                    {
                        case CylaLia.Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions.START:
                            {
                                var weightScale = weightManager.weightScales.Where(p => p.ID == scaleID).First();
                                var queueElem = new QueueElem();
                                queueElem.ID = Guid.NewGuid().ToString();
                                queueElem.Type = ActionType.StartContinousRead;
                                weightScale.AddToQueue(queueElem);
                                weightScale.StartContRead(queueElem.ID);
                                break;
                            }
                        case CylaLia.Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions.STOP:
                            {
                                var weightScale = weightManager.weightScales.Where(p => p.ID == scaleID).First();
                                var queueElem = new QueueElem();
                                queueElem.ID = Guid.NewGuid().ToString();
                                queueElem.Type = ActionType.StartContinousRead;
                                weightScale.AddToQueue(queueElem);
                                weightScale.StopContRead(queueElem.ID);
                                break;
                            }
                        case CylaLia.Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions.TARA:
                            {
                                var weightScale = weightManager.weightScales.Where(p => p.ID == scaleID).First();
                                var queueElem = new QueueElem();
                                queueElem.ID = Guid.NewGuid().ToString();
                                queueElem.Type = ActionType.StartContinousRead;
                                weightScale.AddToQueue(queueElem);
                                weightScale.Tare(queueElem.ID);
                                break;
                            }
                        case CylaLia.Gateway.Plugin.Interfaces.Models.Weight.ControlInstructions.ZERO:
                            {
                                var weightScale = weightManager.weightScales.Where(p => p.ID == scaleID).First();
                                var queueElem = new QueueElem();
                                queueElem.ID = Guid.NewGuid().ToString();
                                queueElem.Type = ActionType.StartContinousRead;
                                weightScale.AddToQueue(queueElem);
                                weightScale.Zero(queueElem.ID);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Copies the scale event into a WeightMeasurement, narrowing the gross, net and tare
        /// weights to float. The SendWeight invoke is not awaited, so a failure that occurs after
        /// the call has started is not caught here. Failures raised before that point are logged
        /// and rethrown.
        /// </summary>
        public void SendMessageToHub(WeightEvArgs result, string scaleID)
        {
            try
            {
                logger.Log(LogLevel.Trace, $"Start Send Message To Hub: Scale ID {scaleID}, Net Weight:{result.NetWeight}");

                var weight = new Gateway.Plugin.Interfaces.Models.Weight.WeightMeasurement();
                weight.GrossWeight = (float)result.GrossWeight;
                weight.NetWeight = (float)result.NetWeight;
                weight.TarWeight = (float)result.TarWeight;
                weight.SerialNo = result.SerialNo;
                weight.UoM = result.UoM;
                weight.TimeSignature = result.TimeSignature;
                weightConnection.Invoke("SendWeight", scaleID.ToString(), weight);

                logger.Log(LogLevel.Trace, $"Stop Send Message To Hub: Scale ID {scaleID}, Net Weight:{result.NetWeight}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);

                throw;

            }
        }

        /// <summary>
        /// Only scales whose device reports connected are handled. The data handler is detached
        /// before Disconnect, so readings that arrive afterwards do not reach the old scale object.
        /// </summary>
        public void CloseExistingConnectionToWeightScales()
        {
            logger.Log(LogLevel.Trace, "Start CloseExistingConnectionToWeightScales");


            foreach (var currentWeightScale in weightManager.weightScales.Where(t => t.device.IsConnected()).ToList())
            {
                currentWeightScale.device.DataReaded -= currentWeightScale.OnScaleDataReaded;
                currentWeightScale.device.Disconnect();
            }
            logger.Log(LogLevel.Trace, "End CloseExistingConnectionToWeightScales");
        }

        /// <summary>
        /// Reload order is config, drivers, close old scales, then reinitialise scales on the new
        /// config. A failure at any step is logged and skips the steps after it. One write can raise
        /// Changed twice, so reloads and checker passes run one at a time.
        /// </summary>
        private void ConfigurationChanged(object sender, FileSystemEventArgs e)
        {
            // The lock is held for the whole reload, including the hub calls started inside it,
            // and a checker pass waits for it.
            lock (SyncObject)
            try
            {
                logger.Log(LogLevel.Trace, "Configuration file changed");
                LoadConfiguration();
                LoadDriver();
                CloseExistingConnectionToWeightScales();
                // If weightManager is null because scale drivers failed during Start, this line
                // throws. The error is caught below, and printers are not reinitialised on that
                // reload.
                weightManager.Initialize(configuration.weightScales, driverList);
                if (weightManager.weightScales.Count > 0)
                {
                    // Connects to the weight hub only while no weight connection exists. The
                    // returned task is not awaited, so errors from it are not seen here.
                    if (weightConnection == null)
                        ConnectToWeightHub();
                }

                //file handlers
                labelManager.Initialize(configuration.Printers, printerDriverList);

                // Printers are re-registered only on a print connection that already exists; none
                // is created here.
                if (configuration.WebAddress != null)
                {
                    if (printingSignalrConnection != null)
                    {
                        printingSignalrConnection.Invoke("RegisterDevices", OnGetLabelDevices());
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Configuration changed error: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing file gives a default Configuration. An error while reading is logged and
        /// leaves the previous configuration unchanged, so a reload with malformed JSON keeps the
        /// old settings. Before reading, it waits until the file can be opened exclusively.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                logger.Log(LogLevel.Trace, "Start Load Configuration");

                if (System.IO.File.Exists(ConfDirectoryPath + "Configuration.json"))
                {
                    //wait in case file is locked

                    var file = new FileInfo(ConfDirectoryPath + "Configuration.json");
                    // Spins without pausing until IsFileLocked returns false.
                    while (IsFileLocked(file))
                    {
                    }

                    using (StreamReader r = File.OpenText(ConfDirectoryPath + "Configuration.json"))
                    {
                        JsonSerializer serializer = new JsonSerializer();

                        //read back serialized file

                        configuration = (Configuration)serializer.Deserialize(r, typeof(Configuration));
                    }
                }
                else
                {
                    configuration = new Configuration();
                }
                logger.Log(LogLevel.Trace, "End Load Configuration");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Load Configuration error: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries to open the file for reading with no sharing allowed. An IOException counts as
        /// locked. A file deleted in the meantime raises FileNotFoundException, which is an
        /// IOException, so it also counts as locked. The method is virtual, so a subclass can
        /// replace the test.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                //file is not locked
                return false;
            }
            catch (IOException)
            {
                //file is locked
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Replaces driverList on every call. Errors are logged and rethrown, so Start can null the
        /// weight manager and ConfigurationChanged skips the steps after it.
        /// </summary>
        private void LoadDriver()
        {
            try
            {
                logger.Log(LogLevel.Trace, "Start Load Driver");
                driverList = WeightScaleHelper.GetAllControlers();
                logger.Log(LogLevel.Trace, "End Load Driver");
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks the DriverManager singleton for each driver name and resolves it as name plus
        /// ".dll". It builds a new list on every call. Errors are rethrown, so a failure here stops
        /// Start.
        /// </summary>
        private void LoadLabelDriver()
        {
            try
            {
                logger.Log(LogLevel.Trace, "Start Load Label Driver");
                var driverNames = SingletonBaseClass<DriverManager>.Instance.GetDriverNames();
                printerDriverList = new List<IDriver>();
                foreach (var drvName in driverNames)
                {
                    string fileName = drvName + ".dll";
                    var drv = SingletonBaseClass<DriverManager>.Instance.GetDriverFromFilename(fileName);
                    // Keeps the first driver for each DriverName, compared ignoring case. Drivers
                    // named "LBL" and "lbl" leave only the first one in the list.
                    if (!printerDriverList.Any(w => w.DriverName.Equals(drv?.DriverName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        printerDriverList.Add(drv);
                    }
                }
                logger.Log(LogLevel.Info, $"Loaded {printerDriverList.Count} Label Drivers");
                Console.WriteLine($"Loaded {printerDriverList.Count} Label Drivers");
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
    }

}

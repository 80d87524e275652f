/*
 * Provides process-wide logging helpers over NLog: a singleton holding a class logger and a logger
 * named RequestTimer, builders that turn trace details and exceptions into multi-line strings, a
 * disposable timer that writes start and elapsed-time entries, and static path properties under
 * the common application data folder. LogWatch objects come from PrintingServiceLog.Watch, which
 * returns null when LogPerformanceInfo is off, so callers must cope with null; a using statement
 * on null is allowed. The path properties rebuild their result on every read and create missing
 * folders as a side effect.
 */
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CylaLia.LabelPrintingProxy.Core.tools;

namespace CylaLia.LabelPrintingProxy.Core
{
    /// <summary>
    /// The only instance is reached through the inherited Instance, which builds it via the private
    /// constructor by reflection.
    /// </summary>
    public class PrintingServiceLog : SingletonBaseClass<PrintingServiceLog>
    {
        #region Properties
        //property that return LoggingConfiguration
        public LoggingConfiguration GetConfiguration
        {
            // Reads NLog's global configuration on each access, so changes made through LogManager
            // show up here.
            get { return LogManager.Configuration; }
        }
        //logger property
        public Logger Logger
        {
            get { return logger; }
        }


        #endregion

        #region VARIABLES
        /// <summary>
        /// GetCurrentClassLogger names this logger after the declaring class, so NLog rules
        /// matching that full type name apply to it.
        /// </summary>
        protected  Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A separate logger named RequestTimer, so timing output can be routed by its own NLog
        /// rule.
        /// </summary>
        protected Logger requesttimer = LogManager.GetLogger("RequestTimer");
        #endregion


        public Logger RequestTimer { get => requesttimer; }
        public bool LogPerformanceInfo { get; set; }
        private PrintingServiceLog()
        {
            // Defaults to true; setting it to false makes Watch return null.
            LogPerformanceInfo = true;
        }
        /// <summary>
        /// The timer starts as soon as the LogWatch is built, and the stop entry with elapsed time
        /// is written when the caller disposes it.
        /// </summary>
        public LogWatch Watch(string message, bool logStart = false)
        {
            if (!LogPerformanceInfo)
                return null;
            return new LogWatch(message, logStart);
        }

        public string PrepareTraceStatement(string message, string title, [CallerLineNumber]int line = -1, [CallerFilePath]string path = null, [CallerMemberName]string name = null)
        {
            // Title and message are joined with no separator, so title 'Err:' and message 'x' give
            // 'Err:x'.
            string tableContent = title + message;

            // Zero or below counts as no line, which covers the default of -1.
            string lineStatement = line <= 0 ? "No line" : "Line " + line;
            string pathStatement = path == null ? "No file path" : path;
            string nameStatement = name == null ? "No member name" : name;
            string trace = string.Format("Stack Trace: {0}, {1}, {2}", lineStatement, pathStatement, nameStatement);

            // Each of the two parts is followed by a newline, so the result ends with a line
            // break.
            return string.Format("{1}{0}{2}{0}", Environment.NewLine, tableContent, trace);

        }
        /// <summary>
        /// Starts with the fixed heading Exception, then message and stack trace, each line ending
        /// in a newline; only the direct inner exception's message is added, deeper inner
        /// exceptions are not walked. A null e throws NullReferenceException on e.Message.
        /// </summary>
        public string PrepareStatement(Exception e)
        {
            string messageStatement = string.Empty;
            string stackTraceStatement = string.Empty;
            string innerExceptionStatement = string.Empty;

            string tableContent = "Exception";
            messageStatement = "Message: " + e.Message;
            // StackTrace is null for an exception that was never thrown, and concatenation turns
            // that into an empty string.
            stackTraceStatement = "StackTrace: " + e.StackTrace;

            //EXCEPTION DOESN'T HAVE INNER
            if (e.InnerException == null)
                return string.Format("{1}{0}{2}{0}{3}{0}", Environment.NewLine, tableContent, messageStatement, stackTraceStatement);

            innerExceptionStatement = "Inner Exception: " + e.InnerException.Message;
            return string.Format("{1}{0}{2}{0}{3}{0}{4}{0}", Environment.NewLine, tableContent, messageStatement, stackTraceStatement, innerExceptionStatement);
        }

        /// <summary>
        /// Same layout as the one-argument overload, with the caller's title in place of the
        /// Exception heading.
        /// </summary>
        public string PrepareStatement(Exception e, string title)
        {
            string messageStatement = string.Empty;
            string stackTraceStatement = string.Empty;
            string innerExceptionStatement = string.Empty;

            messageStatement = "Message: " + e.Message;
            stackTraceStatement = "StackTrace: " + e.StackTrace;

            //EXCEPTION DOESN'T HAVE INNER
            if (e.InnerException == null)
                return string.Format("{1}{0}{2}{0}{3}{0}", Environment.NewLine, title, messageStatement, stackTraceStatement);

            innerExceptionStatement = "Inner Exception: " + e.InnerException.Message;
            return string.Format("{1}{0}{2}{0}{3}{0}{4}{0}", Environment.NewLine, title, messageStatement, stackTraceStatement, innerExceptionStatement);
        }

        /// <summary>
        /// Creates each missing level of CylaLia, CT Label Proxy Printing and Logs under app, in
        /// that order, and returns the Logs path whether or not anything was created.
        /// </summary>
        public string CreateFolder(string app)
        {
            //app = appdata
            if(!Directory.Exists(Path.Combine(app, @"CylaLia\CT Label Proxy Printing\Logs")))
            {
                if (!Directory.Exists(Path.Combine(app, @"CylaLia")))
                {
                    Directory.CreateDirectory(Path.Combine(app, @"CylaLia"));
                }

                if (!Directory.Exists(Path.Combine(Path.Combine(app, @"CylaLia"), "CT Label Proxy Printing")))
                {
                    Directory.CreateDirectory(Path.Combine(Path.Combine(app, @"CylaLia"), "CT Label Proxy Printing"));
                }
                if (!Directory.Exists(Path.Combine(Path.Combine(Path.Combine(app, @"CylaLia"), "CT Label Proxy Printing"), "Logs")))
                {
                    Directory.CreateDirectory(Path.Combine(Path.Combine(Path.Combine(app, @"CylaLia"), "CT Label Proxy Printing"), "Logs"));
                }

            }

            return Path.Combine(app, @"CylaLia\CT Label Proxy Printing\Logs");
        }

        public string ReadException(string file)
        {
            return string.Empty;
        }

        public string[] ReadExceptions(string file)
        {
            return new string[3];
        }
    }

    /// <summary>
    /// Times one span of work for PrintingServiceLog.Watch and writes the elapsed milliseconds at
    /// Trace level on Dispose.
    /// </summary>
    public class LogWatch : IDisposable
    {
        /// <summary>
        /// The private parameterless constructor prevents creation without a message; the internal
        /// one keeps construction inside this assembly.
        /// </summary>
        private LogWatch() { }
        internal LogWatch(string message, bool logStart = false)
        {
            // The start entry is optional, but Dispose always writes the stop entry.
            if (logStart)
                logger.Trace("[Start] {0}", message);

            this.message = message;
            stopWatch = Stopwatch.StartNew();
        }
        public void Dispose()
        {
             stopWatch.Stop();
            // The {0,5} format right-aligns the milliseconds in five characters, so 42 ms prints
            // as '[Stop:    42ms]'.
            logger.Trace("[Stop: {0,5}ms] {1}", stopWatch.ElapsedMilliseconds, message);
        }

        /// <summary>
        /// Static, so every LogWatch shares one logger named after LogWatch, separate from the
        /// singleton's loggers.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Stopwatch stopWatch;
        private string message;
    }

    /// <summary>
    /// Static path helpers for the setup log and profile files; each getter may create folders when
    /// read.
    /// </summary>
    public static class LogCaller
    {
        public static string Filename
        {
            // Day and month are not zero-padded, so day 5 of month 3 yields 'WixSetup5.3.'
            // followed by the year and '.txt'; each day gets a new file name.
            get { return "WixSetup" + String.Format("{0}.{1}.{2}", DateTime.Today.Day, DateTime.Today.Month, DateTime.Today.Year) + ".txt"; }
        }
        public static string Filepath
        {
            get
            {
                string folderpath;
                // Returns at once when today's log file exists; otherwise it creates each missing
                // folder level and returns the same path, without creating the file itself.
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "CT Label Proxy Printing", "Logs", Filename);
                if (File.Exists(folderpath))
                    return folderpath;

                //Create folder if not exist
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "CT Label Proxy Printing");

                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "Logs");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                return Path.Combine(folderpath, Filename);
            }
        }

        public static string Profilepath
        {
            get
            {
                string folderpath;
                // When wix.txt exists under CT Label Proxy Printing that path is returned;
                // otherwise the folders are created under CT Label Printing and the returned path
                // lies there instead.
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "CT Label Proxy Printing", "Profiles", "wix.txt");
                if (File.Exists(folderpath))
                    return folderpath;

                //Create folder if not exist
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "CT Label Printing");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "Profiles");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                return Path.Combine(folderpath, "wix.txt");
            }
        }
        public static string ProfileUserSettingsPath
        {
            get
            {
                string folderpath;
                // Same two-location pattern as Profilepath, here for usersettings.txt.
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "CT Label Proxy Printing", "Profiles", "usersettings.txt");
                if (File.Exists(folderpath))
                    return folderpath;

                //Create folder if not exist
                folderpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "CT Label Printing");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                folderpath = Path.Combine(folderpath, "Profiles");
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                return Path.Combine(folderpath, "usersettings.txt");
            }
        }
    }


}

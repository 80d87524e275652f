/*
 * Runs the label-printing request loop. A background check thread calls RM.QueryRequests every
 * refreshrate seconds, or sooner when the FileSystemWatcher sees a file created in
 * RequestManager.ConfDirectoryPathIN and sets NewRequest. Meanwhile JustMock or
 * StartServiceExecution polls RM.AreThereRequests every 500 ms and calls RM.ProcessRequest.
 * StopServiceExecution switches the state to Shutting_Down; the loop then exits, aborts the check
 * thread, calls RM.CloseThreads and sets Stopped. RM must be assigned before either loop starts,
 * and callers share one instance through GetInstance.
 */
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.LabelPrintingProxy.Core;
using CylaLia.LabelPrintingProxy.Core.tools;
using NLog;
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.Threading;

namespace CylaLia.LabelPrintingProxy.WinService
{
    /// <summary>
    /// Running while the loop polls, Shutting_Down once StopServiceExecution is called, and Stopped
    /// before start and after cleanup.
    /// </summary>
    public enum State
    {
        Running,
        Shutting_Down,
        Stopped
    }

    public class LabelServiceExecution
    {
        /// <summary>
        /// Created on the first GetInstance call and returned by every later call.
        /// </summary>
        private static LabelServiceExecution instance = null;
        /// <summary>
        /// Seconds between timed queries, compared with the stopwatch in ProcessCheckThread; only
        /// JustMock reads it from RM.
        /// </summary>
        private int refreshrate;
        /// <summary>
        /// Written from the watcher's event thread and read by the check thread, so it is only
        /// accessed under myInstanceLock through NewRequest.
        /// </summary>
        private bool newRequest = false;
        public State CurrentState { get => currentState; set => currentState = value; }
        public bool NewRequest { get { lock (myInstanceLock) { return newRequest; } } set { lock (myInstanceLock) { newRequest = value; } } }
        /// <summary>
        /// Not set by the constructor; it must be assigned before JustMock or StartServiceExecution
        /// runs.
        /// </summary>
        public IRequestManager RM { get; set; }
        public static LabelServiceExecution GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two threads that passed it together from both constructing
            // one.
            if (instance == null)
            {
                lock (myInstanceLock)
                {
                    if (instance == null)
                        instance = new LabelServiceExecution();
                }
            }
            return instance;
        }

        Thread RequestCheckThread;
        System.IO.FileSystemWatcher watcher;
        State currentState = State.Stopped;

        /// <summary>
        /// If creating the watcher throws, for example because the directory does not exist, the
        /// error is logged and the object is still built, with only timed queries.
        /// </summary>
        public LabelServiceExecution()
        {
            try
            {
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Info("Initializing Service Execution");
                // A Thread can be started only once, so a second call to JustMock or
                // StartServiceExecution throws. It runs in the background, so a loop that ended
                // without aborting it does not keep the process alive.
                this.RequestCheckThread = new Thread(new ThreadStart(ProcessCheckThread)) { IsBackground = true };
                // Only Created is handled, so changes to or renames of existing files do not
                // trigger an early query.
                watcher = new System.IO.FileSystemWatcher(RequestManager.ConfDirectoryPathIN) { EnableRaisingEvents = true };
                watcher.Created += OnChanged;
            }
            catch (Exception ex)
            {
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(ex), "Printining Service Error");
            }


        }
        /// <summary>
        /// Collects up to depth inner-exception messages, each in brackets, and leaves out the
        /// outer message. With an inner exception A whose inner is B and depth 4, the result is
        /// "[A][B]"; the loop stops at the first null.
        /// </summary>
        private string getInnerException(Exception ex, int depth)
        {
            string error = "";
            Exception temp = ex;
            for (int i = 0; i < depth; i++)
            {
                Exception current = temp.InnerException;
                if (current == null)
                    break;
                error += "[" + current.Message + "]";
                temp = current;
            }

            return error;
        }
        /// <summary>
        /// Blocks the calling thread until the service stops; Scheduler runs it on its own "Service
        /// Executer" thread.
        /// </summary>
        public void JustMock()
        {

            this.currentState = State.Running;

            try
            {
                // Read before the check thread starts, so its first interval already uses this
                // rate.
                refreshrate = RM.GetRefreshRate();
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace("Starting request check thread");
                RequestCheckThread.Start();

                while (this.currentState == State.Running)
                {
                    // A request that fails is logged and the loop goes on with the next one.
                    try
                    {
                        if (RM.AreThereRequests)
                        {
                            RM.ProcessRequest();
                            SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareTraceStatement("Creating a new thread for a request ", "New Request Thread"));
                        }
                    }
                    catch (Exception ex)
                    {
                        SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(ex), "Label Service Error");
                    }
                    // The sleep sits outside the try, so a pass that fails still waits 500 ms
                    // before the next one.
                    Thread.Sleep(500);
                }
                // The body runs at most once, because it ends by setting Stopped.
                while (currentState == State.Shutting_Down)
                {
                    SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace("Shutting down the service. Closing all threads..");
                    // The abort raises ThreadAbortException inside ProcessCheckThread, which is
                    // the only way its endless loop ends.
                    RequestCheckThread.Abort();
                    RM.CloseThreads();
                    currentState = State.Stopped;
                }


            }
            catch (Exception ex)
            {
                // A failure in GetRefreshRate or in starting the thread, which throws if it was
                // already started, ends the method here without the shutdown steps.
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(ex), "Label Service Error");
            }
        }
        public void StartServiceExecution()
        {
            this.CurrentState = State.Running;
            SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace("Starting request check thread");
            RequestCheckThread.Start();

            bool OfflineMode = false;
            try
            {
                OfflineMode = true;
            }
            catch (Exception ex)
            {
                String error = getInnerException(ex, 4);
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error("Error while initializing license server client. Exception: " + ex.Message + error);
                currentState = State.Shutting_Down;

            }

            try
            {
                while (this.currentState == State.Running)
                {
                    try
                    {
                        if (RM.AreThereRequests)
                        {
                            RM.ProcessRequest();
                            SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareTraceStatement("Creating a new thread for a request ", "New Request Thread"));
                        }
                    }
                    catch (Exception ex)
                    {
                        SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(ex), "Label Service Error");
                    }
                    Thread.Sleep(500);
                }
                // Here RM.CloseThreads runs before the check thread is aborted, the reverse of
                // JustMock.
                while (currentState == State.Shutting_Down)
                {
                    SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Trace("Shutting down the service. Closing all threads..");
                    RM.CloseThreads();
                    RequestCheckThread.Abort();
                    currentState = State.Stopped;
                    if (!OfflineMode)
                    {
                        Environment.Exit(0);
                    }

                }

            }
            catch (Exception ex)
            {
                SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(ex), "Label Service Error");
            }
        }

        private void SignalNewRequest(string path)
        {
            // The path is ignored; the flag makes the check thread query on its next 50 ms
            // pass.
            NewRequest = true;
        }
        /// <summary>
        /// Static and shared by GetInstance and the NewRequest property.
        /// </summary>
        private static readonly object myInstanceLock = new Object();

        /// <summary>
        /// Ticks every 50 ms. With refreshrate 30, a query runs about 30 s after the last one, or
        /// on the next tick after a file is created.
        /// </summary>
        public void ProcessCheckThread()
        {
            var sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                if (sw.Elapsed.TotalSeconds > refreshrate || NewRequest)
                {
                    // Cleared before the query, so a request signalled while it runs is queried on
                    // the next pass.
                    NewRequest = false;
                    try
                    {
                        RM.QueryRequests();
                    }
                    catch (OdbcException odEx)
                    {
                        SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(odEx), "Label Proxy Service Error OdbcException");
                    }
                    catch (InvalidOperationException invOperationEx)
                    {
                        SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(invOperationEx), "Label Proxy Service Error InvalidOperationException");
                    }
                    catch (Exception genericEx)
                    {
                        SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Error(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareStatement(genericEx), "Label Proxy Service Exception");
                        // Like ODBC and invalid-operation errors, any other failure is retried
                        // after the next interval.
                    }

                    // Restarted after every query, whether the timer or a signal triggered it.
                    // With a 30 s rate and a signal at 10 s, the next timed query comes at about
                    // 40 s.
                    sw.Stop();
                    sw.Reset();
                    sw.Start();
                }


                // After this catch runs, the runtime raises the abort again, so the thread still
                // ends. An abort that lands during QueryRequests is instead caught by the general
                // handler and logged.
                try
                {
                    Thread.Sleep(50);
                }
                catch (ThreadAbortException abortException)
                {
                    Console.WriteLine("Thread - caught ThreadAbortException - resetting.");
                    Console.WriteLine("Exception message: {0}", abortException.Message);
                }
            }
        }
        /// <summary>
        /// Only sets the flag. The loop thread notices it after the current request and its 500 ms
        /// sleep, then does the cleanup itself.
        /// </summary>
        public void StopServiceExecution()
        {
            SingletonBaseClass<PrintingServiceLog>.Instance.Logger.Info(SingletonBaseClass<PrintingServiceLog>.Instance.PrepareTraceStatement("Stopping Service Proxy Executiong", "Stop"));
            this.currentState = State.Shutting_Down;
        }

        /// <summary>
        /// Raised on a thread-pool thread, which is why NewRequest is locked.
        /// </summary>
        private void OnChanged(object source, System.IO.FileSystemEventArgs e)
        {
            SignalNewRequest(e.FullPath);
        }
    }
}

using System;
using System.Threading;
using CylaLia.LabelPrintingProxy.WinService;

namespace CylaLia.WeightService.ProxyClientService
{
    partial class Scheduler
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;



        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion

        private Thread checkingThread;
        private Thread labelProxyThread { get; set; }
        private Thread checkingThreadLabel;
        private CylaLia.WeightService.ProxyClient.ProxyClient proxy;
        private System.Timers.Timer cleanupTimer;

        protected override void OnStart(string[] args)
        {
            proxy = new CylaLia.WeightService.ProxyClient.ProxyClient();
            proxy.Start().Wait();

            checkingThread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(5000);
                    proxy.ConnectWeightScales();
                }
            }) { IsBackground = true, Name = "Weight Scale Checker" };
            checkingThread.Start();

            LabelServiceExecution.GetInstance().RM = new CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager(proxy.GetPrinterConfiguration());

            labelProxyThread=new Thread(LabelServiceExecution.GetInstance().JustMock){Name="Service Executer"};
            labelProxyThread.Start();

            cleanupTimer = new System.Timers.Timer() {
                Interval = new TimeSpan(1, 0, 0).TotalMilliseconds
            };

            cleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            cleanupTimer.Start();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CylaLia.LabelPrintingProxy.API.Managers.File_Manager.RequestManager.RemoveFilesOlderThanOneWeek();
        }

        protected override void OnStop()
        {
            try
            {
                // The scales are closed last, so a failure there skips no other stop step, and
                // after the checking thread, which would connect them again.
                cleanupTimer?.Stop();
                checkingThread?.Abort();
                LabelServiceExecution.GetInstance().StopServiceExecution();
                labelProxyThread.Join();
                proxy.CloseExistingConnectionToWeightScales();
            }
            catch (Exception ex)
            {
                CylaLia.WeightService.ProxyClient.ProxyClient.logger.Error(ex, ex.Message);
            }

        }
    }
}

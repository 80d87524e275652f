/*
 * Windows service run by Program.Main; its constructor only calls InitializeComponent, while
 * OnStart and OnStop are in Scheduler.Designer.cs.
 */
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.LabelPrintingProxy.WinService;
using CylaLia.LabelPrintingProxy.Core.tools;
using NLog;
using System.ServiceProcess;
using CylaLia.LabelPrintingProxy.Core;

namespace CylaLia.WeightService.ProxyClientService
{
    public partial class Scheduler : ServiceBase
    {
        
        public Scheduler()
        {
            InitializeComponent();
        }
    }
}

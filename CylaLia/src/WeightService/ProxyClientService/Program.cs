using System.Configuration.Install;
using System.ServiceProcess;

namespace CylaLia.WeightService.ProxyClientService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Scheduler()
            };
            // Hands control to the service controller and returns only after the listed services
            // have stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}

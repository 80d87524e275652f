/*
 * Installer found by install tools through RunInstaller(true); its constructor builds the
 * LocalSystem, automatically started service installer set.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CylaLia.WeightService.ProxyClientService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}

/*
 * Found by installation tools through the RunInstaller attribute. Its designer part registers the
 * service to run as LocalSystem with automatic start, and both after-install handlers do nothing.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace IntegrateSystmOneService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {


        public ProjectInstaller()
        {
            
            InitializeComponent();
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }
        
        private void ServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

    }
}

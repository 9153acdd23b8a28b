/*
 * Declares the installation that Program's AssemblyInstaller finds through the RunInstaller
 * attribute. It sets up a LocalSystem service with automatic start, named from the same resource
 * template that Program and StopSelf use.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace VSSService
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.Container components;
        private System.ServiceProcess.ServiceInstaller GardaliaVSSInstaller;
        private System.ServiceProcess.ServiceProcessInstaller GardaliaVSSInstallerProject;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.GardaliaVSSInstallerProject = new ServiceProcessInstaller();
            this.GardaliaVSSInstaller = new ServiceInstaller();

            this.GardaliaVSSInstallerProject.Account = ServiceAccount.LocalSystem;
            this.GardaliaVSSInstallerProject.Password = null;
            this.GardaliaVSSInstallerProject.Username = null;

            this.GardaliaVSSInstaller.DisplayName = Resources.VSSService_DisplayName.Replace("{#ProductName#}", Resources.ProductName);
            this.GardaliaVSSInstaller.ServiceName = Resources.VSSService_ServiceName.Replace("{#ProductName#}", Resources.ProductName);
            this.GardaliaVSSInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] {
                this.GardaliaVSSInstallerProject,
                this.GardaliaVSSInstaller});
        }
    }
}

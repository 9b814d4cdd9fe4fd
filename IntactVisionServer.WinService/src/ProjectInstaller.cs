/*
 * Registers the service with Windows during installation. It runs under the NetworkService
 * account, starts automatically at boot, and is started right away once installation completes.
 * The service name is taken from IntactVisionWinService, so the installer and the running service
 * use the same name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IntactVisionServer.WinService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller process;
        private readonly ServiceInstaller service;
        private IContainer components;

        public ProjectInstaller()
        {
            InitializeComponent();
            process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.NetworkService
            };
            service = new ServiceInstaller
            {
                ServiceName = IntactVisionWinService.INTACTVISIONSERVICENAME,
                StartType = ServiceStartMode.Automatic,
            };
            // Starting the service straight after install means no manual start or reboot is
            // needed before clients can connect.
            service.AfterInstall += service_AfterInstall;

            this.Installers.Add(process);
            this.Installers.Add(service);
        }

        void service_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Starts the service by name through the service control manager. The controller is
            // disposed right after the start request is sent.
            using (var serviceController = new ServiceController(service.ServiceName))
            {
                serviceController.Start();
            }
        }

        /// <summary>
        /// verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose() and only if
            // InitializeComponent created it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}

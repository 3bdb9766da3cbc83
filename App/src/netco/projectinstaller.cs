/*
 * Registers the program as a Windows service that runs under LocalSystem, starts automatically,
 * depends on Tcpip, and takes its name and description from Core.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.ServiceProcess;
using System.Configuration.Install;

namespace netco
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        private System.ServiceProcess.ServiceController serviceController1;

        public ProjectInstaller()
        {

            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1 = new ServiceInstaller();
            // Right after installation the service is started, and the handler waits up to one
            // minute for it to reach Running. WaitForStatus throws a timeout exception if that
            // time passes.
            serviceInstaller1.AfterInstall += new InstallEventHandler(AfterInstallEventHandler);

            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.ServiceName = Core.ComponentName;
            serviceInstaller1.Description = Core.ComponentFullName;
            serviceInstaller1.ServicesDependedOn = new string[] { "Tcpip" };
            // The process installer supplies the account, and the service installer supplies the
            // service entry; both are registered together.
            Installers.AddRange(new Installer[] {
                serviceProcessInstaller1, 
                this.serviceInstaller1
            });  
        }

        private void AfterInstallEventHandler(object sender, InstallEventArgs e)
        {
            serviceController1 = new ServiceController(Core.ComponentName);
            serviceController1.Start();
            serviceController1.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));            
            serviceController1.Close();
        }
    }
}

/*
 * Registers the service with Windows when run by an installer tool, under the LocalSystem account
 * with automatic start. It also starts the service as soon as installation completes, so it need
 * not wait for a reboot.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace AutoClockSetter
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller =
                             new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            //# Service Account Information
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // Username and password stay null because LocalSystem needs no credentials.
            serviceProcessInstaller.Username = null;
            serviceProcessInstaller.Password = null;

            //# Service Information
            serviceInstaller.DisplayName = "Sharp World Clock Auto Clock Setter";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //# This must be identical to the ServiceBase name
            //# set in the constructor of Program
            serviceInstaller.ServiceName = Program.serviceName;

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);

            this.AfterInstall +=new InstallEventHandler(ServiceInstaller_AfterInstall);
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Finds the service by the same name used at registration. Start returns without
            // waiting for the service to reach the running state.
            using(ServiceController sc = new ServiceController(Program.serviceName))
            {
                sc.Start();
            }            
        }
    }
}

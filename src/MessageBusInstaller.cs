using Microsoft.Win32;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// RunInstaller(true) lets InstallUtil discover this installer in the assembly.
/// </summary>
[RunInstaller(true)]
public class MessageBusInstaller : Installer
{
    private ServiceInstaller serviceInstaller1;
    private ServiceProcessInstaller processInstaller;

    public MessageBusInstaller()
    {
        // Instantiate installers for process and services.
        processInstaller = new ServiceProcessInstaller();
        serviceInstaller1 = new ServiceInstaller();

        // The services run under the system account.
        processInstaller.Account = ServiceAccount.LocalSystem;

        // The services are started automatically.
        serviceInstaller1.StartType = ServiceStartMode.Automatic;

        // The service is installed under this name and set to start automatically as LocalSystem.
        serviceInstaller1.ServiceName = "Rtx64MessageBus";

        // Add installers to collection. The order is not important.
        Installers.Add(serviceInstaller1);
        Installers.Add(processInstaller);
    }
}

/*
 * Registers the service under the name held in GlobalClass.readservisname, reading Settings.ini
 * when that field is still empty and falling back to the default name otherwise. The service is
 * set to start automatically under the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TorlaRia
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            if (GlobalClass.readservisname.Equals(""))
            {
                // The folder comes from the executing assembly rather than
                // Application.ExecutablePath, because that path names the hosting process when an
                // installer tool loads this class.
                GlobalClass.readservisname = new inifile(new LogCLass().ApplicationPath() + "\\Settings.ini").Read("Server", "ServisName");
            }
            if (GlobalClass.readservisname.Equals(""))
            {
                GlobalClass.readservisname = "VelleTra";
            }
            ServiceInstaller si = new ServiceInstaller();
            si.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            si.ServiceName =GlobalClass.readservisname;
            si.DisplayName = GlobalClass.readservisname;
            this.Installers.Add(si);
            ServiceProcessInstaller spi = new ServiceProcessInstaller();
            spi.Account =System.ServiceProcess.ServiceAccount.LocalSystem ;
            spi.Username = "";
            spi.Password = "";
            this.Installers.Add(spi);
        }
    }
}

/*
 * Entry point. It reads the service name from the Server section of Settings.ini into
 * GlobalClass.readservisname, writing a default name back when the entry is empty. It then shows
 * XtraForm1 when run interactively, or otherwise runs Service1 under that name through the service
 * control manager.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace TorlaRia
{
    static class Program
    {
        static void Main()
        {
            inifile inis = new inifile(Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");
            GlobalClass.readservisname = inis.Read("Server", "ServisName");
            if (GlobalClass.readservisname.Equals(""))
            {
                GlobalClass.readservisname = "VelleTra";
                inis.Write("Server", "ServisName", GlobalClass.readservisname);
            }
            if (Environment.UserInteractive)
            {
                TorlaRia.Forms.XtraForm1 form = new TorlaRia.Forms.XtraForm1();
                form.ShowDialog();
            }
            else
            {
                ServiceBase ServiceBase_ = new Service1();
                // This name has to match the one ProjectInstaller registers, which it reads from
                // the same setting.
                ServiceBase_.ServiceName = GlobalClass.readservisname;
                ServiceBase.Run(ServiceBase_);
            }
        }
    }
}

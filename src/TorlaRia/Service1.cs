/*
 * A Windows service shell that starts its TelleVia LocalServer when the service starts and stops
 * it when the service stops.
 */
using TelleVia.Service;
using System.ServiceProcess;

namespace TorlaRia
{
    public partial class Service1 : ServiceBase
    {
        private LocalServer LocalServer_ = new LocalServer();

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStop()
        {
            LocalServer_.Stop();
        }

        protected override void OnStart(string[] args)
        {
            LocalServer_.Start();
        }
    }
}

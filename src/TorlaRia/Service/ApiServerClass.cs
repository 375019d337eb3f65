/*
 * Runs a TLS 1.2 WebSocket server on the port from Settings.ini, with crt.pfx beside the
 * executable as its certificate. A text message containing GetFullData triggers a license fetch
 * and gets back either an error or the contents of Lisans.solretor, framed with <>#<> separators.
 * Every other text message goes to a new FileUploadClass. Start must run before Stop, which
 * otherwise only logs the failure.
 */
using SolretorCryptLibrary;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using System;
using System.IO;
using System.Windows.Forms;
using SuperWebSocket;
using Newtonsoft.Json.Linq;
using TelleVia;

namespace TorlaRia.Service
{
    public class ApiServerClass
    {
        private LogCLass LogCLass_ = new LogCLass();
        private inifile MyIni = new inifile(Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");

        private WebSocketServer Supersc;
        public void Stop()
        {
            try
            {
                Supersc.Stop();
            }
            catch (Exception ex)
            {
                LogCLass_.Log("ServerStop", ex.ToString());
            }
        }

        public void Start()
        {
            // Spaces are removed before the empty check, so a blank or space-only entry is
            // replaced by 7788 and that default is written back.
            string PortNo = MyIni.Read("Server", "Port");
            PortNo = PortNo.Replace(" ", "");
            if (PortNo.Equals(""))
            {
                PortNo = "7788";
                MyIni.Write("Server", "Port", "7788");
            }

            // Any exception during setup, such as a non-numeric port rejected by Int32.Parse, is
            // logged under ServerStart and rethrown to the caller.
            try
            {
                Supersc = new WebSocketServer();
                Supersc.NewSessionConnected += Supersc_NewSessionConnected;
                Supersc.SessionClosed += Supersc_SessionClosed;
                Supersc.NewMessageReceived += Supersc_NewMessageReceived;
                Supersc.NewDataReceived += Supersc_NewDataReceived;
                var serverConfig = new ServerConfig
                {
                    Name = "Solretor",
                    Ip = "Any",
                    Port = Int32.Parse(PortNo),
                    Mode = SocketMode.Tcp,
                    MaxConnectionNumber = 1000,
                    Security = "Tls12",
                    Certificate = new CertificateConfig
                    {
                        FilePath = Path.GetDirectoryName(Application.ExecutablePath) + "\\crt.pfx",
                        Password = "CERTIFICATE_PASSWORD"
                    },
                };
                Supersc.Setup(serverConfig);
                Supersc.Start();
            }
            catch (Exception ex)
            {
                LogCLass_.Log("ServerStart", ex.ToString());
                throw;
            }
        }

        private void Supersc_NewSessionConnected(WebSocketSession session)
        {
           

        }

        private void Supersc_SessionClosed(WebSocketSession session, SuperSocket.SocketBase.CloseReason Value)
        {
        }
        private void Supersc_NewMessageReceived(WebSocketSession session, string Value)
        {
            // The server name is reread from Settings.ini on every message, so edits apply without
            // a restart.
            GlobalClass.secilenservis = MyIni.Read("LisansServerName", "value");
            // Matching is a substring test, so any message containing GetFullData takes this
            // branch.
            if(Value.IndexOf("GetFullData") > -1)
            {
                var sonuc = TelleVia.LisansGetirClass.LisansReadApi();
                // Failure is detected by the ApiError marker, the same prefix
                // GlobalClass.apiReadWrite puts on its failures.
                if (sonuc.Contains("ApiError"))
                {
                    session.Send("GetFullDataError<>#<>"+ GlobalClass.secilenservis + "<>#<>" + TelleVia.LisansGetirClass.ErrorStr);
                }
                else
                {
                    try
                    {
                        // If the license file cannot be read, the exception is only logged and the
                        // client gets no reply.
                        string lisansIcerik = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                        session.Send("GetFullData<>#<>" + GlobalClass.secilenservis + "<>#<>" + lisansIcerik);
                    }catch(Exception ex)
                    {
                        LogCLass_.Log("NewSessionConnected", ex.ToString());
                    }
                }
            }
            else
            {
                // Each message gets its own FileUploadClass, handed the raw text and the session.
                TelleVia.Service.FileUploadClass FileUploadClass_ = new TelleVia.Service.FileUploadClass();
                FileUploadClass_.getData = Value;
                FileUploadClass_.session = session;
                FileUploadClass_.Start();
            }
        }
        private void Supersc_NewDataReceived(WebSocketSession session, byte[] value)
        {

        }        
    }
}

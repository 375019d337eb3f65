/*
 * Sends an update installer to a WebSocket client: set getData and session first, then call Start.
 * The message is split on "<>#<>", and its fourth field must read "downloadupdate#appId#name". The
 * appId is mapped to an application name through Table in GlobalClass.GenelData. The file "<name
 * of app>_<name>.exe" in the configured update folder is then read whole and sent as a text marker
 * followed by one binary frame.
 */
using TorlaRia;
using SuperWebSocket;
using System.IO;
using System.Windows.Forms;
using SuperSocket.SocketBase;
using Newtonsoft.Json.Linq;

namespace TelleVia.Service
{
    class FileUploadClass
    {
        public string getData;
        public WebSocketSession session;
        private string Uygulama;
        private string UygulamaNo;
        private string filename;
        public void Start()
        {
            inifile ini = new inifile(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");
            string updatepath = ini.Read("updateFolder", "path");

            string[] param = getData.Split(new string[] { "<>#<>" }, System.StringSplitOptions.None);
            string action = param[3];

            if (action.Split('#')[0] != "downloadupdate")
                return;

            UygulamaNo = action.Split('#')[1];
            filename = action.Split('#')[2];

            var jdata = JObject.Parse(GlobalClass.GenelData);
            foreach (var rarray in jdata["Table"])
            {
                if (rarray["ID"].ToString().Equals(UygulamaNo))
                {
                    Uygulama = rarray["ADI"].ToString();
                }
            }


            string dosyayolu = updatepath + "\\" + Uygulama + "_" + filename + ".exe";

            LogCLass_.Log("dosyayolu: ", dosyayolu);

            // Start returns silently, sending nothing, when the path resolves outside the update
            // folder or the file does not exist.
            if (!IsInsideFolder(updatepath, dosyayolu) || !File.Exists(dosyayolu))
                return;

            byte[] bytes = null;
            using (FileStream fileStream = new FileStream(dosyayolu, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, (int)fileStream.Length);
            }

            // The text marker goes out before the binary frame that carries the file.
            session.Send("updatedosyasigeliyor");
            session.Send(bytes, 0, bytes.Length);
        }
        LogCLass LogCLass_ = new LogCLass();

        /// <summary>
        /// The trailing separator stops a sibling folder such as "upd2" from matching the base
        /// "upd"; a path that cannot be resolved counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(folder + "\\");
                return Path.GetFullPath(path).StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}

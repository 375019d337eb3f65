/*
 * Hosts a TLS WebSocket server that answers JSON text messages with licence state and sends update
 * executables from a local folder to the client. Replies are keyed by the message's controlkey
 * field, and licence state is read from the Lisans.solretor file beside the executable. Start
 * reads Settings.ini, fixes the update folder and port, and wires the session handlers. Each text
 * message goes first through GetLisans for a JSON reply, then through SendUpdateData for a
 * possible binary download. A start request rebuilds the shared dataset1 as Genel, Modul,
 * Kullanici, Terminal and Update, because each helper writes to the last table added. GEtUpdate
 * may start a background download through UpdateDownload into the same folder that SendUpdateData
 * and the appdownload request read from.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolretorCryptLibrary;
using TorlaRia;
using SuperSocket.SocketBase;
using SuperWebSocket;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace TelleVia.Service
{
    /// <summary>
    /// The instance state (server, dataset1, update folder, download flag) is shared by every
    /// session this server handles. Requests from different clients therefore read and rebuild the
    /// same DataSet.
    /// </summary>
    public class LocalServer
    {
        /// <summary>
        /// Created in Start and null until then, which is why Stop wraps its call in a catch.
        /// </summary>
        WebSocketServer Supersc;
        /// <summary>
        /// Reply payload shared across requests. GetLisans clears and refills it on a start
        /// request; other controlkeys serialize whatever it holds from the last fill. Start names
        /// it DATA.
        /// </summary>
        DataSet dataset1 = new DataSet();
        /// <summary>
        /// Logger used by most methods; GetLisans declares its own local instance of the same type
        /// instead.
        /// </summary>
        LogCLass LogCLass_ = new LogCLass();
        /// <summary>
        /// Stops the server. If Start never ran or failed before assigning Supersc, the resulting
        /// exception is logged under ServerStop instead of escaping.
        /// </summary>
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
        /// <summary>
        /// Settings.ini in the executable's directory. Field initializers run when the instance is
        /// built, so it is ready before Start. ModulListesi, KullaniciListesi, TerminalListesi and
        /// GetLisans open their own instance of the same file.
        /// </summary>
        inifile MyIni = new inifile(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Settings.ini");


        /// <summary>
        /// Update folder path, empty until localklasorAyarla runs. SendUpdateData, the appdownload
        /// request and UpdateDownload all resolve file names against it, so Start must run before
        /// any of them.
        /// </summary>
        string localklasor = "";
        /// <summary>
        /// Loads the update folder from the updateFolder/path key. Only when that value is empty
        /// does it create an update folder under the startup path and save that path back. A
        /// configured folder is used as it stands and is not created here.
        /// </summary>
        public void localklasorAyarla()
        {
           localklasor= MyIni.Read("updateFolder", "path");
            if (localklasor.Equals(""))
            {
                // Creation errors are ignored and the path is still stored; later reads or writes
                // there fail inside their own try blocks.
                try
                {
                    System.IO.Directory.CreateDirectory(System.Windows.Forms.Application.StartupPath + "\\update");
                }
                catch (Exception)
                {


                }

                localklasor = System.Windows.Forms.Application.StartupPath + "\\update";
                MyIni.Write("updateFolder", "path", localklasor);
            }


        }
        /// <summary>
        /// Order matters: the update folder is fixed first, then the port is read, handlers are
        /// attached, and only then Setup and Start run. A failure is logged under ServerStart and
        /// rethrown, so the caller learns the server did not start.
        /// </summary>
        public void Start()
        {
            localklasorAyarla();

            dataset1.DataSetName = "DATA";
            // Spaces are stripped, so a value such as "7 788" parses as 7788. An empty value falls
            // back to 7788 and is written to the file, so the next start reads it from there.
            string PortNo = MyIni.Read("Server", "Port");
            PortNo = PortNo.Replace(" ", "");

            if (PortNo.Equals(""))
            {
                PortNo = "7788";
                MyIni.Write("Server", "Port", "7788");
            }

            try
            {
                // Handlers are attached before Setup and Start, so no connection or message
                // arrives before they are in place.
                Supersc = new WebSocketServer();
                Supersc.NewSessionConnected += new SessionHandler<WebSocketSession>(Supersc_NewSessionConnected);
                Supersc.SessionClosed += new SessionHandler<WebSocketSession, SuperSocket.SocketBase.CloseReason>(Supersc_SessionClosed);
                Supersc.NewMessageReceived += new SessionHandler<WebSocketSession, string>(Supersc_NewMessageReceived);
                Supersc.NewDataReceived += new SessionHandler<WebSocketSession, byte[]>(Supersc_NewDataReceived);

                // Listens on all interfaces with TLS 1.2, using crt.pfx next to the executable,
                // and accepts at most 1000 connections. A non-numeric port makes Int32.Parse
                // throw, and a missing certificate makes Setup or Start fail; either lands in the
                // catch below.
                var config = new SuperSocket.SocketBase.Config.ServerConfig
                {
                    Name = "Solretor",
                    Ip = "Any",
                    Port = Int32.Parse(PortNo),
                    Mode = SuperSocket.SocketBase.SocketMode.Tcp,
                    MaxConnectionNumber = 1000,
                    Security = "Tls12",
                    Certificate = new SuperSocket.SocketBase.Config.CertificateConfig
                    {
                        FilePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\crt.pfx",
                        Password = "CERTIFICATE_PASSWORD",
                    },
                };



                Supersc.Setup(config);
                Supersc.Start();
            }
            catch (Exception exx)
            {
                LogCLass_.Log("ServerStart", exx.ToString());
                throw;
            }

        }

        /// <summary>
        /// Only logs the session id; no per-session state is kept, since all state lives in the
        /// instance fields.
        /// </summary>
        private void Supersc_NewSessionConnected(WebSocketSession session)
        {
            LogCLass_.Log("NewSessionConnected", session.SessionID);

        }

        /// <summary>
        /// Logs the id of the closing session; the close reason is not used.
        /// </summary>
        private void Supersc_SessionClosed(WebSocketSession session, SuperSocket.SocketBase.CloseReason Value)
        {
            LogCLass_.Log("SessionClosed", session.SessionID);
        }
        /// <summary>
        /// Directory of the executing assembly, used for the OnMessage_.txt trace file. It returns
        /// an empty string if the location cannot be read, which puts the trace file at the root of
        /// the current drive.
        /// </summary>
        public string ApplicationPath()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception)
            {

            }
            return "";
        }

        /// <summary>
        /// Each text message is traced to OnMessage_.txt, answered with the JSON from GetLisans,
        /// and then passed to SendUpdateData. Because this reply goes out before SendUpdateData
        /// runs, a downloadapp client gets the JSON first and the binary chunks after it. Bytes
        /// that GetLisans sends itself for appdownload go out before this reply.
        /// </summary>
        private void Supersc_NewMessageReceived(WebSocketSession session, string Value)
        {
            File.AppendAllText(ApplicationPath() + "\\OnMessage_.txt", "Data: " + Value + Environment.NewLine);



            // GetLisans parses the message outside its own try block, so text that is not JSON
            // throws out of this handler and no reply is sent.
            string GetLisansStr = GetLisans(Value, session);
            File.AppendAllText(ApplicationPath() + "\\OnMessage_.txt", "GetLisansStr: " + GetLisansStr + Environment.NewLine);
            session.Send(GetLisansStr);

            SendUpdateData(Value, session);

        }
        /// <summary>
        /// Binary frames from clients are ignored; all requests arrive as text.
        /// </summary>
        private void Supersc_NewDataReceived(WebSocketSession session, byte[] value)
        {

        }

        /// <summary>
        /// Acts only when controlkey is downloadapp. It streams
        /// localklasor\&lt;downloadfilename&gt;.exe as binary frames of at most 262144 bytes, each
        /// followed by a progress JSON message. A missing key, a missing file or a send failure is
        /// caught and logged under SendUpdateDataError; other controlkeys do nothing here.
        /// </summary>
        public void SendUpdateData(string Data, WebSocketSession session)
        {
            try
            {
                JObject jsonObject = JObject.Parse(Data);
                string key_ = jsonObject["controlkey"].ToString();
                if (key_.Equals("downloadapp"))
                {

                    string uygulamaAdi = jsonObject["downloadfilename"].ToString();

                    // The file name comes from the client, so the path must resolve inside the
                    // update folder. A name that escapes it, such as "..\x", yields null and no
                    // file bytes are sent.
                    string updateFile = UpdateFolderPath(localklasor, uygulamaAdi + ".exe");
                    if (updateFile == null)
                    {
                        return;
                    }
                    
                    // The using block disposes the stream when the loop ends or a send throws.
                    using (Stream stream = File.OpenRead(updateFile))
                    {
                        byte[] buffer;
                        long streamLenght = stream.Length;

                        long downloadProcess = 0;



                        // Example for a 600000-byte file: chunks of 262144, 262144 and 75712
                        // bytes, with progresspercent 43, 87 and 100 after each. An empty file
                        // skips the loop and sends nothing, not even a progress message.
                        while (stream.Position != stream.Length)
                        {

                            // The remaining byte count sets the buffer size, so the last chunk is
                            // exactly the tail and carries no padding bytes.
                            long ek = stream.Length - stream.Position;
                           
                            if (ek > 262144)
                            {
                                buffer = new byte[262144];
                            }
                            else
                            {
                                buffer = new byte[ek];
                            }
                            stream.Read(buffer, 0, buffer.Length);

                            session.Send(buffer, 0, buffer.Length);

                            // Running total of bytes sent, used as the numerator of the
                            // percentage.
                            downloadProcess = downloadProcess + buffer.Length;


                            // Progress failures are logged separately, so a failed progress
                            // message does not stop the file transfer.
                            try
                            {
                                if (downloadProcess > 0)
                                {
                                    double progressValue = downloadProcess;
                                    double progressMax = streamLenght;
                                    // The integer cast truncates: 262144 of 600000 is 43.69 and is
                                    // sent as 43.
                                    int progressPercent = (int)(progressValue / progressMax * 100);


                                    // The three numbers go as strings inside an object whose
                                    // controlkey is progress, which lets the client tell these
                                    // text frames apart from the licence reply.
                                    JObject jsonObject_ = new JObject();
                                    jsonObject_["controlkey"] = "progress";
                                    jsonObject_["progressmax"] = progressMax.ToString();
                                    jsonObject_["progressvalue"] = progressValue.ToString();
                                    jsonObject_["progresspercent"] = progressPercent.ToString();
                                    string gonder = jsonObject_.ToString();

                                    session.Send(gonder);
                                }
                            }
                            catch (Exception ies)
                            {
                                LogCLass_.Log("percentageHesaplama", ies.Message + Environment.NewLine + ies.StackTrace);
                            }


                        }

                    }
                    
                }
            }
            catch (Exception ex)
            {
                LogCLass_.Log("SendUpdateDataError", ex.Message + Environment.NewLine + ex.StackTrace);
            }



        }

        /// <summary>
        /// Resolves fileName under folder and returns the full path only when it lies strictly
        /// inside that folder; otherwise it returns null. Both paths go through Path.GetFullPath,
        /// so ".." segments are resolved before the prefix test.
        /// </summary>
        private static string UpdateFolderPath(string folder, string fileName)
        {
            string baseFull = Path.GetFullPath(folder + "\\");
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(folder + "\\" + fileName);
            // The comparison ignores case, as Windows paths do. The length test rejects an empty
            // file name, which would resolve to the folder itself.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) && full.Length > baseFull.Length ? full : null;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, and turns null
        /// into an empty string. It is applied to the serial and to the device text built from
        /// client input.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Builds the JSON reply for one text message; every reply carries controlkey, serial,
        /// returndata and returnjsondata. start checks the app and terminal licences and may claim
        /// a free terminal, METGET returns a licence summary in another shape, and appdownload
        /// sends a file. Any other controlkey, including downloadapp, gets a generic reply holding
        /// the current dataset1. An exception in the main try becomes a terminalok reply counting
        /// the days left since the last recorded connection.
        /// </summary>
        public string GetLisans(string Data, WebSocketSession session)
        {

            // This local logger and the local inifile below shadow the fields of the same names
            // for the rest of the method.
            LogCLass LogCLass_ = new LogCLass();
            LogCLass_.Log("GetLisans", "*************************************************************************************************" + Environment.NewLine);
            LogCLass_.Log("GetLisans", Data + Environment.NewLine);
            LogCLass_.Log("GetLisans", "*************************************************************************************************" + Environment.NewLine);
            inifile MyIni = new inifile(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Settings.ini");

            int isok = 0;
            int isok2 = 0;
            string UygulamaNo = "";
            string versiyonNo = "";

            string uygulamaVersiyonu = "";

            string serial = "";
            string key = "";

            string data = "";

            string clientName = "";
            string domainName = "";
            string username = "";
            string downloadFilename = "";
            string JSONString__ = "";


            JObject jsonObject = JObject.Parse(Data);


            JObject returnJson = new JObject();
            returnJson["controlkey"] = "";
            returnJson["serial"] = "";
            returnJson["returndata"] = "";
            returnJson["returnjsondata"] = "";


            // The configured service name is stored on GlobalClass before LisansReadApi runs. A
            // result containing ApiError ends the request with error-100 before controlkey is even
            // looked at.
            GlobalClass.secilenservis = MyIni.Read("LisansServerName", "value");
            string ssx = LisansGetirClass.LisansReadApi();

            if (ssx.Contains("ApiError"))
            {
                data = ssx;
                returnJson["controlkey"] = "error-100";
                returnJson["returndata"] = data;
                return returnJson.ToString();
            }




            try
            {
                string key_ = jsonObject["controlkey"].ToString();


                // The start flow rebuilds dataset1, fills the list tables and runs the update
                // check. It then matches the app and this device against the licence file.
                if (key_.Equals("start"))
                {

                    key = jsonObject["controlkey"].ToString();
                    serial = jsonObject["serial"].ToString();
                    // A space is appended to each part, so domainName + clientName + username
                    // becomes, for example, "DOM PC01 user1 " with a trailing space. Both the
                    // CIHAZ comparison and the stored CIHAZ value use exactly this form.
                    clientName = jsonObject["clientName"].ToString() + " ";
                    domainName = jsonObject["domainName"].ToString() + " ";
                    username = jsonObject["username"].ToString() + " ";

                    UygulamaNo = jsonObject["uygulamano"].ToString();
                    uygulamaVersiyonu = jsonObject["versiyon"].ToString();
                    string uygulamaId = "";


                    // Clearing rows and tables puts Genel at index 0. The list helpers and
                    // GEtUpdate then each add their table at the end, giving Genel, Modul,
                    // Kullanici, Terminal, Update, so changing the call order changes the table
                    // order in the reply.
                    dataset1.Clear();
                    dataset1.Tables.Clear();
                    dataset1.Tables.Add();
                    dataset1.Tables[0].TableName = "Genel";
                    dataset1.Tables[0].Columns.Add("VERGINO");
                    dataset1.Tables[0].Columns.Add("MUSTERI");

                    dataset1.Tables[0].Columns.Add("SERVIS");
                    dataset1.Tables[0].Columns.Add("UYGULAMA");
                    dataset1.Tables[0].Columns.Add("VERSIYON");


                    dataset1.Tables[0].Columns.Add("UYGULAMA_SERINO");
                    dataset1.Tables[0].Columns.Add("TERMINAL_SERINO");
                    dataset1.Tables[0].Columns.Add("UYGULAMA_LISANS");
                    dataset1.Tables[0].Columns.Add("TERMINAL_LISANS");
                    dataset1.Tables[0].Columns.Add("TERMINAL");
                    dataset1.Tables[0].Columns.Add("CIHAZACIKLAMASI");
                    // A single row of empty strings, so later code can set Rows[0] fields one at a
                    // time and error replies can serialize a partly filled row.
                    DataRow dr_ = dataset1.Tables[0].NewRow();
                    dr_["VERGINO"] = "";
                    dr_["MUSTERI"] = "";


                    dr_["SERVIS"] = "";
                    dr_["UYGULAMA"] = "";
                    dr_["VERSIYON"] = "";

                    dr_["UYGULAMA_SERINO"] = "";
                    dr_["TERMINAL_SERINO"] = "";
                    dr_["UYGULAMA_LISANS"] = "";
                    dr_["TERMINAL_LISANS"] = "";
                    dr_["TERMINAL"] = "";
                    dr_["CIHAZACIKLAMASI"] = "";
                    dataset1.Tables[0].Rows.Add(dr_);


                    //modullar
                    ModulListesi(UygulamaNo);
                    // Each list helper reads and decodes the licence file again on its own and
                    // swallows its errors. A bad file leaves their tables empty or partly filled
                    // without stopping this flow.
                    KullaniciListesi(UygulamaNo);
                    TerminalListesi(UygulamaNo);


                    LogCLass_.Log("Update Başladı", "");
                    // GEtUpdate adds the Update table and may start a background download; the
                    // licence checks below do not wait for that download.
                    GEtUpdate(domainName + clientName + username, serial, UygulamaNo, uygulamaVersiyonu, session);
                    LogCLass_.Log("Update Bitti", "");

                    string line = "";
                    string servisName = "";

                    line = MyIni.Read("LisansServerName", "value");
                    servisName = line;
                    string json = "";




                    // Without Lisans.solretor, json stays empty and isok stays 0. The
                    // free-terminal branch then calls JObject.Parse on an empty string, which
                    // throws and sends the request to the catch block's grace-period reply.
                    if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                    {
                        string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                        // The file text goes through SirelemeClass.Sifrecoz with the X3DES and
                        // Base64String options. The result must be JSON holding tables such as
                        // Table, Table2, Table4 and Table8.
                        json = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                        JObject rss = JObject.Parse(json);


                        dataset1.Tables[0].Rows[0]["SERVIS"] = servisName;
                        dataset1.Tables[0].Rows[0]["VERSIYON"] = uygulamaVersiyonu;
                        // With several Table2 rows the last one wins, because each pass overwrites
                        // the same two fields.
                        foreach (var m in rss["Table2"])
                        {
                            dataset1.Tables[0].Rows[0]["VERGINO"] = m["VERGINO"].ToString();
                            dataset1.Tables[0].Rows[0]["MUSTERI"] = m["UNVAN"].ToString();
                        }
                        // ACIKLAMA is compared with the client's versiyon string after its spaces
                        // are removed. The NO of the last matching row is kept.
                        foreach (var m in rss["Table8"])
                        {
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["ACIKLAMA"].ToString().Replace(" ", "").Trim().Equals(uygulamaVersiyonu))
                            {
                                versiyonNo = m["NO"].ToString();
                            }

                        }

                        // An unknown version stops the request with error-102. By this point the
                        // Genel row already holds SERVIS, VERSIYON and the customer fields for the
                        // client to show.
                        if (versiyonNo.Equals(""))
                        {

                            data = "Uygulamaya tanımlı " + uygulamaVersiyonu + " verisonu bulunamadı";

                            string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                            returnJson["controlkey"] = "error-102";
                            returnJson["returndata"] = data;
                            returnJson["returnjsondata"] = JObject.Parse(JSONString);
                            return returnJson.ToString();
                        }


                        // The TIP 10 row whose ACK equals the configured service name gives the
                        // group id that every later lookup requires in GRUP_ID. If none matches,
                        // uygulamaId stays empty and only rows with an empty GRUP_ID can match.
                        foreach (var m in rss["Table"])
                        {

                            if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(servisName))
                            {
                                uygulamaId = m["ID"].ToString();
                            }

                        } 
                        
                        // Only the first TIP 20 row for this app and group is used, because of the
                        // break. If no such row exists, no app licence check happens and the flow
                        // goes straight to the terminal check.
                        foreach (var m in rss["Table"])
                        {
                            //UYGULAMA BİLGİLERİ
                            if (m["TIP"].ToString().Equals("20") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                            {
                                dataset1.Tables[0].Rows[0]["UYGULAMA"] = m["UYGULAMA"].ToString();
                                dataset1.Tables[0].Rows[0]["UYGULAMA_SERINO"] = m["SERINO"].ToString();


                                // The version number is written through GlobalClass.apiReadWrite
                                // before the licence state is checked, so it is written even when
                                // the reply turns out to be an expiry or closed error. The
                                // response is not examined.
                                string buQuery = "UPDATE Lisans_database..LISANS SET VERSIYON_NO='" + versiyonNo + "' WHERE ID='" + m["ID"].ToString() + "'; ";
                                string gelencevap = GlobalClass.apiReadWrite(buQuery);

                                // lisansayarla returns the text for the licence column at [0] and
                                // a status at [1]. suredoldu gives error-103, kapali gives
                                // error-104, and any other status lets the flow continue.
                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                dataset1.Tables[0].Rows[0]["UYGULAMA_LISANS"] = bytearray[0];
                                if (bytearray[1] == "suredoldu")
                                {
                                    data = "Uygulama Lisansı Süre Doldu" + Environment.NewLine + bytearray[0];
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-103";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    data = "Uygulama Lisansı Kapalı" + Environment.NewLine + m["KAPAMANEDEN"].ToString();
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-104";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }

                                break;
                            }
                        }



                        // Timestamp for the log row in the form dd.MM.yyyy HH:mm, built from
                        // DateTime.Now, which is local time whatever the variable name says.
                        string tarihutc = DateTime.Now.Day.ToString("00") + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString() + " " + DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00");
                        // The decoded JSON is parsed again into a fresh object for the terminal
                        // passes.
                        JObject rss2 = JObject.Parse(json);
                        foreach (var m in rss2["Table"])
                        {

                            // A TIP 50 row whose CIHAZ already equals this device text means the
                            // device owns that terminal. Only the first such row is used.
                            if (m["CIHAZ"].ToString().Equals(domainName + clientName + username) && m["TIP"].ToString().Equals("50") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                            {
                                // The access-log insert runs before the licence check, and a
                                // failure there is only logged, so logging never blocks access.
                                try
                                {
                                    string buQuery__ = "INSERT INTO Lisans_database..LOG (TIP,REF,SERINO,KONU,ALAN,ONCEKI,SIMDIKI,ACIKLAMA,TARIH,KULLANICI_ID,KULLANICI,MUSTERI_ID) VALUES('1', '" + m["ID"].ToString() + "', '" + SqlEscape(serial) + "', 'Uygulama Erişimi', 'Terminal', '', '', '" + SqlEscape(domainName + clientName + username) + " Terminali " + m["UYGULAMA"].ToString() + " Uygulaması İle Erişim Sağladı.', '" + tarihutc + "', '0', 'Servis', '" + m["MUSTERI_ID"].ToString() + "'); ";
                                    string gelencevap = GlobalClass.apiReadWrite(buQuery__);

                                }
                                catch (Exception ess)
                                {
                                    LogCLass_.Log("LogWrite", ess.ToString());
                                }

                                // isok is set before the licence status is checked. The expiry and
                                // closed cases return directly, though, so reaching the isok == 1
                                // branch below means the terminal licence passed.
                                isok = 1;

                                dataset1.Tables[0].Rows[0]["TERMINAL_SERINO"] = m["SERINO"].ToString();
                                dataset1.Tables[0].Rows[0]["TERMINAL"] = m["CIHAZ"].ToString();
                                dataset1.Tables[0].Rows[0]["CIHAZACIKLAMASI"] = m["EX1"].ToString();
                                // The serial returned to the client is the terminal's SERINO, not
                                // the serial the client sent.
                                returnJson["serial"] = m["SERINO"].ToString();
                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                dataset1.Tables[0].Rows[0]["TERMINAL_LISANS"] = bytearray[0];
                                if (bytearray[1] == "suredoldu")
                                {
                                    data = "Terminal Lisansı Süre Doldu" + Environment.NewLine + bytearray[0];
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-105";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    data = "Terminal Lisansı Kapalı Yada Yok" + Environment.NewLine + m["KAPAMANEDEN"].ToString();
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-106";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }

                                break;
                            }
                        }


                    }

                    // On success the connection date is saved in Servis/ConnectionTime as a short
                    // date string; the catch block later measures the grace period from it.
                    if (isok == 1)
                    {
                        string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                        returnJson["controlkey"] = "terminalok";
                        returnJson["returndata"] = "";
                        returnJson["returnjsondata"] = JObject.Parse(JSONString);

                        MyIni.Write("Servis", "ConnectionTime", DateTime.Now.ToShortDateString());


                        return returnJson.ToString(); ;
                    }
                    else if (isok == 0)
                    {

                        // No terminal holds this device yet, so the first TIP 50 row with an empty
                        // CIHAZ is offered. Its licence is checked before it is claimed, so an
                        // expired or closed free terminal comes back as error-107 or error-108
                        // without being assigned.
                        JObject rss2 = JObject.Parse(json);
                        foreach (var m in rss2["Table"])
                        {
                            if (m["CIHAZ"].ToString().Equals("") && m["TIP"].ToString().Equals("50") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                            {

                                dataset1.Tables[0].Rows[0]["TERMINAL_SERINO"] = m["SERINO"].ToString();
                                dataset1.Tables[0].Rows[0]["TERMINAL"] = m["CIHAZ"].ToString();
                                dataset1.Tables[0].Rows[0]["CIHAZACIKLAMASI"] = m["EX1"].ToString();

                                isok2 = 1;
                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                dataset1.Tables[0].Rows[0]["TERMINAL_LISANS"] = bytearray[0];
                                if (bytearray[1] == "suredoldu")
                                {
                                    data = "Terminal Lisansı Süre Doldu" + Environment.NewLine + bytearray[0];
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-107";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    data = "Terminal Lisansı Kapalı Yada Yok" + Environment.NewLine + m["KAPAMANEDEN"].ToString();
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-108";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }

                                // Claims the terminal by writing the device text into CIHAZ
                                // through apiReadWrite. A response containing Queryerror is
                                // returned as error-109, with that response as returndata.
                                string buQuery = "UPDATE Lisans_database..LISANS SET CIHAZ='" + SqlEscape(domainName + clientName + username) + "' WHERE ID='" + m["ID"].ToString() + "'; ";
                                string gelencevap = GlobalClass.apiReadWrite(buQuery);
                                if (gelencevap.IndexOf("Queryerror") > -1)
                                {
                                    data = gelencevap;
                                    string JSONString = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                    returnJson["controlkey"] = "error-109";
                                    returnJson["returndata"] = data;
                                    returnJson["returnjsondata"] = JObject.Parse(JSONString);
                                    return returnJson.ToString();
                                }

                                string JSONString_ = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                                returnJson["controlkey"] = "terminalok";
                                returnJson["returndata"] = "";

                                // The claimed terminal's SERINO becomes the reply serial. On later
                                // starts the same device text matches the owned-terminal pass
                                // above.
                                returnJson["serial"] = m["SERINO"].ToString();
                                returnJson["returnjsondata"] = JObject.Parse(JSONString_);
                                MyIni.Write("Servis", "ConnectionTime", DateTime.Now.ToShortDateString());
                                return returnJson.ToString(); ;
                            }
                        }

                        // With neither an owned nor a free terminal, the reply is still controlkey
                        // ok with the dataset, and the connection time is saved as on success.
                        if (isok2 == 0)
                        {

                            string JSONString_ = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                            returnJson["controlkey"] = "ok";
                            returnJson["returndata"] = data;
                            returnJson["returnjsondata"] = JObject.Parse(JSONString_);

                            MyIni.Write("Servis", "ConnectionTime", DateTime.Now.ToShortDateString());
                            return returnJson.ToString(); ;
                        }
                    }
                }

                //Metodalr
                if (key_.Equals("METGET"))
                {
                    
                    // METGET returns its own shape without touching dataset1: licence state,
                    // company fields, lists of modules, users and terminals, and start and end
                    // dates. Without the licence file, every field stays an empty string.
                    UygulamaNo = jsonObject["uygulamano"].ToString();
                    uygulamaVersiyonu = jsonObject["versiyon"].ToString();



                    // All keys are created up front as empty strings, so the client always sees
                    // the same field set. Firma, Moduller, Kullanicilar and Terminaller are filled
                    // only when a matching TIP 20 row is found below.
                    JObject returnJson2 = new JObject();
                    returnJson2["Lisans"] = "";
                    returnJson2["Mesaj"] = "";
                    returnJson2["Firma"] = "";
                    returnJson2["BaşlangıcTarihi"] = "";
                    returnJson2["BitisTarihi"] = "";
                    returnJson2["RemBitisTarihi"] = "";

                    returnJson2["Moduller"] = "";
                    returnJson2["Kullanicilar"] = "";
                    returnJson2["Terminaller"] = "";

                    JObject returnJson2_ = new JObject();
                    returnJson2_["UNVAN"] = "";
                    returnJson2_["YETKILI"] = "";
                    returnJson2_["VERGINO"] = "";
                    returnJson2_["VERGIDAIRESI"] = "";
                    returnJson2_["TEL"] = "";
                    returnJson2_["GSM"] = "";
                    returnJson2_["EMAIL"] = "";
                    returnJson2_["IL"] = "";
                    returnJson2_["ILCE"] = "";
                    returnJson2_["ADRES"] = "";

                    //Modulleri aktarıyoruz
                    JArray returnJson2_Modul = new JArray();
                    JArray returnJson2_Kullanıcı = new JArray();
                    JArray returnJson2_Terminal = new JArray();

                    
                    


                    string UygulamaID = "";

                    string line5 = "";
                    string servisName = "";

                    line5 = MyIni.Read("LisansServerName", "value");
                    servisName = line5;
                    string json2 = "";




                    if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                    {
                        string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                        json2 = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                        JObject rss = JObject.Parse(json2);


                        // Same service lookup as in the start flow: the last TIP 10 row whose ACK
                        // equals the configured service name gives UygulamaID.
                        foreach (var m in rss["Table"])
                        {

                            if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(servisName))
                            {
                                UygulamaID = m["ID"].ToString();
                            }
                        }




                        // versiyonNo picks which TIP 20 row supplies the dates and licence state.
                        // If the client's version is unknown it stays empty, and only a TIP 20 row
                        // with an empty VERSIYON_NO can match.
                        foreach (var m in rss["Table8"])
                        {
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["ACIKLAMA"].ToString().Replace(" ", "").Trim().Equals(uygulamaVersiyonu))
                            {
                                versiyonNo = m["NO"].ToString();
                            }

                        }


                        // Company fields come from Table2, with the last row winning.
                        foreach (var m in rss["Table2"])
                        {
                            returnJson2_["UNVAN"] = m["UNVAN"].ToString();
                            returnJson2_["YETKILI"] = m["YETKILI"].ToString();
                            returnJson2_["VERGINO"] = m["VERGINO"].ToString();
                            returnJson2_["VERGIDAIRESI"] = m["VERGIDAIRESI"].ToString();
                            returnJson2_["TEL"] = m["TEL"].ToString();
                            returnJson2_["GSM"] = m["GSM"].ToString();
                            returnJson2_["EMAIL"] = m["EMAIL"].ToString();
                            returnJson2_["IL"] = m["IL"].ToString();
                            returnJson2_["ILCE"] = m["ILCE"].ToString();
                            returnJson2_["ADRES"] = m["ADRES"].ToString();
                        }
                        // One pass over Table sorts rows by TIP: 50 terminals, 40 users, 30
                        // modules, 70 for the remote end date and 20 for the app itself. Each list
                        // entry starts with Lisans var and switches to yok, with a message, when
                        // lisansayarla reports suredoldu or kapali.
                        foreach (var m in rss["Table"])
                        {
                            //TERMİNAL

                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["TIP"].ToString().Equals("50") && m["GRUP_ID"].ToString().Equals(UygulamaID))
                            {

                                JObject returnJson2_Terminal_Bilgi = new JObject();
                                returnJson2_Terminal_Bilgi.Add("SERINO", m["SERINO"].ToString());
                                returnJson2_Terminal_Bilgi.Add("ACIKLAMA", m["ACK"].ToString());
                                returnJson2_Terminal_Bilgi.Add("CIHAZ", m["CIHAZ"].ToString());
                                returnJson2_Terminal_Bilgi.Add("CIHAZACIKLAMASI", m["EX1"].ToString());

                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                returnJson2_Terminal_Bilgi.Add("Lisans", "var");
                                returnJson2_Terminal_Bilgi.Add("Mesaj", "");
                                if (bytearray[1] == "suredoldu")
                                {
                                    returnJson2_Terminal_Bilgi["Lisans"] = "yok";
                                    returnJson2_Terminal_Bilgi["Mesaj"] = "Lisans süre doldu";
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    returnJson2_Terminal_Bilgi["Lisans"] = "yok";
                                    returnJson2_Terminal_Bilgi["Mesaj"] = "Lisans kapalı yada yok";
                                    
                                }

                                returnJson2_Terminal.Add(returnJson2_Terminal_Bilgi);
                            }

                            //KULLANICILARI CEKIYORUZ
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["TIP"].ToString().Equals("40") && m["GRUP_ID"].ToString().Equals(UygulamaID))
                            {

                                JObject returnJson2_Kullanici_Bilgi = new JObject();

                                returnJson2_Kullanici_Bilgi.Add("SERINO", m["SERINO"].ToString());
                                returnJson2_Kullanici_Bilgi.Add("ACIKLAMA", m["ACK"].ToString());
                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                returnJson2_Kullanici_Bilgi.Add("Lisans", "var");
                                returnJson2_Kullanici_Bilgi.Add("Mesaj", "");

                                if (bytearray[1] == "suredoldu")
                                {
                                    returnJson2_Kullanici_Bilgi["Lisans"] = "yok";
                                    returnJson2_Kullanici_Bilgi["Mesaj"] = "Lisans süre doldu";
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    returnJson2_Kullanici_Bilgi["Lisans"] = "yok";
                                    returnJson2_Kullanici_Bilgi["Mesaj"] = "Lisans kapalı yada yok";

                                }

                                returnJson2_Kullanıcı.Add(returnJson2_Kullanici_Bilgi);
                            }

                            //MODULLERİ CEKIYORUZ
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["TIP"].ToString().Equals("30") && m["GRUP_ID"].ToString().Equals(UygulamaID))
                            {

                                JObject returnJson2_Modul_Bilgi = new JObject();

                                returnJson2_Modul_Bilgi.Add("SERINO", m["SERINO"].ToString());
                                // ACK is read as "(number)text": "(12)Reports" splits on ')' into
                                // "(12" and "Reports", giving NO 12 and ACIKLAMA Reports. An ACK
                                // without ')' makes modulBilgi[1] throw, which ends the request in
                                // the catch block.
                                string[] modulBilgi = m["ACK"].ToString().Split(')');
                                returnJson2_Modul_Bilgi.Add("NO", modulBilgi[0].Replace("(", ""));
                                returnJson2_Modul_Bilgi.Add("ACIKLAMA", modulBilgi[1]);


                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                returnJson2_Modul_Bilgi.Add("Lisans", "var");
                                returnJson2_Modul_Bilgi.Add("Mesaj", "");


                                if (bytearray[1] == "suredoldu")
                                {
                                    returnJson2_Modul_Bilgi["Lisans"] = "yok";
                                    returnJson2_Modul_Bilgi["Mesaj"] = "Lisans süre doldu";
                                }
                                if (bytearray[1] == "kapali")
                                {
                                    returnJson2_Modul_Bilgi["Lisans"] = "yok";
                                    returnJson2_Modul_Bilgi["Mesaj"] = "Lisans kapalı yada yok";

                                }

                                returnJson2_Modul.Add(returnJson2_Modul_Bilgi);
                            }

                            // TIP 70 rows only set RemBitisTarihi, and only for the demo, sureli
                            // or Bayi Seti statuses while their end date is today or later;
                            // otherwise the field stays empty.
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["TIP"].ToString().Equals("70") && m["GRUP_ID"].ToString().Equals(UygulamaID))
                            {
                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                if (bytearray[1] == "demo" || bytearray[1] == "sureli" || bytearray[1] == "Bayi Seti")
                                {
                                    DateTime myDate2 = Convert.ToDateTime(m["TARIH"].ToString());
                                    // The end date is TARIH plus SURE days, rebuilt as a
                                    // day.month.year 23:59:59 string and parsed again.
                                    // Convert.ToDateTime uses the current culture, so that culture
                                    // must read the day first.
                                    DateTime dd2 = Convert.ToDateTime(myDate2.AddDays(Convert.ToInt32(m["SURE"].ToString())).Day.ToString("00") + "." + myDate2.AddDays(Convert.ToInt32(m["SURE"].ToString())).Month.ToString("00") + "." + myDate2.AddDays(Convert.ToInt32(m["SURE"].ToString())).Year.ToString() + " 23:59:59");

                                    DateTime dd = Convert.ToDateTime(DateTime.Now.Day.ToString("00") + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString() + " 23:59:59");


                                    // Packing the year, two-digit month and two-digit day into one
                                    // number keeps numeric order equal to calendar order, so the
                                    // >= test means the end day is today or later.
                                    long lyd = Convert.ToInt64(dd2.Year.ToString() + dd2.Month.ToString("00") + dd2.Day.ToString("00"));
                                    long tarihutc = Convert.ToInt64(dd.Year.ToString() + dd.Month.ToString("00") + dd.Day.ToString("00"));

                                    if (lyd >= tarihutc)
                                    {
                                        returnJson2["RemBitisTarihi"] = dd2.ToShortDateString();
                                    }
                                }


                            }







                            //UYGULAMA BİLGİLERİ
                            if (m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["TIP"].ToString().Equals("20") && m["VERSIYON_NO"].ToString().Equals(versiyonNo) && m["GRUP_ID"].ToString().Equals(UygulamaID))
                            {
                                // The matching TIP 20 row attaches the company object and the
                                // three lists. It also sets the start date, the end date (TARIH
                                // plus SURE days) and the licence state.
                                returnJson2["Firma"] = returnJson2_;
                                returnJson2["Moduller"] = returnJson2_Modul;
                                returnJson2["Kullanicilar"] = returnJson2_Kullanıcı;
                                returnJson2["Terminaller"] = returnJson2_Terminal;
                                returnJson2["BaşlangıcTarihi"] = m["TARIH"].ToString();

                                DateTime myDate = Convert.ToDateTime(m["TARIH"].ToString());
                                DateTime dd = Convert.ToDateTime(myDate.AddDays(Convert.ToInt32(m["SURE"].ToString())).Day.ToString("00") + "." + myDate.AddDays(Convert.ToInt32(m["SURE"].ToString())).Month.ToString("00") + "." + myDate.AddDays(Convert.ToInt32(m["SURE"].ToString())).Year.ToString() + " 23:59:59");
                                returnJson2["BitisTarihi"] = dd.ToShortDateString();

                                string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());
                                // Lisans is var unless lisansayarla reports suredoldu or kapali;
                                // any other status, such as demo, leaves it var.
                                returnJson2["Lisans"] = "var";

                                
                                    if (bytearray[1] == "suredoldu")
                                    {
                                        returnJson2["Lisans"] = "yok";
                                        returnJson2["Mesaj"] = "Lisans süre doldu";
                                    }
                                    if (bytearray[1] == "kapali")
                                    {
                                        returnJson2["Lisans"] = "yok";
                                        returnJson2["Mesaj"] = "Lisans kapalı yada yok";
                                    }


                            }

                        }


                    }

                    return returnJson2.ToString();
                }




                // Sends the requested file whole in one binary frame, with no .exe appended to the
                // name, then falls through to the generic reply, so the client gets the bytes
                // before the JSON. A name outside the update folder or a missing file sends no
                // binary frame.
                if (key_.Equals("appdownload"))
                {

                    key = jsonObject["controlkey"].ToString();
                    serial = jsonObject["serial"].ToString();
                    clientName = jsonObject["clientName"].ToString() + " ";
                    domainName = jsonObject["domainName"].ToString() + " ";
                    username = jsonObject["username"].ToString() + " ";

                    UygulamaNo = jsonObject["uygulamano"].ToString();
                    uygulamaVersiyonu = jsonObject["versiyon"].ToString();
                    downloadFilename = jsonObject["downloadfilename"].ToString();


                    string downloadPath = UpdateFolderPath(localklasor, downloadFilename);
                    if (downloadPath != null && File.Exists(downloadPath))
                    {
                        byte[] readarray = null;
                        readarray = File.ReadAllBytes(downloadPath);
                        session.Send(readarray, 0, readarray.Length);
                    }
                }

                // Generic reply for appdownload and any controlkey not handled above: an empty
                // controlkey and the current contents of dataset1. Those contents may still hold
                // tables from an earlier start request by any session.
                JSONString__ = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                returnJson["controlkey"] = "";
                returnJson["returndata"] = "";
                returnJson["returnjsondata"] = JObject.Parse(JSONString__);
                return returnJson.ToString(); ;
            }
            catch (Exception ex)
            {
                // Grace period: the days left are computed from Servis/ConnectionTime, the date of
                // the last successful start. If that value is missing or does not parse,
                // DateTime.Parse throws here and the exception leaves GetLisans.
                LogCLass_.Log("GetLisansError", ex.Message + Environment.NewLine + ex.StackTrace.ToString());

                string servisConnectionTime = MyIni.Read("Servis", "ConnectionTime");

                DateTime myDate2 = DateTime.Parse(servisConnectionTime);
                // dd2 is the last connection date plus 5 days and dd is today, both at 23:59:59,
                // so the difference is in whole days. A connection 3 days ago gives 2; one 7 days
                // ago gives -2.
                DateTime dd2 = Convert.ToDateTime(myDate2.AddDays(5).Day.ToString("00") + "." + myDate2.AddDays(5).Month.ToString("00") + "." + myDate2.AddDays(5).Year.ToString() + " 23:59:59");
                DateTime dd = Convert.ToDateTime(DateTime.Now.Day.ToString("00") + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString() + " 23:59:59");
                int dateCompareResult = (int)(dd2 - dd).TotalDays;

                // This is still empty unless the exception came after the generic reply was
                // serialized. Serializing here gives the reply whatever dataset1 held when the
                // failure occurred.
                if (JSONString__.Equals(""))
                {
                    JSONString__ = JsonConvert.SerializeObject(dataset1, Formatting.Indented);
                }

                // Both branches return terminalok with the day count in returndata and an empty
                // serial. A negative count means more than five days have passed since the last
                // recorded connection.
                if (dateCompareResult > -1)
                {
                    returnJson["controlkey"] = "terminalok";
                    returnJson["returndata"] = dateCompareResult.ToString() + " Gün Sonra Programa Giriş Yapılamayacaktır.";
                    returnJson["serial"] = "";

                    returnJson["returnjsondata"] = JObject.Parse(JSONString__);
                    return returnJson.ToString();

                }
                if (dateCompareResult < 0)
                {
                    returnJson["controlkey"] = "terminalok";
                    returnJson["returndata"] = dateCompareResult.ToString() + " Gün Sonra Programa Giriş Yapılamayacaktır.";
                    returnJson["serial"] = "";

                    returnJson["returnjsondata"] = JObject.Parse(JSONString__);
                    return returnJson.ToString();

                }



                returnJson["controlkey"] = "error-111";
                returnJson["returndata"] = ex.Message;
                returnJson["returnjsondata"] = "";
                return returnJson.ToString(); ;
            }

        }




        /// <summary>
        /// Adds the Update table with one row for the newest version of this app. When that version
        /// is higher than the client's, it sets UPDATE to 1 and, in most cases, starts a background
        /// download of the new executable. Errors inside the main try are logged, leaving the table
        /// with or without its row.
        /// </summary>
        public void GEtUpdate(string CIHAZ_, string SERINO_, string UygulamaNo_, string Versiyon_, WebSocketSession session)
        {
            LogCLass_.Log("GEtUpdate", "");
            dataset1.Tables.Add();
            dataset1.Tables[dataset1.Tables.Count - 1].TableName = "Update";
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("UYGULAMAADI");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("UPDATE");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("VERSIYON");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("URL");
            DataRow dr_;

            string UygulamaID = "";
            string servisName = MyIni.Read("LisansServerName", "value");

            // Both versions default to 0.0, and a string that fails to parse keeps that default.
            // An unparsed new version therefore never triggers an update, while an unparsed client
            // version counts as 0.0.
            Version yeniVersiyon = new Version();
            string EX2_ = "";

            Version uygulamaVersiyonu = new Version();
            try
            {
                // System.Version needs at least major.minor, so a bare "5" becomes "5.0". Anything
                // that still fails, such as letters, keeps the default.
                uygulamaVersiyonu = new Version(Versiyon_.Contains(".") ? Versiyon_ : Versiyon_ + ".0");
            }
            catch (Exception)
            {

            }
            string LINK_ = "";
            string ADI_ = "";

            try
            {
                string json = "";





        if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                {
                    string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                    json = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                    JObject rss = JObject.Parse(json);

                    // Same service lookup as elsewhere: the last TIP 10 row whose ACK matches the
                    // configured service name supplies UygulamaID.
                    foreach (var m in rss["Table"])
                    {

                        if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(servisName))
                        {
                            UygulamaID = m["ID"].ToString();
                        }

                    }
                    // EX2 of the TIP 20 row for this app and group holds the newest version
                    // string; with several matches the last one wins.
                    foreach (var m in rss["Table"])
                    {
                        if (m["TIP"].ToString().Equals("20") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo_) && m["GRUP_ID"].ToString().Equals(UygulamaID))
                        {
                            try
                            {
                                EX2_ = m["EX2"].ToString();
                                yeniVersiyon = new Version(EX2_.Contains(".") ? EX2_ : EX2_ + ".0");
                            }
                            catch (Exception)
                            {

                            }

                        }
                    }

                    // The Table4 row keyed by the app number gives the download base in LINK and
                    // the file-name prefix in ADI; the last match wins.
                    foreach (var m in rss["Table4"])
                    {

                        if (m["ID"].ToString().Equals(UygulamaNo_))
                        {
                            try
                            {
                                LINK_ = m["LINK"].ToString();
                                ADI_ = m["ADI"].ToString();


                            }
                            catch (Exception)
                            {

                            }

                        }
                    }



                }



                // The row is added even without a licence file, holding an empty name, version and
                // URL with UPDATE 0.
                dr_ = dataset1.Tables[dataset1.Tables.Count - 1].NewRow();
                dr_["UYGULAMAADI"] = ADI_;
                dr_["UPDATE"] = "0";
                dr_["VERSIYON"] = EX2_;
                dr_["URL"] = LINK_;
                
                dataset1.Tables[dataset1.Tables.Count - 1].Rows.Add(dr_);

                // Example: client versiyon "2.0" and EX2 "2.1" give 2.1 > 2.0, so UPDATE becomes 1
                // and, with ADI "App", the download is named App_2.1. The values yok and hayır,
                // compared in lower case, mark the update as available without downloading it.
                if (yeniVersiyon > uygulamaVersiyonu)
                {
                    dataset1.Tables[dataset1.Tables.Count - 1].Rows[0]["UPDATE"] = "1";

                    if (EX2_.ToLower().Equals("yok"))
                    {

                    }
                    else if (EX2_.ToLower().Equals(""))
                    {


                    }
                    else if (EX2_.ToLower().Equals("hayır"))
                    {

                    }
                    else
                    {
                        // The flag is raised before the download starts and lowered in the
                        // completion handler, whatever the outcome.
                        netdownloadlfag = 1;
                        UpdateDownload(LINK_, ADI_ + "_" + EX2_, session);

                    }
                }

            }
            catch (Exception ex)
            {
                LogCLass_.Log("GEtUpdate", ex.ToString());
            }


        }

        /// <summary>
        /// Starts an asynchronous download of link/&lt;downloadFilename&gt;.exe into the update
        /// folder as a .tmp file and returns without waiting. On success, the completion handler
        /// replaces the .exe of the same name with it.
        /// </summary>
        public void UpdateDownload(string link, string downloadFilename, WebSocketSession session)
        {
            LogCLass_.Log("UpdateDownload", "");
                string url = link;
                WebClient client = null;





                try
                {

                // A file named local in the startup folder switches the host part of the link to
                // another server before the request is built.
                if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\local"))
                {
                    url = url.Replace("updates.example", "192.168.1.204:55");
                }
                client = new WebClient();
                client.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
                // Downloading to .tmp and renaming only on success keeps a partly downloaded file
                // from appearing under the .exe name that SendUpdateData serves.
                client.DownloadFileAsync(new Uri(url + "/" + downloadFilename + ".exe"), localklasor + "\\" + downloadFilename + ".tmp");
                    client.DownloadProgressChanged += (s, e) =>
                    {
                    };
                    // On completion the flag is cleared and the client disposed first. On an error
                    // the .tmp file is left in place and nothing is renamed.
                    client.DownloadFileCompleted += (s, e) =>
                    {
                        netdownloadlfag = 0;
                        client.Dispose();
                        if (e.Error != null)
                        {
                            LogCLass_.Log("UpdateDownload", e.Error.ToString());
                            return;
                        }
                        // The old .exe is deleted first because File.Move fails when the target
                        // exists. Errors in either step are ignored, so a locked .exe leaves the
                        // new file sitting as .tmp.
                        try
                        {
                            File.Delete(localklasor + "\\" + downloadFilename + ".exe");

                        }
                        catch
                        {


                        }
                        try
                        {
                            File.Move(localklasor + "\\" + downloadFilename + ".tmp", localklasor + "\\" + downloadFilename + ".exe");

                        }
                        catch
                        {


                        }
                    };
                }
                catch (Exception ess)
                {
                    // Only failures while starting the download land here; the client is disposed
                    // if it was already created.
                    if (client != null)
                    {
                        client.Dispose();
                    }
                    LogCLass_.Log("UpdateDownload", ess.ToString());
                }



        }


        /// <summary>
        /// Appends a Modul table to dataset1 with one row per TIP 30 module of this app and service
        /// group. NO and ACIKLAMA come from an ACK of the form "(number)text", and AKTIF is "false"
        /// when lisansayarla reports suredoldu or kapali, otherwise "true". Any error is swallowed,
        /// leaving the rows added before it.
        /// </summary>
        public void ModulListesi(string UygulamaNo)
        {
            dataset1.Tables.Add();
            dataset1.Tables[dataset1.Tables.Count - 1].TableName = "Modul";
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("NO");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("ACIKLAMA");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("AKTIF");
            DataRow dr_;
            inifile MyIni = new inifile(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Settings.ini");

            string uygulamaId = "";

            string line = "";
            line = MyIni.Read("LisansServerName", "value");

            try
            {
                string json = "";
                if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                {
                    string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                    json = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                    JObject rss = JObject.Parse(json);

                    foreach (var m in rss["Table"])
                    {

                        if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(line))
                        {
                            uygulamaId = m["ID"].ToString();
                        }

                    }
                    foreach (var m in rss["Table"])
                    {
                        if (m["TIP"].ToString().Equals("30") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                        {
                            string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());

                            string modulAc = "true";

                            if (bytearray[1] == "suredoldu")
                            {

                                modulAc = "false";
                            }
                            if (bytearray[1] == "kapali")
                            {

                                modulAc = "false";

                            }



                            // An ACK without ')' makes index 1 throw. Because the catch sits
                            // outside the loop, every module after it is skipped as well.
                            string modulNo = m["ACK"].ToString().Split(')')[0].Replace("(", "");
                            string modulAciklama = m["ACK"].ToString().Split(')')[1];


                            dr_ = dataset1.Tables[dataset1.Tables.Count - 1].NewRow();

                            dr_["NO"] = modulNo;
                            dr_["ACIKLAMA"] = modulAciklama;
                            dr_["AKTIF"] = modulAc;

                            dataset1.Tables[dataset1.Tables.Count - 1].Rows.Add(dr_);
                        }
                    }



                }



            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Appends a Kullanici table with the ACK text of each TIP 40 user row for this app and
        /// service group. AKTIF is true or false from its licence status, as in ModulListesi.
        /// Errors are swallowed silently.
        /// </summary>
        public void KullaniciListesi(string UygulamaNo)
        {
            dataset1.Tables.Add();
            dataset1.Tables[dataset1.Tables.Count - 1].TableName = "Kullanici";
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("ACIKLAMA");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("AKTIF");
            DataRow dr_;
            inifile MyIni = new inifile(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Settings.ini");

            string uygulamaId = "";

            string line = "";
            line = MyIni.Read("LisansServerName", "value");

            try
            {
                string json = "";
                if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                {
                    string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                    json = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                    JObject rss = JObject.Parse(json);

                    foreach (var m in rss["Table"])
                    {

                        if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(line))
                        {
                            uygulamaId = m["ID"].ToString();
                        }

                    }
                    foreach (var m in rss["Table"])
                    {
                        if (m["TIP"].ToString().Equals("40") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                        {
                            string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());

                            string modulAc = "true";

                            if (bytearray[1] == "suredoldu")
                            {

                                modulAc = "false";
                            }
                            if (bytearray[1] == "kapali")
                            {

                                modulAc = "false";

                            }






                            dr_ = dataset1.Tables[dataset1.Tables.Count - 1].NewRow();

                            dr_["ACIKLAMA"] = m["ACK"].ToString();
                            dr_["AKTIF"] = modulAc;

                            dataset1.Tables[dataset1.Tables.Count - 1].Rows.Add(dr_);
                        }
                    }



                }



            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Appends a Terminal table with SERINO, ACK and AKTIF for every TIP 50 terminal row of
        /// this app and service group. It lists both owned and free terminals; it does not pick one
        /// for this device.
        /// </summary>
        public void TerminalListesi(string UygulamaNo)
        {

            dataset1.Tables.Add();
            dataset1.Tables[dataset1.Tables.Count - 1].TableName = "Terminal";
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("SERINO");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("ACIKLAMA");
            dataset1.Tables[dataset1.Tables.Count - 1].Columns.Add("AKTIF");
            DataRow dr_;
            inifile MyIni = new inifile(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Settings.ini");

            string uygulamaId = "";

            string line3 = "";
            line3 = MyIni.Read("LisansServerName", "value");

            try
            {
                string json = "";
                if (File.Exists(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\Lisans.solretor"))
                {
                    string ss = File.ReadAllText(Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                    json = SirelemeClass.Sifrecoz(ss, "LICENSE_FILE_KEY", SirelemeClass.Algorithm.X3DES, SirelemeClass.EncodingType.Base64String);
                    JObject rss = JObject.Parse(json);

                    foreach (var m in rss["Table"])
                    {

                        if (m["TIP"].ToString().Equals("10") && m["ACK"].ToString().Equals(line3))
                        {
                            uygulamaId = m["ID"].ToString();
                        }

                    }
                    foreach (var m in rss["Table"])
                    {
                        if (m["TIP"].ToString().Equals("50") && m["UYGULAMA_ID"].ToString().Equals(UygulamaNo) && m["GRUP_ID"].ToString().Equals(uygulamaId))
                        {
                            string[] bytearray = GlobalClass.lisansayarla(m["LISANS"].ToString(), m["SURE"].ToString(), m["TARIH"].ToString());

                            string modulAc = "true";

                            if (bytearray[1] == "suredoldu")
                            {

                                modulAc = "false";
                            }
                            if (bytearray[1] == "kapali")
                            {

                                modulAc = "false";

                            }






                            dr_ = dataset1.Tables[dataset1.Tables.Count - 1].NewRow();

                            dr_["SERINO"] = m["SERINO"].ToString();
                            dr_["ACIKLAMA"] = m["ACK"].ToString();
                            dr_["AKTIF"] = modulAc;

                            dataset1.Tables[dataset1.Tables.Count - 1].Rows.Add(dr_);
                        }
                    }



                }



            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Set to 1 by GEtUpdate just before a download starts and back to 0 when UpdateDownload's
        /// completion handler runs. It is public, so other code can see whether a download is under
        /// way.
        /// </summary>
        public int netdownloadlfag = 0;

    }
}

/*
 * Holds process-wide static state shared by the service and its forms, such as the license API
 * address, dealer and license identifiers, and the selected service and terminal. lisansayarla
 * turns a license mode, a day count and a start date into a display text and a status code.
 * apiReadWrite pings the license host, AES-encrypts a query with SirelemeClass, posts it over
 * HTTPS and returns the decrypted reply, or a text starting with "ApiError-". generateUser and its
 * helpers build random user names from the Random instance kept in rnd.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Net;
using SolretorCryptLibrary;

namespace TorlaRia
{
    public class GlobalClass
    {
        public static string readservisname = "";
        public static string musteriverginumarasi = "";

        public static string GenelData { get; set; }

        /// <summary>
        /// LisansClass.lisansurl sets this value, and apiReadWrite returns an error while it is
        /// empty.
        /// </summary>
        public static string apiurl_value = "";

        public static string BAYI_ID = "0";
        public static string ALTBAYI_ID = "0";
        public static string BAYI_UNVAN = "";

        public static string musterilisansid = "";
        public static string reglisansanahtar = "";

        public static bool servislisans = false;
        public static string servislisans_aciklama = "Bulunamadı";

        public static string LisansData = "";

        public static string secilenservis = "";

        public static string servislisansid = "";

        public static string secilenterminalid = "";

        public static string secilenterminaladi = "";

        /// <summary>
        /// Returns three strings: [0] a Turkish display text, [1] a status code (kapali, lisansli,
        /// demo, sureli, suredoldu or Bayi Seti) and [2], which stays "0". Unparsable arguments
        /// fall back to mode 0, zero days and the current time. A mode outside 0 to 4 leaves the
        /// default { "", "0", "0" }.
        /// </summary>
        public static string[] lisansayarla(string lisans, string sure,string tarih)
        {
            string[] str = new string[3] { "", "0", "0" };
            int lismod = 0;
            int sureGun = 0;
            DateTime baslangicTarihi =DateTime.Now;
            try { lismod = int.Parse(lisans); } catch { }
            try { sureGun = int.Parse(sure); } catch { }
            try { baslangicTarihi = Convert.ToDateTime(tarih); } catch { }
            if (lismod == 0) { str[0] = "Kapalı"; str[1] = "kapali"; }
            if (lismod == 1) { str[0] = "Lisanslı"; str[1] = "lisansli"; }
            if (lismod == 2)
            {
                // The end date and today are both rebuilt as day.month.year 23:59:59 text and
                // parsed back with the current culture, so their difference counts whole calendar
                // days. For example, a start of 01.03 with sure 10 ends 11.03 23:59:59; on 09.03
                // days is 2, giving "2 Gün Kaldı".
                var date1 = Convert.ToDateTime(baslangicTarihi.AddDays(sureGun).Day.ToString("00") + "." + baslangicTarihi.AddDays(sureGun).Month.ToString("00") + "." + baslangicTarihi.AddDays(sureGun).Year.ToString() + " 23:59:59");
                var date2 = Convert.ToDateTime(DateTime.Now.Day.ToString("00") + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString() + " 23:59:59");
                var totalDays = (date1 - date2).TotalDays;
                int days = (int)totalDays;
                // A license that ends today counts as expired (days 0). A negative count is shown
                // without its sign, so -3 reads "3 Gün Önce Doldu".
                if (days == 0) { str[0] = "Demo Süresi Doldu"; str[1] = "suredoldu"; }
                if (days > 0) { str[0] = "Demo Süresi: " + days.ToString() + " Gün Kaldı"; str[1] = "demo"; }
                if (days < 0) { str[0] = "Demo Süresi: " + days.ToString().Replace("-", "") + " Gün Önce Doldu"; str[1] = "suredoldu"; }
            }
            // Mode 3 uses the same day arithmetic as mode 2, but it reports sureli instead of demo
            // while time remains.
            if (lismod == 3)
            {
                var date1 = Convert.ToDateTime(baslangicTarihi.AddDays(sureGun).Day.ToString("00") + "." + baslangicTarihi.AddDays(sureGun).Month.ToString("00") + "." + baslangicTarihi.AddDays(sureGun).Year.ToString() + " 23:59:59");
                var date2 = Convert.ToDateTime(DateTime.Now.Day.ToString("00") + "." + DateTime.Now.Month.ToString("00") + "." + DateTime.Now.Year.ToString() + " 23:59:59");
                var totalDays = (date1 - date2).TotalDays;
                int days = (int)totalDays;
                if (days == 0) { str[0] = "Kullanım Süresi Doldu"; str[1] = "suredoldu"; }
                if (days > 0) { str[0] = "Kullanım Süresi: " + days.ToString() + " Gün Kaldı"; str[1] = "sureli"; }
                if (days < 0) { str[0] = "Kullanım Süresi: " + days.ToString().Replace("-", "") + " Gün Önce Doldu"; str[1] = "suredoldu"; }
            }
            if (lismod == 4) { str[0] = "Bayi Seti"; str[1] = "Bayi Seti"; }


            return str;
        }

        /// <summary>
        /// Returns the decrypted reply text. It returns a string starting with "ApiError-" instead
        /// when no URL is set, when the host does not answer a ping, or when the request, the
        /// decryption or the JSON check throws.
        /// </summary>
        public static string apiReadWrite(string query)
        {
            string apiReadWrite_ = "";
            if (apiurl_value.Equals("")) { return "ApiError- Url Gerekli"; }
            string apiurladdress = "";
            // The configured URL is always switched to https, and only its host is pinged. A
            // failed ping ends the call before any request is sent.
            string httpsUrl = apiurl_value.Replace("http://", "https://");
            Ping ping1 = new Ping();
            Uri myUri1 = new Uri(httpsUrl);
            PingReply reply1 = ping1.Send(myUri1.Host);
            if (reply1.Status == IPStatus.Success)
            {
                apiurladdress = httpsUrl;
            }
            if (apiurladdress.Equals("")) { return "ApiError- Lisans Sistemi Cevap Vermiyor"; }

            try
            {
                // The query is sent AES-encrypted and Base64-encoded as the value of an unnamed
                // form field, with a body of "=" followed by the cipher text. It goes to the fixed
                // path /api/SolretorRestApi under the pinged address.
                string _cs2 = SolretorCryptLibrary.SirelemeClass.Sifrele(query, "LISANS_API_KEY_PLACEHOLDER", SolretorCryptLibrary.SirelemeClass.Algorithm.AES, SolretorCryptLibrary.SirelemeClass.EncodingType.Base64);
                WebClient client = new WebClient();
                // These ServicePointManager settings are process-wide, so every later request in
                // the process is forced to TLS 1.2.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string _data0 = "=" + _cs2;
                string result = client.UploadString(apiurladdress + "/api/SolretorRestApi", "POST", _data0);
                // Surrounding double quotes are trimmed from the reply before it is decrypted.
                result = result.ToString().Trim(new char[] { '\"' });
                apiReadWrite_ = SolretorCryptLibrary.SirelemeClass.Sifrecoz(result.ToString(),"LISANS_API_KEY_PLACEHOLDER",SolretorCryptLibrary.SirelemeClass.Algorithm.AES, SolretorCryptLibrary.SirelemeClass.EncodingType.Base64); 

                // Parsing serves only as a check: a decrypted reply that is not a JSON object
                // throws and comes back as an ApiError text. The parsed object itself is
                // discarded.
                JObject jObject = JObject.Parse(apiReadWrite_);
            }
            catch (Exception ex)
            {
                return "ApiError- " + ex.ToString();
            }
            return apiReadWrite_;
        }

        /// <summary>
        /// The shared generator is only created in generateUser, so RastgeleSayi and RasteleHarf
        /// need generateUser to have run first.
        /// </summary>
        public static Random rnd;

        /// <summary>
        /// Builds four uppercase letters, a number from 100 to 998 (the upper bound of Next is
        /// exclusive) and three more uppercase letters, e.g. "KQPA512ZTR". Each call replaces rnd
        /// with a new Random.
        /// </summary>
        static public string generateUser(int pLength)
        {
            rnd = new Random();
            StringBuilder resultValue = new StringBuilder();
            resultValue.Append(RasteleHarf(4, false));
            resultValue.Append(rnd.Next(100, 999));
            resultValue.Append(RasteleHarf(3, false));
            return resultValue.ToString();
        }
        static public int RastgeleSayi(int min, int max)
        {
            return rnd.Next(min, max);
        }
        /// <summary>
        /// Returns boyut random letters, A–Z by default or a–z when kucukHarf is true, by picking
        /// character codes 65–90 or 97–122. A boyut of 0 or less gives an empty string.
        /// </summary>
        static public string RasteleHarf(int boyut, bool kucukHarf)
        {

            string s = "";
            int randomValue;
            int ascii = 65;

            if (kucukHarf)
                ascii = 97;

            char harf;

            for (int i = 0; i < boyut; i++)
            {
                randomValue = rnd.Next(ascii, ascii + 26);
                harf = Convert.ToChar(randomValue);
                s += harf.ToString();
            }

            return s;
        }
    }
}

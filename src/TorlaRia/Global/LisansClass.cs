/*
 * Fills GlobalClass.apiurl_value with the license API address. The address is read from the Lsn
 * section of Settings.ini beside the executable and decrypted with SirelemeClass.
 * GlobalClass.apiReadWrite refuses to run while that value is empty.
 */
using SolretorCryptLibrary;
using TorlaRia;
using System.IO;
using System.Windows.Forms;

namespace TorlaRia.Global
{
    public class LisansClass
    {
        public void lisansurl()
        {
            inifile inis = new inifile(Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");
            GlobalClass.apiurl_value = "";
            GlobalClass.apiurl_value = inis.Read("Lsn", "url");
            if (!GlobalClass.apiurl_value.Equals(""))
            {
                GlobalClass.apiurl_value = SirelemeClass.Sifrecoz(GlobalClass.apiurl_value,
                "LISANS_API_KEY_PLACEHOLDER", SirelemeClass.Algorithm.AES, SirelemeClass.EncodingType.Base64);
            }
            // This covers both a missing entry and one that decrypted to an empty string. In
            // either case the default address is used and written back encrypted, together with a
            // default port, so the next run finds it.
            if (GlobalClass.apiurl_value.Length == 0)
            {
                GlobalClass.apiurl_value = "http://lisans.example";
                string sifreliUrl = "";
                sifreliUrl = SirelemeClass.Sifrele(GlobalClass.apiurl_value,
                    "LISANS_API_KEY_PLACEHOLDER", SirelemeClass.Algorithm.AES, SirelemeClass.EncodingType.Base64);
                inis.Write("Lsn", "url", sifreliUrl);
                inis.Write("Lsn", "port", "5555");
            }
        }
    }
}

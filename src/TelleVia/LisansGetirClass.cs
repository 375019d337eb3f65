/*
 * Fetches this customer's license data and records the service-license state in GlobalClass.
 * LisansReadApi first recovers the customer tax number from the encrypted Lisans.solretor cache,
 * then sends a batch of SQL SELECT statements through GlobalClass.apiReadWrite. It re-encrypts the
 * JSON reply into the same cache and stores it in GlobalClass.LisansData. It then scans the
 * license rows for a service license that matches the server name in Settings.ini. Failures return
 * "ApiError" with the reason in the static ErrorStr, and success returns "ok"; lisansurl
 * separately decrypts the API URL from Settings.ini.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TorlaRia;

namespace TelleVia
{
   class LisansGetirClass
    {
        /// <summary>
        /// Key used only by lisansurl to decrypt the stored URL.
        /// </summary>
        private const string CryptKey = "YOUR_CRYPT_KEY";

        /// <summary>
        /// Reason for the most recent "ApiError" from LisansReadApi; it is never cleared on
        /// success, so read it only after a failure.
        /// </summary>
        public static string ErrorStr = "";
        /// <summary>
        /// Reads the [Lsn] url entry and RC2-decrypts it into GlobalClass.apiurl_value, decrypting
        /// only when the entry is non-empty, so a missing entry leaves an empty URL.
        /// </summary>
        public static void lisansurl()
        {
            TorlaRia.inifile ini = new TorlaRia.inifile(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");
            GlobalClass.apiurl_value = "";
            GlobalClass.apiurl_value = ini.Read("Lsn", "url");

            if (!GlobalClass.apiurl_value.Equals(""))
            {
                GlobalClass.apiurl_value = SolretorCryptLibrary.SirelemeClass.Sifrecoz(GlobalClass.apiurl_value, CryptKey, SolretorCryptLibrary.SirelemeClass.Algorithm.RC2, SolretorCryptLibrary.SirelemeClass.EncodingType.ToUTF8);
            }
        }
        public static string LisansReadApi()
        {
            new TorlaRia.Global.LisansClass().lisansurl();
            // If the cache file is missing or cannot be decrypted and parsed, the empty catch
            // swallows the error and musteriverginumarasi keeps whatever value it already had.
            if (File.Exists(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor"))
            {
                try
                {
                    string encrypted_data = File.ReadAllText(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor");
                    string data = SolretorCryptLibrary.SirelemeClass.Sifrecoz(encrypted_data, "LICENSE_FILE_KEY", SolretorCryptLibrary.SirelemeClass.Algorithm.X3DES, SolretorCryptLibrary.SirelemeClass.EncodingType.Base64String);

                    var jdata = JObject.Parse(data);
                    // Each row overwrites the tax number, so the last row of Table2 wins.
                    foreach (var rarray in jdata["Table2"])
                    {
                        GlobalClass.musteriverginumarasi = rarray["VERGINO"].ToString();
                    }

                }
                catch { }
            }

            // Without a tax number the query cannot select a customer, so it stops before
            // contacting the API.
            if (GlobalClass.musteriverginumarasi.Equals(""))
            {
                ErrorStr = "GetLicense: Müşteri Vergi Numarası Bulunamadı";
                return "ApiError";
            }

            GlobalClass.servislisans_aciklama = "";
            GlobalClass.servislisans = false;
            try
            {
                // Single quotes are doubled because the value is embedded inside quoted SQL
                // literals below.
                var vergino = GlobalClass.musteriverginumarasi.Replace("'", "''");
                // Result sets come back as Table, Table1, Table2… in statement order: Table holds
                // the license rows, Table2 the customer row read back on the next start, and
                // Table3 the root license IDs.
                var sql_order = "SELECT LSN.*, UYGULAMA=(SELECT ADI FROM Lisans_database..UYGULAMA WHERE ID=LSN.UYGULAMA_ID), VERSIYON=(SELECT TOP 1 ACIKLAMA FROM Lisans_database..VERSIYON WHERE UYGULAMA_ID=LSN.UYGULAMA_ID AND NO=LSN.VERSIYON_NO), BAYI=(SELECT UNVAN FROM Lisans_database..BAYI WHERE ID=LSN.BAYI_ID), ALTBAYI=(SELECT UNVAN FROM Lisans_database..ALTBAYI WHERE ID=LSN.ALTBAYI_ID) FROM Lisans_database..LISANS LSN WHERE TIP > 0 AND LSN.MUSTERI_ID=(SELECT TOP 1 ID FROM Lisans_database..MUSTERI WHERE VERGINO='" + vergino + "' ORDER BY ID ASC); SELECT UYGULAMA_ID, NO, ACIKLAMA FROM Lisans_database..MODUL; SELECT MUS.*, SEKTOR_ACIKLAMA=(SELECT SEKTOR + '(' + ALTSEKTOR + ')' AS SEKTOR FROM Lisans_database..SEKTOR WHERE ID=MUS.SEKTOR) FROM Lisans_database..MUSTERI MUS WHERE VERGINO='" + vergino + "'; SELECT ID FROM Lisans_database..LISANS WHERE PARENT_ID =0 AND TIP = 0 AND MUSTERI_ID=(SELECT TOP 1 ID FROM Lisans_database..MUSTERI WHERE VERGINO='" + vergino + "'); SELECT ID,TIP,ADI,ACIKLAMA,LINK FROM Lisans_database..UYGULAMA WHERE APFLAG=1; SELECT ID,UNVAN,GSM,KULLANICI,PAROLA FROM Lisans_database..BAYI; SELECT ID,BAYI_ID,UNVAN,GSM,KULLANICI,PAROLA FROM Lisans_database..ALTBAYI; SELECT ID,SEKTOR,ALTSEKTOR,ACIKLAMA FROM Lisans_database..SEKTOR;SELECT UYGULAMA_ID,NO,ACIKLAMA,YENILIK,TARIH FROM Lisans_database..VERSIYON; SELECT ID,KOD,UNVAN,YETKILI,VERGINO,VERGIDAIRESI,TEL,GSM,EMAIL,IL,ILCE,ADRES,WEB,SEKTOR FROM Lisans_database..MUSTERI; SELECT UYGULAMA_ID, NO, ACIKLAMA FROM Lisans_database..MODUL; SELECT PARAM, VALUE FROM Lisans_database..PARAMETRE;";
                var sql_result = GlobalClass.apiReadWrite(sql_order);

                // The API reports failure by embedding "ApiError" in its reply, which is passed
                // through unchanged.
                if (sql_result.Contains("ApiError"))
                {
                    return sql_result;
                }

                // Parsing happens before the cache write, so a malformed reply throws into the
                // catch and leaves the previous cache file intact.
                var jObject = JObject.Parse(sql_result);

                // Same key, algorithm and encoding as the read above, so the next start can
                // decrypt it and find VERGINO again.
                var encrypted_data = SolretorCryptLibrary.SirelemeClass.Sifrele(sql_result, "LICENSE_FILE_KEY", SolretorCryptLibrary.SirelemeClass.Algorithm.X3DES, SolretorCryptLibrary.SirelemeClass.EncodingType.Base64String);
                File.WriteAllText(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Lisans.solretor", encrypted_data);

                GlobalClass.LisansData = sql_result;

                string ack = "";

                TorlaRia.inifile ini = new TorlaRia.inifile(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + "\\Settings.ini");
                ack = ini.Read("LisansServerName", "value");

                // The first row with TIP "10" whose ACK equals the configured server name wins,
                // and the break stops later rows from resetting servislisans to false.
                foreach (var rarray in jObject["Table"])
                {
                    if (rarray["TIP"].ToString().Equals("10") && rarray["ACK"].ToString().Equals(ack))
                    {
                        GlobalClass.servislisansid = rarray["ID"].ToString();
                        GlobalClass.servislisans = true;
                        GlobalClass.servislisans_aciklama = "";

                        // Index 1 holds a status and index 0 a message; only "suredoldu" and
                        // "kapali" set a description, and any other status leaves the license on
                        // with an empty description.
                        string[] servislisans_ayarla = GlobalClass.lisansayarla(rarray["LISANS"].ToString(), rarray["SURE"].ToString(), rarray["TARIH"].ToString());
                        if (servislisans_ayarla[1] == "suredoldu")
                        {
                            GlobalClass.servislisans_aciklama = "Servis Lisansı Kapalı: " + servislisans_ayarla[0];
                        }
                        else if (servislisans_ayarla[1] == "kapali")
                        {
                            GlobalClass.servislisans_aciklama = "Servis Lisansı Kapalı: " + rarray["KAPAMANEDEN"].ToString();
                        }
                        break;
                    }
                    else
                    {
                        GlobalClass.servislisans = false;
                    }
                }
                // The last Table3 row's ID wins.
                foreach (var rarray in jObject["Table3"])
                {
                    GlobalClass.musterilisansid = rarray["ID"].ToString();
                }
            }
            catch (Exception e)
            {
                // Any failure lands here, including parse errors, missing columns and the cache
                // file write.
                ErrorStr = "GEtLicense: "+ e.Message;
                return "ApiError";
            }

            return "ok";
        }
    }
}

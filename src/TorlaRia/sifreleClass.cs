/*
 * Static string encryption and license-key helpers. Sifrele/SifreCoz and
 * SifreleLisans/SifreCozLisans encrypt UTF-16 text with AES, using keys derived by PBKDF2 from two
 * fixed passwords and a shared salt, and return Base64. Encrypt/Decrypt do the same with DES over
 * UTF-8 bytes, using fixed key and IV strings. GetMd5Sum turns an identifier into a dash-grouped
 * hexadecimal key. Each encrypt method only pairs with its own decrypt method, since their
 * passwords, algorithms and text encodings differ.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorlaRia
{
    class sifreleClass
    {
        /// <summary>
        /// Every PBKDF2 derivation uses this same salt, so each password always yields the same key
        /// and IV.
        /// </summary>
        private static readonly byte[] SaltPlaceholder = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C };

        public static string Sifrele(string val)
        {
            string password = "SIFRE_PLACEHOLDER";
            byte[] textBytes = Encoding.Unicode.GetBytes(val);
             using (Aes aes = Aes.Create())
            {
                // The key and IV are read in order from one PBKDF2 stream: the first 32 bytes
                // become the AES-256 key and the next 16 the IV. Reordering these calls changes
                // both values and breaks decryption of existing text.
                var ab = new Rfc2898DeriveBytes(password, SaltPlaceholder);
                aes.Key = ab.GetBytes(32);
                aes.IV = ab.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                        // Closing the CryptoStream writes the final padded block, so ms.ToArray
                        // has to come after it.
                        cs.Close();
                    }
                    val = Convert.ToBase64String(ms.ToArray());
                }
            }
            return val;
        }

        public static string SifreCoz(string val)
        {
            string password = "SIFRE_PLACEHOLDER";
            // Spaces are turned back into '+' first, since a Base64 value that has passed through
            // form decoding arrives with its plus signs as spaces.
            val = val.Replace(" ", "+");
            byte[] textBytes = Convert.FromBase64String(val);
            using (Aes aes = Aes.Create())
            {
                var ab = new Rfc2898DeriveBytes(password, SaltPlaceholder);
                aes.Key = ab.GetBytes(32);
                aes.IV = ab.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                        cs.Close();
                    }
                    // Invalid Base64 throws FormatException above, and a wrong password or damaged
                    // cipher text usually fails the padding check with CryptographicException.
                    // Neither exception is caught here.
                    val = Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return val;
        }

        public static string SifreleLisans(string val)
        {
            // This uses the same scheme as Sifrele with a different password, so text encrypted
            // here only decrypts with SifreCozLisans.
            string password = "LISANS_SIFRE_PLACEHOLDER";
            byte[] textBytes = Encoding.Unicode.GetBytes(val);
            using (Aes aes = Aes.Create())
            {
                var ab = new Rfc2898DeriveBytes(password, SaltPlaceholder);
                aes.Key = ab.GetBytes(32);
                aes.IV = ab.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                        cs.Close();
                    }
                    val = Convert.ToBase64String(ms.ToArray());
                }
            }
            return val;
        }

        public static string SifreCozLisans(string val)
        {
            string password = "LISANS_SIFRE_PLACEHOLDER";
            val = val.Replace(" ", "+");
            byte[] textBytes = Convert.FromBase64String(val);
            
            using (Aes aes = Aes.Create())
            {
                var ab = new Rfc2898DeriveBytes(password, SaltPlaceholder);
                aes.Key = ab.GetBytes(32);
                aes.IV = ab.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                        cs.Close();
                    }
                    val = Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return val;
        }


        public static string Encrypt(string val)
        {
            try
            {

                string toEncrypt = val;
                string ReturnValue = "";
                // DES takes only an 8-byte key and IV, so each string must encode to exactly 8
                // UTF-8 bytes. CreateEncryptor takes the key first, so toIV's bytes act as the
                // key; Decrypt uses the same order, and both must change together.
                string toIV = "CHANGEME";
                string toKey = "CHANGEME";
                byte[] key = UTF8Encoding.UTF8.GetBytes(toKey);
                byte[] IV = UTF8Encoding.UTF8.GetBytes(toIV);
                MemoryStream ms = null;
                CryptoStream cs = null;
                byte[] byt = System.Text.Encoding.UTF8.GetBytes(toEncrypt);
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    ms = new MemoryStream();
                    cs = new CryptoStream(ms, des.CreateEncryptor(IV, key), CryptoStreamMode.Write);
                    cs.Write(byt, 0, byt.Length);
                    cs.FlushFinalBlock();
                    ReturnValue = Convert.ToBase64String(ms.ToArray());
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                // The rethrown exception keeps only the message and the inner exception, not the
                // original type or stack trace.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        public static string Decrypt(string val)
        {
            try
            {
                string toDecrypt = val;
                string ReturnValue = "";
                string toIV = "CHANGEME";
                string toKey = "CHANGEME";
                byte[] key = UTF8Encoding.UTF8.GetBytes(toKey);
                byte[] IV = UTF8Encoding.UTF8.GetBytes(toIV);
                MemoryStream ms = null;
                CryptoStream cs = null;
                // Spaces are restored to '+' before Base64 decoding, as in SifreCoz.
                byte[] byt = Convert.FromBase64String(toDecrypt.Replace(" ", "+"));
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    ms = new MemoryStream();
                    cs = new CryptoStream(ms, des.CreateDecryptor(IV, key), CryptoStreamMode.Write);
                    cs.Write(byt, 0, byt.Length);
                    cs.FlushFinalBlock();
                    System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                    ReturnValue = encoding.GetString(ms.ToArray());
                }
                return ReturnValue;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Hashes the identifier's UTF-16 bytes with MD5 and writes the 16-byte hash as 32
        /// uppercase hex digits. FormatLicenseKey keeps the first 28 digits as seven dash-separated
        /// groups of four, e.g. ABCD-EF01-2345-6789-ABCD-EF01-2345.
        /// </summary>
        public static string GetMd5Sum(string productIdentifier)
        {
            Encoder enc = System.Text.Encoding.Unicode.GetEncoder();
            // Encoding.Unicode uses exactly two bytes per char, so Length * 2 is the encoded size.
            byte[] unicodeText = new byte[productIdentifier.Length * 2];
            enc.GetBytes(productIdentifier.ToCharArray(), 0,
                productIdentifier.Length, unicodeText, 0, true);

            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(unicodeText);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                sb.Append(result[i].ToString("X2"));
            }

            return FormatLicenseKey(sb.ToString());
        }
        private static string FormatLicenseKey(string productIdentifier)
        {
            // The input must be at least 28 characters long, or Substring throws.
            productIdentifier = productIdentifier.Substring(0, 28).ToUpper();
            char[] characterArray = productIdentifier.ToCharArray();
            StringBuilder stringBuilder = new StringBuilder();
            int counter = 0;
            // The inner loop copies four characters starting at i and leaves counter just past
            // them. Setting i to counter - 1 lets the outer i++ land on the next group, so i takes
            // 0, 4, 8 … 24. After the seventh group, counter reaches 28 and the loop ends without
            // a trailing dash.
            for (int i = 0; i < 28; i++)
            {
                for (counter = i; counter < 4 + i; counter++)
                {
                    stringBuilder.Append(characterArray[counter]);
                }
                
                if(counter == 28) { break; }
                i = counter - 1;
                stringBuilder.Append("-");
            }
            return stringBuilder.ToString();
        }
    }
    

    
}

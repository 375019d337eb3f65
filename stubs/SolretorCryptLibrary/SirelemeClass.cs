// Stand-in for the maker's SolretorCryptLibrary, which no registry serves: real symmetric encryption
// with the named algorithm, key and IV derived from the key string, UTF-8 plain text, Base64 cipher text.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SolretorCryptLibrary
{
    public class SirelemeClass
    {
        public enum Algorithm
        {
            AES,
            RC2,
            X3DES
        }

        public enum EncodingType
        {
            Base64,
            Base64String,
            ToBase64,
            ToUTF8
        }

        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SolretorCryptLibrary");

        public static string Sifrele(string text, string key, Algorithm algorithm, EncodingType encodingType)
        {
            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            using (SymmetricAlgorithm sifreleyici = Olustur(key, algorithm))
            {
                return Convert.ToBase64String(sifreleyici.CreateEncryptor().TransformFinalBlock(textBytes, 0, textBytes.Length));
            }
        }

        public static string Sifrecoz(string text, string key, Algorithm algorithm, EncodingType encodingType)
        {
            byte[] textBytes = Convert.FromBase64String(text);
            using (SymmetricAlgorithm sifreleyici = Olustur(key, algorithm))
            {
                return Encoding.UTF8.GetString(sifreleyici.CreateDecryptor().TransformFinalBlock(textBytes, 0, textBytes.Length));
            }
        }

        private static SymmetricAlgorithm Olustur(string key, Algorithm algorithm)
        {
            SymmetricAlgorithm sifreleyici;
            if (algorithm == Algorithm.AES)
            {
                sifreleyici = Aes.Create();
            }
            else if (algorithm == Algorithm.RC2)
            {
                sifreleyici = RC2.Create();
            }
            else
            {
                sifreleyici = TripleDES.Create();
            }
            var ab = new Rfc2898DeriveBytes(key, Salt);
            sifreleyici.Key = ab.GetBytes(sifreleyici.KeySize / 8);
            sifreleyici.IV = ab.GetBytes(sifreleyici.BlockSize / 8);
            return sifreleyici;
        }
    }
}

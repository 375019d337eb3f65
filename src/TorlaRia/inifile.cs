/*
 * Reads and writes key=value pairs in an INI text file, matching section and key names
 * case-insensitively after trimming. Every Read rereads the whole file and every Write rewrites it
 * whole, both under one lock shared by all instances, so calls in one process never interleave.
 * Bolum and Anahtar classify each line as a header or a key line, and the current section carries
 * over to the lines below it until the next header.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorlaRia
{
    public class inifile
    {
        /// <summary>
        /// Static, so it serialises access across every instance and path in the process, not just
        /// within one object.
        /// </summary>
        private static readonly object kilit = new object();
        private string path;

        public inifile(string path)
        {
            this.path = path;
        }

        public string Read(string section, string key)
        {
            lock (kilit)
            {
                if (!File.Exists(path))
                {
                    // A missing file gives the same empty result as an absent key, so callers
                    // can't tell the two apart.
                    return "";
                }
                string bolum = null;
                foreach (string satir in File.ReadAllLines(path))
                {
                    // Lines above the first header leave bolum null, which Ayni never matches, so
                    // keys there are never read.
                    bolum = Bolum(satir) ?? bolum;
                    if (Ayni(bolum, section) && Ayni(Anahtar(satir), key))
                    {
                        // The value is everything after the first '=', trimmed, so "url = a=b "
                        // gives "a=b". The first matching line wins.
                        return satir.Substring(satir.IndexOf('=') + 1).Trim();
                    }
                }
                return "";
            }
        }

        public void Write(string section, string key, string value)
        {
            lock (kilit)
            {
                List<string> satirlar = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                string bolum = null;
                int bolumSonu = -1;
                for (int i = 0; i < satirlar.Count; i++)
                {
                    bolum = Bolum(satirlar[i]) ?? bolum;
                    if (!Ayni(bolum, section))
                    {
                        continue;
                    }
                    if (Ayni(Anahtar(satirlar[i]), key))
                    {
                        // Replaces the whole line, so spacing around the old entry is lost and the
                        // key takes the caller's spelling.
                        satirlar[i] = key + "=" + value;
                        File.WriteAllLines(path, satirlar);
                        return;
                    }
                    if (satirlar[i].Trim().Length > 0)
                    {
                        // Points just past the last non-blank line of the section, header
                        // included. For example, with lines "[A]", "x=1", "", "[B]", writing A/y
                        // gives 2, so "y=2" lands before the blank line.
                        bolumSonu = i + 1;
                    }
                }
                if (bolumSonu == -1)
                {
                    // The section was never seen, so the header goes at the end and the key right
                    // after it.
                    satirlar.Add("[" + section + "]");
                    bolumSonu = satirlar.Count;
                }
                satirlar.Insert(bolumSonu, key + "=" + value);
                File.WriteAllLines(path, satirlar);
            }
        }

        private static string Bolum(string satir)
        {
            string s = satir.Trim();
            return s.StartsWith("[") && s.EndsWith("]") ? s.Substring(1, s.Length - 2).Trim() : null;
        }

        private static string Anahtar(string satir)
        {
            int esittir = satir.IndexOf('=');
            // esittir > 0 rejects lines that start with '=', and header lines never count as keys.
            return esittir > 0 && Bolum(satir) == null ? satir.Substring(0, esittir).Trim() : null;
        }

        private static bool Ayni(string a, string b)
        {
            return a != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

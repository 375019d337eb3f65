/*
 * Appends diagnostic text to files in a Log folder beside the executing assembly, creating the
 * folder when it is missing. Log writes a timestamped header followed by the message and a blank
 * line. XmlData and RequestData append raw lines to their own files.
 */
using System;
using System.IO;
using System.Reflection;


namespace TorlaRia
{
    public class LogCLass
    {
        /// <summary>
        /// Returns an empty string if the location lookup throws. The callers then build paths
        /// starting with \Log, which is the root of the current drive.
        /// </summary>
        public string ApplicationPath()
        {

            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { }
            return "";

        }

        public void Log(string header, string message)
        {
            if (!Directory.Exists(ApplicationPath() + "\\Log"))
            {
                Directory.CreateDirectory(ApplicationPath() + "\\Log");
            }

            File.AppendAllText(ApplicationPath() + "\\Log\\Log.txt", DateTime.Now.ToString() + ":--> " + header + Environment.NewLine + message + Environment.NewLine + Environment.NewLine);
        }
        public void XmlData(string XmlData)
        {

            if (!Directory.Exists(ApplicationPath() + "\\Log"))
            {
                Directory.CreateDirectory(ApplicationPath() + "\\Log");
            }
            File.AppendAllText(ApplicationPath() + "\\Log\\XmlData.txt",  XmlData + Environment.NewLine );
        }
        public void RequestData(string Data)
        {
            if (!Directory.Exists(ApplicationPath() + "\\Log"))
            {
                Directory.CreateDirectory(ApplicationPath() + "\\Log");
            }
            File.AppendAllText(ApplicationPath() + "\\Log\\RequestData.txt", Data + Environment.NewLine);
        }
    }
}

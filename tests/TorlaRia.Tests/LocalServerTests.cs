/*
 * Checks that LocalServer.UpdateDownload replaces a file in the update folder only when the
 * download succeeds. Settings.ini points updateFolder at a fresh temp folder that holds a 3-byte
 * App_2.0.exe. A local HttpListener serves 5000 bytes at /var/App_2.0.exe and answers 404 for any
 * other path. Each call sets netdownloadlfag to 1, waits for it to go back to 0, then compares the
 * file.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using TelleVia.Service;
using Xunit;

namespace TorlaRia.Tests
{
    [Collection("Settings.ini beside the test host")]
    public class LocalServerTests
    {
        [Fact]
        public void UpdateDownloadReplacesTheFileOnlyWhenTheDownloadSucceeds()
        {
            string klasor = Path.GetDirectoryName(Application.ExecutablePath);
            string update = Path.Combine(Path.GetTempPath(), "TorlaRia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(update);
            File.WriteAllText(Path.Combine(klasor, "Settings.ini"), "[updateFolder]\npath=" + update + "\n");
            byte[] eski = new byte[] { 1, 2, 3 };
            byte[] yeni = new byte[5000];
            // The fixed seed gives the same bytes on every run.
            new Random(3).NextBytes(yeni);
            File.WriteAllBytes(Path.Combine(update, "App_2.0.exe"), eski);
            int port = Yardimci.BosPort();
            HttpListener dinleyici = new HttpListener();
            dinleyici.Prefixes.Add("http://localhost:" + port + "/");
            dinleyici.Start();
            // A background thread, so it can't keep the test process alive. GetContext throws once
            // the listener is closed in finally, and the empty catch ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (dinleyici.IsListening)
                    {
                        HttpListenerContext istek = dinleyici.GetContext();
                        if (istek.Request.Url.AbsolutePath == "/var/App_2.0.exe")
                        {
                            istek.Response.OutputStream.Write(yeni, 0, yeni.Length);
                        }
                        else
                        {
                            istek.Response.StatusCode = 404;
                        }
                        istek.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            try
            {
                LocalServer server = new LocalServer();
                server.localklasorAyarla();
                // "yok" comes first, so the failed download is checked against the untouched
                // original.
                foreach (string link in new[] { "yok", "var" })
                {
                    server.netdownloadlfag = 1;
                    server.UpdateDownload("http://localhost:" + port + "/" + link, "App_2.0", null);
                    // Waits at most 200 × 100 ms = 20 s for the download to finish.
                    for (int i = 0; i < 200 && server.netdownloadlfag == 1; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal(0, server.netdownloadlfag);
                    // The "var" case only passes if the file is fetched as the link followed by
                    // /App_2.0.exe.
                    Assert.Equal(link == "yok" ? eski : yeni, File.ReadAllBytes(Path.Combine(update, "App_2.0.exe")));
                }
            }
            finally
            {
                dinleyici.Close();
                File.Delete(Path.Combine(klasor, "Settings.ini"));
                Directory.Delete(update, true);
            }
        }
    }
}

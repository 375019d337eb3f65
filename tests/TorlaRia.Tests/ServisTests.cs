/*
 * ServisFixture runs TorlaRia.exe as a real service under mono-service in a temp folder, with a
 * self-signed certificate and a free port in Settings.ini. Through IClassFixture, every test in
 * ServisTests shares that one running service and talks to it over wss through Istemci. Dispose
 * kills the service by the process id kept in the lock file, waits for it to end, then deletes the
 * folder. The tests cover the licence refusal of "start" and the file streaming of "downloadapp".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TorlaRia;
using Xunit;

namespace TorlaRia.Tests
{
    public class ServisFixture : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the folder and the port exist
        /// before the certificate and the ini are written.
        /// </summary>
        public string Klasor = Yardimci.KlasorHazirla();
        public int Port = Yardimci.BosPort();
        private Process servis;

        public ServisFixture()
        {
            Yardimci.SertifikaYap(Klasor);
            File.WriteAllText(Path.Combine(Klasor, "Settings.ini"), "[Server]\nPort=" + Port + "\n");
            Yardimci.Calistir("ln", "-s /usr/lib/mono/4.5/mono-service.exe mono-service.exe", Klasor);
            // mono-service writes its process id into the -l: lock file, and Dispose reads it from
            // there.
            string arguments = Path.Combine(Klasor, "mono-service.exe") + " -l:" + Path.Combine(Klasor, "TorlaRia.lock") + " " + Path.Combine(Klasor, "TorlaRia.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = Klasor,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all makes Mono ignore case and backslash differences in paths, and LANG
            // runs the service under the Turkish locale.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LANG"] = "tr_TR.UTF-8";
            servis = Process.Start(psi);
            // Reading the redirected output asynchronously keeps the pipes drained, so the service
            // never blocks on a full pipe.
            servis.BeginOutputReadLine();
            servis.BeginErrorReadLine();
        }

        public void Dispose()
        {
            Yardimci.Calistir("kill", File.ReadAllText(Path.Combine(Klasor, "TorlaRia.lock")).Trim(), Klasor);
            // Waits up to 20 s. The assert comes after the folder is deleted, so cleanup happens
            // either way.
            bool bitti = servis.WaitForExit(20000);
            Directory.Delete(Klasor, true);
            Assert.True(bitti, "the service did not end after kill $(cat lock file)");
        }
    }

    public class ServisTests : IClassFixture<ServisFixture>
    {
        private ServisFixture servis;

        public ServisTests(ServisFixture servis)
        {
            this.servis = servis;
        }

        [Fact]
        public void StartWithoutLicenceAnswersError100()
        {
            // The fixture doesn't wait for the service to start listening. Istemci retries the
            // connection until it does.
            using (Istemci istemci = new Istemci(servis.Port))
            {
                istemci.Send("{\"controlkey\":\"start\",\"serial\":\"S1\",\"clientName\":\"PC1\",\"domainName\":\"DOM\",\"username\":\"ali\",\"uygulamano\":\"3\",\"versiyon\":\"1.0\"}");
                Assert.Equal("error-100", (string)JObject.Parse(istemci.Bekle().Data)["controlkey"]);
            }
            // The fixture's ini held only [Server] Port, so these values must have been written by
            // the service while it handled "start".
            inifile ini = new inifile(Path.Combine(servis.Klasor, "Settings.ini"));
            Assert.Equal("VelleTra", ini.Read("Server", "ServisName"));
            Assert.True(Directory.Exists(Path.Combine(servis.Klasor, "update")));
            Assert.NotEqual("", ini.Read("Lsn", "url"));
            Assert.DoesNotContain("lisans.example", ini.Read("Lsn", "url"));
            Assert.Equal("5555", ini.Read("Lsn", "port"));
        }

        [Fact]
        public void DownloadappStreamsTheUpdateFileButNothingOutsideUpdate()
        {
            byte[] dosya = new byte[600000];
            new Random(7).NextBytes(dosya);
            Directory.CreateDirectory(Path.Combine(servis.Klasor, "update"));
            File.WriteAllBytes(Path.Combine(servis.Klasor, "update", "App.exe"), dosya);
            // Placed one level above update, so that a path like "..\Gizli" would reach it.
            File.WriteAllBytes(Path.Combine(servis.Klasor, "Gizli.exe"), dosya);
            using (Istemci istemci = new Istemci(servis.Port))
            {
                istemci.Send("{\"controlkey\":\"downloadapp\",\"downloadfilename\":\"App\"}");
                // Without a licence, downloadapp first answers error-100 but still streams the
                // file after it.
                Assert.Equal("error-100", (string)JObject.Parse(istemci.Bekle().Data)["controlkey"]);
                byte[] gelen = new byte[0];
                string yuzde = "";
                // Each binary frame is followed by a JSON progress message. Joined in order, the
                // frames must equal the file, and the stream ends when progresspercent reads
                // "100".
                while (yuzde != "100")
                {
                    var parca = istemci.Bekle();
                    Assert.True(parca != null && parca.IsBinary, "a binary frame of the update file");
                    gelen = gelen.Concat(parca.RawData).ToArray();
                    JObject ilerleme = JObject.Parse(istemci.Bekle().Data);
                    Assert.Equal("progress", (string)ilerleme["controlkey"]);
                    yuzde = (string)ilerleme["progresspercent"];
                }
                Assert.Equal(dosya, gelen);

                // In JSON "..\\\\" gives ..\ on the wire. Under MONO_IOMAP the backslash would act
                // as a separator and point at Gizli.exe, yet only error-100 may come back.
                istemci.Send("{\"controlkey\":\"downloadapp\",\"downloadfilename\":\"..\\\\Gizli\"}");
                Assert.Equal("error-100", (string)JObject.Parse(istemci.Bekle().Data)["controlkey"]);
                // No frame at all may arrive within 3 s.
                Assert.Null(istemci.Bekle(3000));
            }
        }
    }
}

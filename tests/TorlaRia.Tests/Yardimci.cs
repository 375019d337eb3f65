/*
 * Helpers for the service tests. KlasorHazirla copies the built exe, its config and two libraries
 * into a fresh temp folder, and SertifikaYap makes a self-signed localhost certificate there as
 * crt.pfx. Calistir runs a program and returns its output, and BosPort finds a free loopback port.
 * Istemci is a wss client that queues every received message, so tests can wait for replies one at
 * a time with Bekle.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using TelleVia.Service;
using WebSocketSharp;

namespace TorlaRia.Tests
{
    static class Yardimci
    {
        public static string KlasorHazirla()
        {
            // CodeBase is a file URI, and LocalPath turns it into a plain path to the build
            // folder.
            string derleme = Path.GetDirectoryName(new Uri(typeof(LocalServer).Assembly.CodeBase).LocalPath);
            string klasor = Path.Combine(Path.GetTempPath(), "TorlaRia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(klasor);
            foreach (string dosya in new[] { "TorlaRia.exe", "TorlaRia.exe.config", "Newtonsoft.Json.dll", "websocket-sharp.dll" })
            {
                File.Copy(Path.Combine(derleme, dosya), Path.Combine(klasor, dosya));
            }
            return klasor;
        }

        public static void SertifikaYap(string klasor)
        {
            // Makes an unencrypted key and a 30-day certificate in PEM, with CN=localhost to match
            // the host that Istemci connects to.
            Calistir("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj /CN=localhost", klasor);
            // Packs them with SHA1/3DES-based encryption and MAC rather than the newer openssl
            // defaults.
            Calistir("openssl", "pkcs12 -export -in c.pem -inkey k.pem -out crt.pfx -passout pass:CERTIFICATE_PASSWORD -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", klasor);
            File.Delete(Path.Combine(klasor, "k.pem"));
            File.Delete(Path.Combine(klasor, "c.pem"));
        }

        public static string Calistir(string program, string arguments, string klasor)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = klasor,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // The result is all of stdout followed by all of stderr, not interleaved.
                string cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return cikti;
            }
        }

        public static int BosPort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped before the port is
            // returned, so the caller can bind it.
            TcpListener dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            return port;
        }
    }

    class Istemci : IDisposable
    {
        private WebSocket ws;
        private BlockingCollection<MessageEventArgs> gelenler = new BlockingCollection<MessageEventArgs>();

        public Istemci(int port)
        {
            // Makes up to 61 attempts 500 ms apart, about 30 s, with a new WebSocket each time.
            // After the last attempt it returns even if the connection never opened.
            for (int deneme = 0; ; deneme++)
            {
                ws = new WebSocket("wss://localhost:" + port + "/");
                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                // Accepts any server certificate, because the server's comes from SertifikaYap and
                // is self-signed.
                ws.SslConfiguration.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                // Runs on websocket-sharp's receive thread, and BlockingCollection hands each
                // message to Bekle on the test thread.
                ws.OnMessage += (s, e) => gelenler.Add(e);
                ws.Connect();
                if (ws.ReadyState == WebSocketState.Open || deneme == 60)
                {
                    break;
                }
                System.Threading.Thread.Sleep(500);
            }
        }

        public void Send(string mesaj)
        {
            ws.Send(mesaj);
        }

        public MessageEventArgs Bekle(int ms = 20000)
        {
            MessageEventArgs e;
            // Returns null if nothing arrives within ms, 20 s by default.
            return gelenler.TryTake(out e, ms) ? e : null;
        }

        public void Dispose()
        {
            ws.Close();
        }
    }
}

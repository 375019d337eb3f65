/*
 * Runs ApiServerClass in-process with a Settings.ini and a self-signed certificate written beside
 * the test host. It connects one client and checks the reply to GetFullData when no licence is set
 * up. The files are deleted in finally.
 */
using System.IO;
using System.Windows.Forms;
using TorlaRia.Service;
using Xunit;

namespace TorlaRia.Tests
{
    /// <summary>
    /// xUnit runs tests sharing this collection name one after another, and LocalServerTests writes
    /// the same Settings.ini.
    /// </summary>
    [Collection("Settings.ini beside the test host")]
    public class ApiServerClassTests
    {
        [Fact]
        public void GetFullDataWithoutLicenceAnswersTheRefusal()
        {
            string klasor = Path.GetDirectoryName(Application.ExecutablePath);
            int port = Yardimci.BosPort();
            Yardimci.SertifikaYap(klasor);
            File.WriteAllText(Path.Combine(klasor, "Settings.ini"), "[Server]\nPort=" + port + "\n[LisansServerName]\nvalue=Merkez\n");
            ApiServerClass server = new ApiServerClass();
            try
            {
                server.Start();
                using (Istemci istemci = new Istemci(port))
                {
                    istemci.Send("GetFullData");
                    // The reply has three parts joined by "<>#<>": a tag, the LisansServerName
                    // value "Merkez" from the ini, and the error text.
                    Assert.Equal("GetFullDataError<>#<>Merkez<>#<>GetLicense: Müşteri Vergi Numarası Bulunamadı", istemci.Bekle().Data);
                }
            }
            finally
            {
                server.Stop();
                File.Delete(Path.Combine(klasor, "Settings.ini"));
                File.Delete(Path.Combine(klasor, "crt.pfx"));
            }
        }
    }
}

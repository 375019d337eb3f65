/*
 * Copies the built program into a fresh temp folder and runs Mono's installutil on TorlaRia.exe.
 * Its combined output must show that the installers were created and that the commit step ran.
 */
using System.IO;
using Xunit;

namespace TorlaRia.Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallutilRunsTheInstallers()
        {
            string klasor = Yardimci.KlasorHazirla();
            try
            {
                string cikti = Yardimci.Calistir("mono", "/usr/lib/mono/4.5/installutil.exe TorlaRia.exe", klasor);
                Assert.DoesNotContain("Can not create installer", cikti);
                Assert.Contains("OnCommitted", cikti);
            }
            finally
            {
                Directory.Delete(klasor, true);
            }
        }
    }
}

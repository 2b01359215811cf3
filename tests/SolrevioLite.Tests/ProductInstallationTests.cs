/*
 * Checks what the installer records in the registry, read back through RegistryHandler,
 * AdtInstallation and InstallerHelper. RegistryHandler prefers the user's value to the machine's.
 * AdtInstallation.Initialize sets the process-wide product identity that FindAdtInstallation and
 * GetCadInstalledPath read from. A CAD install path counts only if the recorded folder exists.
 * Dispose removes the company's tree from both hives and resets the identity, so the next test
 * starts from the default product.
 */
using System;
using System.IO;
using Elysium.ApplicationIntegrator;
using Elysium.SolrevioLite.Model;
using Microsoft.Win32;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// What the installer records in the registry, read back as the product does. Under Mono the registry lives
    /// in the folders SolrevioLite.Tests.runsettings names. The product identity is process-wide, so the tests
    /// that set it share one collection; each uses a company of its own and removes its keys.
    /// </summary>
    [Collection("ProductIdentity")]
    public class ProductInstallationTests : IDisposable
    {
        /// <summary>
        /// Each instance has a company of its own, so parallel or leftover keys never collide.
        /// </summary>
        private readonly string _company = "TestCompany" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Passing false means no exception is thrown for a hive the test did not write to.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + _company, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\" + _company, false);
            AdtInstallation.Initialize(null, null, null, null);
        }

        [Fact]
        public void RegistryHandlerReadsTheUsersValueOverTheMachines()
        {
            var handler = new RegistryHandler(_company, "Product");
            // Nothing is written yet, so the lookup in subkey "Flags" gives null.
            Assert.Null(handler.GetValueString("Language", "Flags"));

            // With false the value goes to the machine hive; the null read without the subkey
            // shows values are kept per subkey.
            handler.SetValue("Language", "en", false, "Flags");
            Assert.Equal("en", handler.GetValueString("Language", "Flags"));
            Assert.Null(handler.GetValueString("Language"));

            // With true the user's value is written, and it shadows the machine's "en".
            handler.SetValue("Language", "ja", true, "Flags");
            Assert.Equal("ja", handler.GetValueString("Language", "Flags"));
            // A new handler reads the same value, so it lives in the registry, not in the handler
            // instance.
            Assert.Equal("ja", new RegistryHandler(_company, "Product").GetValueString("Language", "Flags"));

            // A null value (Preference writes Language as it is) removes the user's value.
            handler.SetValue("Language", null, true, "Flags");
            // With the user's value removed, the machine's "en" shows again.
            Assert.Equal("en", handler.GetValueString("Language", "Flags"));
        }

        [Fact]
        public void FindAdtInstallationReadsTheProductsInstallation()
        {
            AdtInstallation.Initialize(_company, null, "App", "1.0");
            // A non-default identity sets IsModifiedProductInfo; Series stays null because none
            // was given.
            Assert.True(AdtInstallation.IsModifiedProductInfo);
            Assert.Null(AdtInstallation.Series);
            // No installation key exists yet for this company, app and version.
            Assert.Null(AdtInstallation.FindAdtInstallation());

            using (var key = Registry.CurrentUser.CreateSubKey(string.Format(@"SOFTWARE\{0}\App\Installations\1.0", _company)))
            {
                key.SetValue("Location", "/opt/app");
                key.SetValue("ProductName", "App Suite");
                key.SetValue("ProductVersion", "1.0.2");
                key.SetValue("ApplicationUsers", "OnlyCurrentUser");
            }
            var installation = AdtInstallation.FindAdtInstallation();
            Assert.Equal("/opt/app", installation.Location);
            Assert.Equal("App Suite", installation.ProductName);
            Assert.Equal("1.0.2", installation.ProductVersion.ProductVersionString);
            Assert.Equal("OnlyCurrentUser", installation.ApplicationUsers);
            // RootMenuName was never written, so it reads back as null.
            Assert.Null(installation.RootMenuName);

            // Another version of the product is another installation.
            AdtInstallation.Initialize(_company, null, "App", "2.0");
            Assert.Null(AdtInstallation.FindAdtInstallation());

            // The default product keeps its default series and version.
            AdtInstallation.Initialize(null, "", AdtInstallation.ApplicationDefault, null);
            Assert.False(AdtInstallation.IsModifiedProductInfo);
            Assert.Equal(AdtInstallation.VersionDefault, AdtInstallation.Version);
        }

        [Fact]
        public void CadInstalledPathIsTheRecordedFolderThatExists()
        {
            AdtInstallation.Initialize(_company, null, "App", "1.0");
            var installed = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The machine hive records two versions of cad 114, and the second one's folder does
            // not exist.
            using (var key = Registry.LocalMachine.CreateSubKey(string.Format(@"SOFTWARE\{0}\NgxInstallations\114", _company)))
            {
                key.SetValue("NX2206", installed);
                key.SetValue("NX2212", Path.Combine(installed, "removed"));
            }

            // Only the recorded folder that exists is returned. A recorded but missing folder, an
            // unrecorded version and an unrecorded cad id all give null.
            Assert.Equal(installed, InstallerHelper.Common.GetCadInstalledPath("114", "NX2206"));
            Assert.Null(InstallerHelper.Common.GetCadInstalledPath("114", "NX2212"));
            Assert.Null(InstallerHelper.Common.GetCadInstalledPath("114", "NX2306"));
            Assert.Null(InstallerHelper.Common.GetCadInstalledPath("104", "NX2206"));
        }
    }
}

/*
 * Tests the installer helpers: the probes that read file headers to tell formats apart, and the
 * start-CAD and common-environment batch files written to a folder. Every test writes into a new
 * temporary folder of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using InstallerHelper;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// The header probes NgxConnector uses to tell apart formats that share an extension, and the batch files
    /// LaunchCad writes and runs.
    /// </summary>
    public class InstallerHelperTests
    {
        private static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string WriteFile(string directory, string name, byte[] contents)
        {
            var path = Path.Combine(directory, name);
            File.WriteAllBytes(path, contents);
            return path;
        }

        /// <summary>
        /// Writes a zip with one entry, under the given name, holding a small manifest text, so
        /// only the entry name differs between the archives probed.
        /// </summary>
        private static string WriteZip(string directory, string name, string entryName)
        {
            var path = Path.Combine(directory, name);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                writer.Write("<Manifest><Root>part.3DRep</Root></Manifest>");
            }
            return path;
        }

        [Fact]
        public void HeaderProbesTellEachFormatFromTheOthers()
        {
            var directory = NewDirectory();
            // The same header bytes, padded with 504 zeros to 512 bytes, serve for both probes
            // that accept them.
            var compound = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.Concat(new byte[504]).ToArray();
            var nx = WriteFile(directory, "nx.prt", compound);
            var solidEdge = WriteFile(directory, "se.asm", compound);
            var creo = WriteFile(directory, "creo.prt", Encoding.ASCII.GetBytes("#UGC:2 PART 1234 600 1 1 1 15 2200 2006170 0000026d \n"));
            // Both archives get a .txt name, so model.txt passing comes from its Manifest.xml
            // entry, not from the extension.
            var threeDxml = WriteZip(directory, "model.txt", "Manifest.xml");
            var otherZip = WriteZip(directory, "other.txt", "readme.txt");
            var text = WriteFile(directory, "notes.txt", Encoding.ASCII.GetBytes("plain text, neither format\n"));
            var tooShort = WriteFile(directory, "short.prt", new byte[] { 0xD0, 0xCF });

            Assert.True(Nx.IsNxFile(nx));
            Assert.True(SolidEdge.IsSolidEdgeFile(solidEdge));
            Assert.True(V6.Is3DEXFile(threeDxml));
            // Each probe refuses a text header, plain text, a two-byte file cut from the header
            // above, and a zip without Manifest.xml.
            foreach (var path in new[] { creo, text, tooShort, otherZip })
            {
                Assert.False(Nx.IsNxFile(path), path);
                Assert.False(SolidEdge.IsSolidEdgeFile(path), path);
                Assert.False(V6.Is3DEXFile(path), path);
            }
            Assert.False(V6.Is3DEXFile(nx));
        }

        [Fact]
        public void StartCadBatchCallsTheCommonEnvironmentAndTheVersionsPlugin()
        {
            var publicDocument = NewDirectory();
            var pluginRoot = Path.Combine(NewDirectory(), "cad_plugin");
            var parameters = new Dictionary<string, string>()
            {
                { "OriginalCustomDatPath", @"C:\NX\custom_dirs.dat" },
                { "ElybatchConfig_writer_stp_append", "1" },
            };

            // The batch is created before the common environment is written; its call line is
            // checked only once both exist.
            Common.CreateStartCadBatch("114", @"C:\Program Files\NX", "NX2206", publicDocument, pluginRoot, parameters);
            Common.WriteCommonEnvironment(publicDocument, null, "set ELY_NGX_PRODUCT_MODE=Lite\n");

            // LaunchCad runs the batch at GetStartCadBatchPath, created where it is missing.
            var batchPath = Common.GetStartCadBatchPath("114", publicDocument, "NX2206");
            Assert.Equal(publicDocument, Path.GetDirectoryName(batchPath));
            var lines = File.ReadAllLines(batchPath);
            // The one call line not aimed at the plugin folder calls the common environment file,
            // whose quoted path must exist.
            var call = lines.Single(line => line.StartsWith("call ") && !line.Contains("%ELY_CAD_PLUGIN_DIR%"));
            Assert.True(File.Exists(call.Split('"')[1]), call);
            Assert.Contains("set \"ELY_CAD_INSTALL_DIR=C:\\Program Files\\NX\"", lines);
            Assert.Contains(string.Format("set \"ELY_CAD_PLUGIN_DIR={0}\"", Path.Combine(pluginRoot, "114", "NX2206")), lines);
            Assert.Contains("set \"OriginalCustomDatPath=C:\\NX\\custom_dirs.dat\"", lines);
            // The other parameter becomes a set line, while the ElybatchConfig entry is left out.
            Assert.DoesNotContain(lines, line => line.Contains("ElybatchConfig"));
            // The last line passes every argument of the batch on to the plugin's StartCad.bat.
            Assert.Equal("call \"%ELY_CAD_PLUGIN_DIR%\\StartCad.bat\" %*", lines.Last());
            // The version is part of the path, so each CAD version gets its own batch.
            Assert.NotEqual(batchPath, Common.GetStartCadBatchPath("114", publicDocument, "NX2212"));
        }

        [Fact]
        public void CommonEnvironmentAddsTheOemLicenseOnlyWhenOneIsConfigured()
        {
            var directory = NewDirectory();
            var initial = "set ELY_NGX_PRODUCT_MODE=Lite\nif exist \"%APPDATA%\\X\\UserEnvironment.bat\" (\n call \"%APPDATA%\\X\\UserEnvironment.bat\"\n)\n";

            Common.WriteCommonEnvironment(directory, @"C:\Components\oem\license.dll", initial);
            // Only one file is written in the folder, so Single finds it.
            var path = Directory.GetFiles(directory).Single();
            // With a licence path, the file is the given text followed by the licence variable
            // line.
            Assert.Equal(initial + Common.CreateOemLicenseEnvironmentVariable(@"C:\Components\oem\license.dll"), File.ReadAllText(path));
            Assert.Contains(@"C:\Components\oem\license.dll", Common.CreateOemLicenseEnvironmentVariable(@"C:\Components\oem\license.dll"));

            // Every save rewrites the file: a licence dropped from the configuration leaves it.
            Common.WriteCommonEnvironment(directory, null, initial);
            Assert.Equal(initial, File.ReadAllText(path));
        }
    }
}

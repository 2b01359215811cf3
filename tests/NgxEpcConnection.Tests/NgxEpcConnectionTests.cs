/*
 * Loads the built connector library by path and casts it to the shared interface. It then checks
 * that each call returns 0 and leaves a tab-separated log line next to the file it names, with
 * system name and version joined into one field.
 */
using System;
using System.IO;
using System.Reflection;
using Elysium.NgxEpcConnectionInterface;
using Xunit;

namespace NgxEpcConnection.Tests
{
    public class NgxEpcConnectionTests
    {
        // As CadViewModel.Start: NgxEpcConnection.dll from the x64 folder beside the SolrevioLite
        // assembly (the common bin/Debug), loaded by path and cast to the shared interface.
        static INgxEpcConnector Load()
        {
            var testDir = AppDomain.CurrentDomain.BaseDirectory; // xunit shadow-copies the test assembly itself
            // The path goes four levels up from the test's base directory, then into the shared
            // bin/Debug/x64 folder; with another output layout, LoadFrom throws.
            var connectorPath = Path.GetFullPath(Path.Combine(testDir, "..", "..", "..", "..", "bin", "Debug", "x64", "NgxEpcConnection.dll"));
            var assembly = Assembly.LoadFrom(connectorPath);
            // CreateInstance gives null for an unknown type name, and the as-cast gives null for a
            // type without the interface; the test's NotNull catches both.
            return assembly.CreateInstance("Elysium.NgxEpcConnection.NgxEpcConnection") as INgxEpcConnector;
        }

        [Fact]
        public void EachCallReachesTheCadLibraryWithSystemNameAndVersionJoined()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var cad = Path.Combine(dir, "part.prt");
            var enf = Path.Combine(dir, "part.enf");
            var xcr = Path.Combine(dir, "check.xcr");
            foreach (var f in new[] { cad, enf, xcr }) File.WriteAllText(f, "");

            var connector = Load();
            Assert.NotNull(connector);
            Assert.True(connector.Initialize());

            // The size (long)int.MaxValue + 2 = 2147483649 is logged as int.MinValue + 1 =
            // -2147483647, the value left when only its low 32 bits are kept.
            Assert.Equal(0, connector.OpenCadFile(cad, "Unigraphics", "NX12", (long)int.MaxValue + 2));
            Assert.Equal(0, connector.OpenEnfFile(enf, "CATIAV5", "R28", "p.xml", "opened", "uuid", "sid", dir, "x.xml", "t.log"));
            Assert.Equal(0, connector.BatchConvert(true, enf, "out.prt", "SolidWorks", "2020", "p.xml", "env.txt", "42"));
            Assert.Equal(0, connector.OpenXcrFile(xcr));

            // Each log is named after its input file plus .ngxepc.log. Both calls on the .enf file
            // append to one log, in call order.
            Assert.Equal("OpenCadFile\tUnigraphicsNX12\t" + cad + "\t" + (int.MinValue + 1), File.ReadAllText(cad + ".ngxepc.log").TrimEnd());
            Assert.Equal(new[]
            {
                "OpenEnfFile\tCATIAV5R28\t" + enf + "\tp.xml\topened\tuuid\tsid\t" + dir + "\tx.xml\tt.log",
                "BatchConvert\tSolidWorks2020\tTrue\t" + enf + "\tout.prt\tp.xml\tenv.txt\t42",
            }, File.ReadAllLines(enf + ".ngxepc.log"));
            Assert.Equal("OpenXcrFile\t" + xcr, File.ReadAllText(xcr + ".ngxepc.log").TrimEnd());
        }
    }
}

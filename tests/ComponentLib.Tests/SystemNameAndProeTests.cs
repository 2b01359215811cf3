/*
 * Covers two groups of static helpers. SourceSystemName splits a system text into a name, a
 * version and an ElVersion code, and maps that code back. Component's helpers handle files whose
 * last extension is a revision number. The revision tests create empty files in a fresh temporary
 * folder and check which of them count as versions of the same file.
 */
using System;
using System.IO;
using System.Linq;
using Elysium.ComponentLib;
using Xunit;

namespace ComponentLib.Tests
{
    public class SystemNameAndProeTests
    {
        /// <summary>
        /// The last two rows carry no version, so Version and ElVersion are both null.
        /// </summary>
        [Theory]
        [InlineData("SolidWorks2020", "SolidWorks", "2020", "2020")]
        [InlineData("CATIAV5R28", "CATIAV5", "R28", "B28")]
        [InlineData("UnigraphicsNX85", "Unigraphics", "8.5", "ug85")]
        [InlineData("UnigraphicsNX8", "Unigraphics", "8.0", "ug80")]
        [InlineData("UnigraphicsNX12", "Unigraphics", "12.0", "ug120")]
        [InlineData("UnigraphicsNX1847", "Unigraphics", "1847", "ug1847")]
        [InlineData("Wildfire5", "Wildfire", "Wildfire5.0", "wildfire5")]
        [InlineData("Creo Parametric4", "Creo Parametric", "Creo4.0", "creo40")]
        [InlineData("Wildfire", "Wildfire", null, null)]
        [InlineData("QIF", "QIF", null, null)]
        public void ParsesNameAndVersionAndMapsTheElVersionBack(string text, string name, string? version, string? elVersion)
        {
            var ssn = SourceSystemName.ParseSystemNameAndVersion(text);

            Assert.Equal(name, ssn.Name);
            Assert.Equal(version, ssn.Version);
            Assert.Equal(elVersion, ssn.ElVersion);
            if (elVersion != null)
            {
                // Mapping back gives the text after the name: UnigraphicsNX85 gives ug85, which
                // maps back to NX85.
                Assert.Equal(text.Substring(name.Length), SourceSystemName.ElVersionToSystemCadVersion(name, elVersion));
            }
        }

        static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void FindsTheLatestRevisionOfTheSameFileAndNumbersTheNext()
        {
            var dir = TempDir();
            foreach (var name in new[] { "a.prt", "a.prt.1", "a.prt.2", "a.prt.10", "a.asm.30", "ab.prt.20" })
            {
                File.WriteAllText(Path.Combine(dir, name), "");
            }
            string P(string name) => Path.Combine(dir, name);

            // a.prt.10 beats a.prt.2, so revisions compare as numbers; a.asm.30 and ab.prt.20
            // count as other files.
            Assert.Equal(P("a.prt.10"), Component.FindLatestProeFile(P("a.prt"), out int latest));
            Assert.Equal(10, latest);
            // Starting from a revisioned path still collects the plain a.prt and all of its
            // revisions; the ordinal sort only fixes the expected order.
            Assert.Equal(new[] { "a.prt", "a.prt.1", "a.prt.10", "a.prt.2" }, Component.CollectProeVersionedFile(P("a.prt.1")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The next revision is one past the highest present, 10, not one past the given 2.
            Assert.Equal(P("a.prt.11"), Component.GenerateNextRevisionNumberProeFilePath(P("a.prt.2"), out int next));
            Assert.Equal(11, next);
            // With no b.prt files present, numbering starts at .1.
            Assert.Equal(P("b.prt.1"), Component.GenerateNextRevisionNumberProeFilePath(P("b.prt"), out next));

            var missing = Path.Combine(dir, "none", "a.prt");
            // In a missing folder the path comes back unchanged with revision 0.
            Assert.Equal(missing, Component.FindLatestProeFile(missing, out latest));
            Assert.Equal(0, latest);
        }

        [Fact]
        public void RevisionIsReadFromTheLastExtensionOnly()
        {
            var withRevision = Path.Combine("d", "a.prt.12");

            Assert.True(Component.IsProeFilePathWithRevision(withRevision));
            Assert.False(Component.IsProeFilePathWithRevision("a.prt"));
            Assert.Equal(12, Component.GetProeFileRevision(withRevision));
            // Without a numeric last extension the revision is -1.
            Assert.Equal(-1, Component.GetProeFileRevision("a.prt"));
            Assert.Equal("a", Component.GetProeSpecName(withRevision));
            Assert.Equal("a", Component.GetProeSpecName("a.prt"));
            Assert.Equal("a.prt", Component.GetProeFileNameWithoutRevision(withRevision));
            Assert.Equal(Path.Combine("d", "a.prt"), Component.GetProeFilePathWithoutRevision(withRevision));
            Assert.Equal("a.prt", Component.GetProeFilePathWithoutRevision("a.prt"));
        }
    }
}

/*
 * Uses plain SQLite queries through Rows to read back the database that IncrementalDb.Write
 * builds, and checks how ElyLicense refuses. Each component becomes one ElCVISet row with two
 * ElCVIEntry rows, joined through ElCVI, and the version tables get fixed rows. The license test
 * places and removes a file beside the library's assembly, so it changes that folder while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Elysium.ComponentLib;
using Xunit;

namespace ComponentLib.Tests
{
    public class IncrementalDbTests
    {
        const string TimePast = "Thu Dec 31 15:00:00 1970 GMT";
        /// <summary>
        /// Built from the current year, so this expected value follows the clock; together with
        /// TimePast it gives the two times the entries are expected to hold.
        /// </summary>
        static readonly string TimeFuture = $"Tue Jun 03 22:50:00 {DateTime.Now.Year + 1} GMT";

        static string NewDbPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");

        static List<string> Rows(string path, string sql)
        {
            var rows = new List<string>();
            using (var conn = new SQLiteConnection("Data Source = " + path))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row becomes its column values joined by |, so a NULL column
                            // shows as an empty field, as in the trailing | of the ElCVISet rows.
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
                        }
                    }
                }
            }
            return rows;
        }

        const string EntrySql = "SELECT c.ElCVISetID, c.Key, e.Key, e.Value FROM ElCVI c JOIN ElCVIEntry e ON e.ElCVIID = c.ID ORDER BY c.ID";

        [Fact]
        public void WritesOneSetWithSourceAndTargetEntriesPerComponent()
        {
            var notes = new List<string>();
            var db = new IncrementalDb(false, notes.Add, "/src");
            db.AddComponent("a.epf", "out/a.prt", true);
            db.AddComponent("b.epf", "out/b.prt", false);
            var path = NewDbPath();

            db.Write(path);

            // The third AddComponent argument shows as [m] when true and [-] when false.
            Assert.Equal(new[] { "Adding [m] component a.epf->out/a.prt", "Adding [-] component b.epf->out/b.prt" }, notes);
            Assert.Equal(new[] { "a.epf|out/a.prt|/src|1|", "b.epf|out/b.prt|/src|1|" },
                Rows(path, "SELECT EPFName, TargetRelativePath, SourceCADFilePath, ComponentType, SourceCADFileName FROM ElCVISet ORDER BY ID"));
            // Of the two components, only the one added with true gets the past time on
            // EPFVersion; both TargetVersion entries get the future time.
            Assert.Equal(new[] {
                "1|EPFVersion|0|" + TimePast, "1|TargetVersion|0|" + TimeFuture,
                "2|EPFVersion|0|" + TimeFuture, "2|TargetVersion|0|" + TimeFuture }, Rows(path, EntrySql));
            Assert.Equal(new[] { "8|1|0" }, Rows(path, "SELECT Major, Minor, ReleaseNo FROM ElDBVersion"));
            Assert.Equal(new[] { "1|0|0" }, Rows(path, "SELECT Major, Minor, ReleaseNo FROM ElDBBackupVersion"));
        }

        [Fact]
        public void CapturerKeepsTheEpfNameOnTheTargetSideAndAnExistingDatabaseIsRefused()
        {
            // With true first, the second AddComponent argument goes to EPFName,
            // TargetRelativePath stays empty, and the entries use the SourceVersion and EPFVersion
            // keys.
            var db = new IncrementalDb(true, null);
            db.AddComponent("a.sldprt", "a.epf", true);
            var path = NewDbPath();

            db.Write(path);

            Assert.Equal(new[] { "a.sldprt|a.epf|" }, Rows(path, "SELECT SourceCADFileName, EPFName, TargetRelativePath FROM ElCVISet"));
            Assert.Equal(new[] { "1|SourceVersion|0|" + TimePast, "1|EPFVersion|0|" + TimeFuture }, Rows(path, EntrySql));
            // Writing to a path that already holds the database throws from SQLite and adds no
            // rows, as the single ID below shows.
            Assert.Throws<SQLiteException>(() => db.Write(path));
            Assert.Single(Rows(path, "SELECT ID FROM ElCVISet"));
        }
    }

    public class ElyLicenseTests
    {
        [Fact]
        public void RefusesWhenTheWrapperIsAbsentOrUnsigned()
        {
            var dir = Path.GetDirectoryName(new Uri(typeof(ElyLicense).Assembly.CodeBase).LocalPath);
            var wrapper = Path.Combine(dir, "EllWrapper.dll");
            // Without the wrapper the check throws FileNotFoundException or a subclass of it,
            // hence ThrowsAny.
            File.Delete(wrapper);
            Assert.ThrowsAny<FileNotFoundException>(() => ElyLicense.InvokeLicenseExistenceCheck("HasLicense"));

            // Any unsigned assembly under that name: here a copy of this library.
            File.Copy(typeof(ElyLicense).Assembly.Location, wrapper);
            try
            {
                Assert.False(ElyLicense.InvokeLicenseExistenceCheck("HasLicense"));
            }
            finally
            {
                File.Delete(wrapper);
            }
        }
    }
}

/*
 * Checks that TranslationConfiguration survives a save and a reload from its file. The constructor
 * points XDG_DATA_HOME at a fresh temp folder, and Dispose restores the previous value and deletes
 * that folder, so no saved state carries from one test to the next. One test round-trips the
 * histories, the previous export choices and the parameter sets. The other shows that Save(true)
 * writes a temporary copy that Load(true) prefers to the stored file until RemoveTempFile deletes
 * it.
 */
using System;
using System.IO;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// TranslationConfiguration keeps its file under the local application data folder, which Mono takes from
    /// XDG_DATA_HOME: each test points that at a folder of its own.
    /// </summary>
    [Collection("LocalApplicationData")]
    public class TranslationConfigurationTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps repeated or parallel runs apart. Nothing here creates the folder,
        /// so Dispose deletes it only if Save made it.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "transconf_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read as a field initializer, before the constructor body overwrites the variable.
        /// Restoring a null value removes the variable again.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public TranslationConfigurationTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _directory);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            if (Directory.Exists(_directory))
                Directory.Delete(_directory, true);
        }

        [Fact]
        public void SavedHistoriesAndChoicesLoadBack()
        {
            var configuration = TranslationConfiguration.Load(false);
            // A fresh folder holds no stored configuration, so the history starts empty and
            // GetLast gives null.
            Assert.Null(configuration.ImportDirectoryHistory.GetLast());
            configuration.ImportDirectoryHistory.Add(@"C:\in\a");
            configuration.ImportDirectoryHistory.Add(@"C:\in\b");
            // This path differs from the first entry only in case. After the reload, GetLast must
            // return this last-added spelling.
            configuration.ImportDirectoryHistory.Add(@"C:\IN\A");
            configuration.ExportDirectoryHistory.Add(@"C:\out");
            configuration.ImportDestinationDirectoryHistory.Add(@"C:\imported");
            configuration.PreviousExportCadId = "7";
            configuration.PreviousExportCadIdToElVersion["7"] = "2020";
            configuration.PreviousSolrevioParameters.Add(new SolrevioParameterData("7", "8", "WRITER", "READER"));
            configuration.Save();

            var loaded = TranslationConfiguration.Load(false);

            Assert.Equal(@"C:\IN\A", loaded.ImportDirectoryHistory.GetLast());
            Assert.Equal(@"C:\out", loaded.ExportDirectoryHistory.GetLast());
            Assert.Equal(@"C:\imported", loaded.ImportDestinationDirectoryHistory.GetLast());
            Assert.Equal("7", loaded.PreviousExportCadId);
            Assert.Equal("2020", loaded.PreviousExportCadIdToElVersion["7"]);
            // Assert.Single also checks that exactly one parameter set was stored.
            var parameters = Assert.Single(loaded.PreviousSolrevioParameters);
            Assert.Equal("8", parameters.TargetCadId);
            Assert.Equal("READER", parameters.ReaderParameters.ParameterSection);
        }

        [Fact]
        public void TemporaryCopyIsSeenOnlyUntilRemoved()
        {
            var configuration = TranslationConfiguration.Load(true);
            configuration.OutputFilePathForUILessMode = @"C:\out\stored.stp";
            // Save(false) writes the stored file. The following Save(true) writes the session
            // value to the temporary copy only.
            configuration.Save(false);
            configuration.OutputFilePathForUILessMode = @"C:\out\session.stp";
            configuration.Save(true);

            Assert.Equal(@"C:\out\session.stp", TranslationConfiguration.Load(true).OutputFilePathForUILessMode);
            // Load(false) ignores the temporary copy and still sees the value stored first.
            Assert.Equal(@"C:\out\stored.stp", TranslationConfiguration.Load(false).OutputFilePathForUILessMode);
            TranslationConfiguration.RemoveTempFile();
            // Once the temporary copy is gone, Load(true) falls back to the stored file.
            Assert.Equal(@"C:\out\stored.stp", TranslationConfiguration.Load(true).OutputFilePathForUILessMode);
        }
    }
}

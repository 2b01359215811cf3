/*
 * Checks that the files a translation leaves in a session directory read back correctly. The
 * progress list is saved by ProgressInfoList and read back with Json.NET. The batch XML log is
 * loaded per component through SolrevioXmlLog.Load. xUnit builds a new instance for each test, so
 * every test gets its own temporary directory: the constructor creates it and Dispose removes it.
 */
using System;
using System.IO;
using Elysium.SolrevioLite.Model;
using Newtonsoft.Json;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// The files a translation leaves in its session working directory, read back the way the job scheduler reads them.
    /// </summary>
    public class JobDataTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets a folder
        /// name of its own.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "jobdata_" + Guid.NewGuid().ToString("N"));

        public JobDataTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            // The recursive flag is required because the tests leave files behind; without it
            // Delete throws on a non-empty directory.
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void ProgressListIsReadBackWithTheRunningComponentAsCurrent()
        {
            var list = new ProgressInfoList();
            // Each service id is updated twice. The read-back list keeps first-seen order
            // ("writer", "reader") with each one's latest value (100, 40). The last update,
            // "reader" at 40, becomes the current entry.
            list.Update("writer", 0);
            list.Update("reader", 0);
            list.Update("writer", 100);
            list.Update("reader", 40);
            var path = list.Save(_directory);

            // as JobSchedulerViewModel.UpdateTranslationProgress reads it
            Assert.Equal(Path.Combine(_directory, "progress_info_list.json"), path);
            // Deserializing with Json.NET instead of a dedicated reader checks the JSON shape
            // itself, including that CurrentProgressInfo survives the round trip.
            var read = JsonConvert.DeserializeObject<ProgressInfoList>(File.ReadAllText(path));
            Assert.Equal(new[] { "writer", "reader" }, read.List.ConvertAll(info => info.ServiceId));
            Assert.Equal(new[] { 100, 40 }, read.List.ConvertAll(info => info.Progress));
            Assert.Equal("reader", read.CurrentProgressInfo.ServiceId);
            Assert.Equal(40, read.CurrentProgressInfo.Progress);
        }

        [Fact]
        public void XmlLogGivesTheOutputFileOfEachComponent()
        {
            var path = Path.Combine(_directory, "elybatch_log.xml");
            // The writer's ProcessInfo has an unrelated Other element before OutputFile, so Load
            // must skip elements it does not map.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ElyBatchLog>\n" +
                "  <Writer><ProcessInfo><Other /><OutputFile FileName=\"C:\\work\\model.enf\" /></ProcessInfo></Writer>\n" +
                "  <Reader><ProcessInfo><OutputFile FileName=\"C:\\out\\model.stp\" /></ProcessInfo></Reader>\n</ElyBatchLog>\n");

            var log = SolrevioXmlLog.Load(path);

            Assert.Equal(@"C:\work\model.enf", log.WriterSolrevioLog.ProcessInfo.OutputFile.FileName);
            Assert.Equal(@"C:\out\model.stp", log.ReaderSolrevioLog.ProcessInfo.OutputFile.FileName);
        }

        [Fact]
        public void XmlLogThatIsMissingOrBrokenLoadsAsNull()
        {
            var path = Path.Combine(_directory, "elybatch_log.xml");
            // Nothing has been written to this path yet, so this first call covers the
            // missing-file case.
            Assert.Null(SolrevioXmlLog.Load(path));

            // a component that stopped while writing its log
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ElyBatchLog>\n  <Reader><ProcessInfo>");
            Assert.Null(SolrevioXmlLog.Load(path));
        }
    }
}

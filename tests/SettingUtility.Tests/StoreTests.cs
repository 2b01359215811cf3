/*
 * Tests the V2 settings store in this run's temporary folder. Values written per product, version
 * and scope come back through the specific read calls, and missing ones give a nonzero result. The
 * shared manager's write lock keeps out a second holder until it is released. Each store test
 * writes under its own series name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Elysium.SettingUtility;
using SettingUtilImpl;
using Xunit;

namespace SettingUtility.Tests
{
    public class StoreTests
    {
        [Fact]
        public void V2ReadsBackWhatTheStoreHoldsForProductVersionAndScope()
        {
            var store = TestFolders.Load("Acme", "Reads");
            // Scope 2 gets the full set and scope 0 only a different Language, so each read below
            // also shows which scope it came from.
            store.WriteAllSettings(new Dictionary<string, string>
            {
                ["Language"] = "ja",
                ["Cad/10/V5/IsEnabled"] = "True",
                ["Cad/10/V5/Port"] = "7000",
                ["Translation/20/DefaultCadVersion"] = "V6",
                ["ScenarioDirectory/Standard"] = @"C:\scenarios",
            }, 2, "App", "1.0");
            store.WriteAllSettings(new Dictionary<string, string> { ["Language"] = "de" }, 0, "App", "1.0");

            var read = TestFolders.Load("Acme", "Reads");
            Assert.Equal(0, read.ReadSettings("Language", out var language, 2, "App", "1.0"));
            Assert.Equal("ja", language);
            Assert.Equal(0, read.ReadSettings("Language", out language, 0, "App", "1.0"));
            Assert.Equal("de", language);
            Assert.Equal(0, read.ReadTranslationSettings("20", "DefaultCadVersion", out var version, 2, "App", "1.0"));
            Assert.Equal("V6", version);
            // The key Cad/10/V5/Port comes back split into id 10, version V5, name Port and value
            // 7000.
            Assert.Equal(0, read.ReadAllCadSettings(out var cad, 2, "App", "1.0"));
            Assert.Equal(new[] { Tuple.Create("10", "V5", "IsEnabled", "True"), Tuple.Create("10", "V5", "Port", "7000") }, cad);
            // The ids come from both the Cad and the Translation keys: 10 and 20.
            Assert.Equal(0, read.ReadCadId(out var cadIds, 2, "App", "1.0"));
            Assert.Equal(new[] { "10", "20" }, cadIds);
            Assert.Equal(0, read.ReadScenarioDirectory(out var scenarios, 2, "App", "1.0"));
            Assert.Equal("Standard", scenarios[0].Label);
            Assert.Equal(@"C:\scenarios", scenarios[0].Path);

            // After the writes above, the store folder lies under the test root and holds
            // Settings.xml.
            Assert.Equal(0, read.GetSettingsDirectory(out var directory, 2, "App", "1.0"));
            Assert.StartsWith(TestFolders.Root, directory);
            Assert.True(File.Exists(Path.Combine(directory, "Settings.xml")));
        }

        [Fact]
        public void MissingValueIsReported()
        {
            var store = TestFolders.Load("Acme", "Missing");
            store.WriteAllSettings(new Dictionary<string, string> { ["Language"] = "ja" }, 2, "App", "1.0");

            // Each read differs from what was written in one thing: the key, the version, the
            // scope or the company. The last two ask for CAD and scenario entries that were never
            // written.
            Assert.NotEqual(0, store.ReadSettings("LogLevel", out _, 2, "App", "1.0"));
            Assert.NotEqual(0, store.ReadSettings("Language", out _, 2, "App", "2.0"));
            Assert.NotEqual(0, store.ReadSettings("Language", out _, 1, "App", "1.0"));
            Assert.NotEqual(0, TestFolders.Load("Other", "Missing").ReadSettings("Language", out _, 2, "App", "1.0"));
            Assert.NotEqual(0, store.ReadAllCadSettings(out _, 2, "App", "1.0"));
            Assert.NotEqual(0, store.ReadScenarioDirectory(out _, 2, "App", "1.0"));
        }

        [Fact]
        public void DefaultProductIsTheSameWhetherItsCompanyAndSeriesAreNamedOrNot()
        {
            // Preference passes the product configuration's (none), SettingUtil.exe /Company:Elysium [/Series:3DxSUITE]
            TestFolders.Load(null, null).WriteAllSettings(new Dictionary<string, string> { ["Language"] = "ja" }, 2, "DefaultProduct", "1.0");
            Assert.Equal(0, TestFolders.Load("Elysium", null).ReadSettings("Language", out var language, 2, "DefaultProduct", "1.0"));
            Assert.Equal("ja", language);
            Assert.Equal(0, TestFolders.Load("Elysium", "3DxSUITE").ReadSettings("Language", out language, 2, "DefaultProduct", "1.0"));
        }

        [Fact]
        public void WriteLockIsExclusiveAndReleased()
        {
            var manager = SUSettingsManager.GetInstance();
            var holding = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // LongRunning gives each task a thread of its own, so a Lock that blocks never holds
            // up a pool thread the other task needs.
            var first = Task.Factory.StartNew(() =>
            {
                manager.Lock();
                holding.Set();
                release.Wait();
                manager.Unlock();
            }, TaskCreationOptions.LongRunning);
            Assert.True(holding.Wait(5000));

            var secondLocked = new ManualResetEventSlim();
            var second = Task.Factory.StartNew(() =>
            {
                manager.Lock();
                secondLocked.Set();
                manager.Unlock();
            }, TaskCreationOptions.LongRunning);
            // The second Lock must still be waiting after 300 ms, while the first holder waits for
            // release.
            Assert.False(secondLocked.Wait(300));

            release.Set();
            // After release, the second task gets the lock within five seconds, and both tasks
            // finish.
            Assert.True(secondLocked.Wait(5000));
            Assert.True(Task.WaitAll(new[] { first, second }, 5000));
        }

        [Fact]
        public void WriteTransactionHandsBackTheManagerItLocked()
        {
            var manager = new SUSettingsManager();
            // The transaction type is not public, so it is found by name and built through its
            // non-public constructor with the manager; Dispose runs at the end of the using block.
            var type = typeof(SUSettingsManager).Assembly.GetType("Elysium.SettingUtility.SettingUtilityWriteTransaction");
            using (var transaction = (IDisposable)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { manager }, null))
            {
                Assert.Same(manager, type.GetProperty("SettingsManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transaction));
            }
        }
    }
}

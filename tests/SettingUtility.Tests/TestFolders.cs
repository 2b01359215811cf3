/*
 * Creates one temporary root per test run, and the static constructor points the store and
 * shortcut folder variables under it before any test uses them. Load opens the V2 store there for
 * a company and series, either of which may be null.
 */
using System;
using System.IO;
using Elysium.SettingUtility;
using SettingUtilImpl;

namespace SettingUtility.Tests
{
    /// <summary>Points the store and the shortcut folders of this test run at a temporary folder.</summary>
    internal static class TestFolders
    {
        internal static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "su_tests_" + Guid.NewGuid().ToString("N"))).FullName;

        static TestFolders()
        {
            Environment.SetEnvironmentVariable(SUSettingsManager.DataDirectoryVariable, Path.Combine(Root, "store"));
            Environment.SetEnvironmentVariable(CadShortcut.ShortcutDirectoryVariable, Path.Combine(Root, "shortcuts"));
        }

        internal static V2.ISettingUtility Load(string company, string series)
        {
            return V2.Load(Root, new V2.ProductInfo { Company = company, Series = series });
        }
    }
}

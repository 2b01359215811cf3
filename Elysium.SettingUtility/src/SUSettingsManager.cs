using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Elysium.SettingUtility;

namespace SettingUtilImpl
{
    /// <summary>
    /// 設定ストアのファイルを管理します。ストアは範囲 (全ユーザー / 個人) ごとのフォルダーの下に
    /// Company\Series\AppName\Versions\AppVersion と分かれ、各フォルダーの Settings.xml に名前と値を持ちます。
    /// 書き込みは Lock から Unlock までの間に行います (SettingUtilityWriteTransaction)。
    /// </summary>
    public class SUSettingsManager
    {
        /// <summary>Set, it holds the three scope folders AllUser, AppData and LocalAppData instead of the user's own folders.</summary>
        public const string DataDirectoryVariable = "ELY_E3DS_SETTING_UTILITY_DATA_DIR";
        private const string FileName = "Settings.xml";

        private static readonly SUSettingsManager instance = new SUSettingsManager();
        // One writer at a time in this session; the wait is per thread, so Lock and Unlock run on one thread.
        private readonly Mutex writeLock = new Mutex(false, @"Local\Elysium.SettingUtility.SUSettingsManager");

        public static SUSettingsManager GetInstance()
        {
            return instance;
        }

        public void Lock()
        {
            try
            {
                writeLock.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without Unlock; the lock is ours now.
            }
        }

        public void Unlock()
        {
            writeLock.ReleaseMutex();
        }

        internal string GetSettingsDirectory(V2.ProductInfo productInfo, int user, string appName, string appVersion)
        {
            // No company (series) is the default product's, as AdtInstallation names it: Preference passes the product
            // configuration's values, SettingUtil.exe gets /Company: /Series: only for a modified product.
            var company = string.IsNullOrEmpty(productInfo?.Company) ? "Elysium" : productInfo.Company;
            var series = string.IsNullOrEmpty(productInfo?.Series) && company == "Elysium" ? "3DxSUITE" : productInfo?.Series;
            var parts = new List<string> { GetScopeDirectory(user), company, series, appName };
            if (!string.IsNullOrEmpty(appVersion))
            {
                parts.Add("Versions");
                parts.Add(appVersion);
            }
            return Path.Combine(parts.Where(p => !string.IsNullOrEmpty(p)).ToArray());
        }

        private static string GetScopeDirectory(int user)
        {
            // 0: AllUser (公開ドキュメント), 1: AppData, 2: LocalAppData
            var scope = user == 0 ? "AllUser" : user == 1 ? "AppData" : user == 2 ? "LocalAppData" : null;
            if (scope == null)
            {
                throw new ArgumentOutOfRangeException(nameof(user));
            }
            var root = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            if (!string.IsNullOrEmpty(root))
            {
                return Path.Combine(root, scope);
            }
            return Environment.GetFolderPath(user == 0 ? Environment.SpecialFolder.CommonDocuments
                : user == 1 ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>Names and values of one folder, sorted by name; empty when the folder holds no settings.</summary>
        internal SortedDictionary<string, string> ReadSettings(string directory)
        {
            var settings = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                foreach (var element in XDocument.Load(path).Root.Elements("Setting"))
                {
                    settings[(string)element.Attribute("Name")] = (string)element.Attribute("Value");
                }
            }
            return settings;
        }

        /// <summary>Replaces the folder's settings; the caller holds the lock.</summary>
        internal void WriteSettings(string directory, IDictionary<string, string> settings)
        {
            Directory.CreateDirectory(directory);
            new XDocument(new XElement("Settings", settings.Select(s => new XElement("Setting",
                new XAttribute("Name", s.Key), new XAttribute("Value", s.Value ?? string.Empty))))).Save(Path.Combine(directory, FileName));
        }
    }
}

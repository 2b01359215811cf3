/*
 * Implements the V2 settings API over SUSettingsManager. Each call maps user, app name and version
 * to a folder, reads that folder's Settings.xml into an ordinal-sorted dictionary, and answers
 * either by exact key or by splitting keys with a known prefix at slashes. On reads, a negative
 * user merges the three scopes in order. Writes go to one scope and replace its whole file under
 * the manager's write lock. The company and series passed to Load shape the folder path for every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SettingUtilImpl;

namespace Elysium.SettingUtility
{
    /// <summary>
    /// 設定ストアの V2 API。各メソッドは 0 で成功、NotFound で値がないことを返します。
    /// user は 0: 全ユーザー、1: AppData、2: LocalAppData です。
    /// -1 (指定なし) は読み込みだけで、全ユーザー、AppData、LocalAppData の順に重ねた値 (後のものが優先) です。
    /// 名前の書き方: CAD の設定は "Cad/{CadId}/{ElVersion}/{Key}"、CAD ごとの変換設定は
    /// "Translation/{CadId}/{Key}"、シナリオフォルダーは "ScenarioDirectory/{Label}" (値がパス)、
    /// アプリケーションのインストール先は全ユーザーの "InstallDirectory"、それ以外はそのままの名前です。
    /// </summary>
    public static class V2
    {
        internal const int Success = 0;
        internal const int NotFound = 1;

        public interface ISettingUtility
        {
            int ReadSettings(string key, out string value, int user, string appName, string appVersion);
            int ReadScenarioDirectory(out List<ScenarioDirectory> list, int user, string appName, string appVersion);
            int ReadAllCadSettings(out List<Tuple<string, string, string, string>> list, int user, string appName, string appVersion);
            int ReadCadId(out List<string> cadIdList, int user, string appName, string appVersion);
            int ReadTranslationSettings(string cadId, string key, out string value, int user, string appName, string appVersion);
            int GetSettingsDirectory(out string directory, int user, string appName, string appVersion);
            int GetInstallDirectory(out string directory, string application, string appVersion);
            int ReadAllSettings(out SortedDictionary<string, string> settings, int user, string appName, string appVersion);
            int WriteAllSettings(IDictionary<string, string> settings, int user, string appName, string appVersion);
        }

        public class ProductInfo
        {
            public string Company { get; set; }
            public string Series { get; set; }
        }

        public class ScenarioDirectory
        {
            public string Label { get; set; }
            public string Path { get; set; }
        }

        /// <param name="loadDirectory">the setting utility's own folder; the store's files lie in the scope folders and need nothing from it</param>
        public static ISettingUtility Load(string loadDirectory, ProductInfo productInfo)
        {
            // A null product info becomes an empty one, which GetSettingsDirectory treats as the
            // default company and series.
            return new SettingUtilityV2(productInfo ?? new ProductInfo());
        }

        private sealed class SettingUtilityV2 : ISettingUtility
        {
            private readonly ProductInfo productInfo;
            /// <summary>
            /// Every instance shares the one manager and therefore its write lock.
            /// </summary>
            private SUSettingsManager Manager => SUSettingsManager.GetInstance();

            internal SettingUtilityV2(ProductInfo productInfo)
            {
                this.productInfo = productInfo;
            }

            public int GetSettingsDirectory(out string directory, int user, string appName, string appVersion)
            {
                directory = Manager.GetSettingsDirectory(productInfo, user, appName, appVersion);
                return Success;
            }

            public int ReadAllSettings(out SortedDictionary<string, string> settings, int user, string appName, string appVersion)
            {
                // Any negative user merges scopes 0, 1 and 2 in that order, with later scopes
                // overwriting earlier ones: "A" set to "1" for all users and to "2" in AppData
                // reads as "2".
                if (user < 0)
                {
                    settings = new SortedDictionary<string, string>(StringComparer.Ordinal);
                    foreach (var scope in new[] { 0, 1, 2 })
                    {
                        foreach (var setting in Manager.ReadSettings(Manager.GetSettingsDirectory(productInfo, scope, appName, appVersion)))
                        {
                            settings[setting.Key] = setting.Value;
                        }
                    }
                    return Success;
                }
                // Only 0, 1 and 2 name folders; any other non-negative user makes
                // GetScopeDirectory throw ArgumentOutOfRangeException.
                settings = Manager.ReadSettings(Manager.GetSettingsDirectory(productInfo, user, appName, appVersion));
                return Success;
            }

            public int WriteAllSettings(IDictionary<string, string> settings, int user, string appName, string appVersion)
            {
                // The folder is resolved before the lock is taken, so a bad user throws here; a
                // negative user throws too, since writes have no merged scope.
                var directory = Manager.GetSettingsDirectory(productInfo, user, appName, appVersion);
                using (new SettingUtilityWriteTransaction(Manager))
                {
                    // The file is rebuilt from settings alone, so any name missing from the
                    // dictionary is removed from the store.
                    Manager.WriteSettings(directory, settings);
                }
                return Success;
            }

            public int ReadSettings(string key, out string value, int user, string appName, string appVersion)
            {
                // Uses the same merge rules as ReadAllSettings; NotFound comes back only when the
                // exact, case-sensitive name is absent, and value is then null.
                ReadAllSettings(out var settings, user, appName, appVersion);
                return settings.TryGetValue(key, out value) ? Success : NotFound;
            }

            public int ReadTranslationSettings(string cadId, string key, out string value, int user, string appName, string appVersion)
            {
                // For cadId "114" and key "Mode" the name read is "Translation/114/Mode".
                return ReadSettings("Translation/" + cadId + "/" + key, out value, user, appName, appVersion);
            }

            public int GetInstallDirectory(out string directory, string application, string appVersion)
            {
                // Always reads from the all-users scope, with application as the app name.
                return ReadSettings("InstallDirectory", out directory, 0, application, appVersion);
            }

            /// <summary>The parts of the names that begin with prefix, split into count pieces, with their values.</summary>
            private List<string[]> ReadParts(string prefix, int count, int user, string appName, string appVersion)
            {
                ReadAllSettings(out var settings, user, appName, appVersion);
                // Split keeps at most count pieces, the last one holding any further slashes, and
                // the value is appended. With prefix "Cad" and count 3, "Cad/114/V1/Path/Sub"
                // gives ["114", "V1", "Path/Sub", value], while "Cad/114" gives two items and is
                // dropped for not having count + 1.
                return settings.Where(s => s.Key.StartsWith(prefix + "/", StringComparison.Ordinal))
                    .Select(s => s.Key.Substring(prefix.Length + 1).Split(new[] { '/' }, count).Concat(new[] { s.Value }).ToArray())
                    .Where(p => p.Length == count + 1).ToList();
            }

            public int ReadScenarioDirectory(out List<ScenarioDirectory> list, int user, string appName, string appVersion)
            {
                // With one piece, the whole rest of the name, slashes included, is the label.
                list = ReadParts("ScenarioDirectory", 1, user, appName, appVersion).Select(p => new ScenarioDirectory { Label = p[0], Path = p[1] }).ToList();
                // The list is empty, never null, when NotFound is returned.
                return list.Count > 0 ? Success : NotFound;
            }

            public int ReadAllCadSettings(out List<Tuple<string, string, string, string>> list, int user, string appName, string appVersion)
            {
                list = ReadParts("Cad", 3, user, appName, appVersion).Select(p => Tuple.Create(p[0], p[1], p[2], p[3])).ToList();
                return list.Count > 0 ? Success : NotFound;
            }

            public int ReadCadId(out List<string> cadIdList, int user, string appName, string appVersion)
            {
                // Ids come from both CAD and translation names. Distinct keeps first appearances,
                // so CAD ids stay in sorted order ahead of ids found only in translation names.
                cadIdList = ReadParts("Cad", 3, user, appName, appVersion).Concat(ReadParts("Translation", 2, user, appName, appVersion))
                    .Select(p => p[0]).Distinct().ToList();
                return cadIdList.Count > 0 ? Success : NotFound;
            }
        }
    }
}

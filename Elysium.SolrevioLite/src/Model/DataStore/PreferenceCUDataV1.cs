/*
 * Reads, writes and clears application preferences held by a separate setting utility, either
 * through the in-process ISettingUtility object or, when that object is null, by running the
 * utility's executable with command-line switches and passing JSON through a temp file. Each
 * public entry point first checks whether the current process is the utility itself: if so it
 * works on the utility's stores directly (the SU methods), otherwise on a merged view whose
 * license, scenario and on-memory values can be overridden by a small JSON file in the app's local
 * data directory (the SL methods). Loaded results are kept in a static map keyed by user type, app
 * name, version and recursive flag; writes that find differences and every clear empty that map so
 * later loads re-read the stores. Writes compare the new preference with a freshly loaded one and
 * store only the differences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Elysium.SolrevioLite.Properties;
using Elysium.SettingUtility.V1;

namespace Elysium.SolrevioLite.Model.DataStore
{
    /// <summary>
    /// All members are static. Instances only carry data: they are serialized to and from JSON,
    /// compared field by field, and kept in the shared map below.
    /// </summary>
    class PreferenceCUDataV1 : PreferenceCUDataBase
    {
        private const string readCommand = "/Command:Read";
        private const string writeCommand = "/Command:Write";
        /// <summary>
        /// Name of the local override file read and written by the SL methods; it lives in the
        /// directory returned by GetAppDataDirectory(appName, null).
        /// </summary>
        private const string FileNameSLPreferenceV1 = "sl_preference_v1.json";
        /// <summary>
        /// Used twice: to build the executable path and, by bare file name, to tell whether the
        /// current process is the utility itself.
        /// </summary>
        static private readonly string settingUtilFileName = "SettingUtil.exe";
        /// <summary>
        /// Get the setting utility executable path
        /// </summary>
        static private string settingUtilExe
        {
            // Recomputed on each access. A non-empty override variable wins; otherwise the fixed
            // folder under the 64-bit common program files directory (from CommonProgramW6432) is
            // used, and the executable name is appended in either case.
            get
            {
                string specifiedDir = Environment.GetEnvironmentVariable("ELY_E3DS_SETTING_UTILITY_DIR");
                string settingUtilDir = (!String.IsNullOrEmpty(specifiedDir)) ? specifiedDir :
                    Path.Combine(Environment.GetEnvironmentVariable("CommonProgramW6432"), @"Elysium\3DxSUITE\Setting Utility");
                return Path.Combine(settingUtilDir, settingUtilFileName);
            }
        }

        /// <summary>
        /// Decides every SU-versus-SL branch in this class.
        /// </summary>
        static private bool IsCalledFromSettingUtil()
        {
            // Only the file name of the main module is compared, with ordinal case-sensitive
            // equality, so the directory the process runs from does not matter but the exact
            // spelling of the name does.
            return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName) == settingUtilFileName;
        }

        /// <summary>
        /// User information
        /// </summary>
        public enum UserType
        {
            /// <summary>
            /// Its integer value is what reaches the utility, both as the /User: switch and as the
            /// user argument of ISettingUtility calls. WriteSUSettings reads its baseline with this
            /// value for every target other than AllUser.
            /// </summary>
            Unspecified = -1,
            AllUser = 0,
            AppData = 1,
            LocalAppData = 2
        }

        /// <summary>
        /// Key is (user type as int, app name, app version, recursive); null app name and version
        /// are valid parts, and the common settings are stored under a null app name.
        /// LoadSUSettings adds entries; LoadSLSettings only looks them up; ClearPreferenceCash
        /// empties the map.
        /// </summary>
        private static Dictionary<System.Tuple<int, string, string, bool>, PreferenceCUDataV1> _preferenceMap =
            new Dictionary<System.Tuple<int, string, string, bool>, PreferenceCUDataV1>();
        /// <summary>
        /// Created once when the type is initialized. Every method checks for null and then falls
        /// back to running the executable, so both routes must stay in step.
        /// </summary>
        private static ISettingUtility settingUtil = ISettingUtility.Load();

        /// <summary>
        /// Load settings
        /// </summary>
        static public bool LoadSettings(UserType userType, string appName, string appVersion, bool recursive, out PreferenceCUDataV1 preference)
        {
            // The utility process works on the stores directly; any other process gets the merged
            // view that includes the local override file.
            if (IsCalledFromSettingUtil())
            {
                return LoadSUSettings(userType, appName, appVersion, recursive, out preference);
            }
            else
            {
                return LoadSLSettings(userType, appName, appVersion, recursive, out preference);
            }
        }

        /// <summary>
        /// Builds the view an app sees: the common settings (null app name, same version and
        /// recursive flag) from LoadSUSettings, copied, then overlaid with the non-null fields of
        /// the local JSON file. Any exception inside, including bad JSON, a parse error from the SU
        /// read or a null directory, ends in a false return.
        /// </summary>
        private static bool LoadSLSettings(UserType userType, string appName, string appVersion, bool recursive, out PreferenceCUDataV1 preference)
        {
            preference = null;
            try
            {
                int intUserType = (int)userType;
                // A cached entry under the same key is returned as it stands, with no local file
                // applied on top.
                if (_preferenceMap.TryGetValue(Tuple.Create(intUserType, appName, appVersion, recursive), out preference) && preference != null)
                {
                    return true;
                }
                // If the common settings cannot be read, a default-constructed object is used so
                // the local file can still supply values.
                if (!LoadSUSettings(userType, null, appVersion, recursive, out preference) || preference == null)
                {
                    preference = new PreferenceCUDataV1();
                }
                // A copy, so the local file below does not change the cached common settings.
                preference = JsonConvert.DeserializeObject<PreferenceCUDataV1>(JsonConvert.SerializeObject(preference));
                // Passing a null version means one file per app; Path.Combine throws when
                // GetAppDataDirectory returns null, and the catch below turns that into false.
                string reducedPreferencePath = Path.Combine(GetAppDataDirectory(appName, null), FileNameSLPreferenceV1);
                if (File.Exists(reducedPreferencePath))
                {
                    using (StreamReader sr = new StreamReader(reducedPreferencePath))
                    {
                        PreferenceCUDataV1 reducedPreference = JsonConvert.DeserializeObject<PreferenceCUDataV1>(sr.ReadToEnd());
                        // Only fields present (non-null) in the local file replace the common
                        // values. For example, a file holding just LicensePort "27001" changes
                        // that field and leaves LicenseServer as read from the common settings.
                        if (reducedPreference.LicenseServer != null)
                        { preference.LicenseServer = reducedPreference.LicenseServer; }
                        if (reducedPreference.LicensePort != null)
                        { preference.LicensePort = reducedPreference.LicensePort; }
                        if (reducedPreference.LicenseType != null)
                        { preference.LicenseType = reducedPreference.LicenseType; }
                        if (reducedPreference.EnableScenarioExecute != null)
                        { preference.EnableScenarioExecute = reducedPreference.EnableScenarioExecute; }
                        // On-memory flags merge per CAD id: ids in the local file overwrite or add
                        // entries, ids missing from it keep their common values.
                        foreach (KeyValuePair<string, bool> kvp in reducedPreference.CadIdToIsOnMemoryMode)
                        {
                            string key = kvp.Key;
                            bool value = kvp.Value;
                            if (reducedPreference.CadIdToIsOnMemoryMode == null)
                            { reducedPreference.CadIdToIsOnMemoryMode = new Dictionary<string, bool>(); }
                            preference.CadIdToIsOnMemoryMode[key] = value;
                        }
                    }
                }
            }
            catch
            {
                // Any failure while loading or merging reports false to the caller instead of
                // throwing.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the utility's own stores. With no in-process object it runs the executable with
        /// /Command:Read and parses the JSON it leaves in a temp file. With the object it reads key
        /// by key: for a non-null app name it starts from a copy of the common (null-app) settings
        /// and reads only four license and scenario values at app level; for a null app name it
        /// reads every value, the CAD configurations and the per-CAD translation settings. Non-null
        /// results are cached under the full key.
        /// </summary>
        private static bool LoadSUSettings(UserType userType, string appName, string appVersion, bool recursive, out PreferenceCUDataV1 preference)
        {
            int intUserType = (int)userType;
            string tempFileName;
            preference = null;
            // The recursive flag is part of the key even though only the executable route forwards
            // it, so the same read with a different flag is a separate cache entry.
            if (_preferenceMap.TryGetValue(Tuple.Create(intUserType, appName, appVersion, recursive), out preference))
            {
                if (preference != null) return true;
            }
            if (settingUtil == null)
            {
                // No executable and no in-process object: report failure without caching anything.
                if (!File.Exists(settingUtilExe))
                {
                    return false;
                }
                // For example, AppData with app name null, version "V1" and recursive true gives
                // "/Command:Read /User:1 /AppVersion:V1 /Recursive /TargetPath:"<temp path>"".
                // Empty app name or version leaves the switch out.
                string arguments = "/Command:Read /User:"
                    + intUserType.ToString();
                if (!String.IsNullOrEmpty(appName))
                {
                    arguments += " /AppName:" + appName;
                }
                if (!String.IsNullOrEmpty(appVersion))
                {
                    arguments += " /AppVersion:" + appVersion;
                }
                if (recursive)
                {
                    arguments += " /Recursive";
                }
                // GetTempFileName creates an empty file, so the existence check below passes even
                // when the utility writes nothing; the outcome then depends only on what
                // deserializes from its contents.
                tempFileName = Path.GetTempFileName();
                arguments += " /TargetPath:\"" + tempFileName + "\"";
                Process proc = new Process
                {
                    StartInfo = {
                        FileName = settingUtilExe,
                        Arguments = arguments
                    }
                };
                proc.Start();
                // Blocks with no timeout until the utility exits; its exit code is not consulted
                // on this read path.
                proc.WaitForExit();
                proc.Close();
                if (File.Exists(tempFileName))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(tempFileName))
                        {
                            string jsonStr = sr.ReadToEnd();
                            preference = JsonConvert.DeserializeObject<PreferenceCUDataV1>(jsonStr);
                        }
                    }
                    catch
                    {
                        // A parse or read error reports false; the finally still removes the temp
                        // file first.
                        return false;
                    }
                    finally
                    {
                        // The temp file is deleted on both success and failure, so repeated reads
                        // do not leave files behind.
                        File.Delete(tempFileName);
                    }
                }
            }
            else
            {
                // App-level reads layer on top of the common settings: the recursive call fills
                // (and caches) the null-app entry, and the serialize-deserialize round trip gives
                // a separate object to modify.
                if (appName != null)
                {
                    LoadSUSettings(userType, null, appVersion, recursive, out preference);
                    // A copy, so the app-level values below do not change the cached common
                    // settings.
                    preference = JsonConvert.DeserializeObject<PreferenceCUDataV1>(JsonConvert.SerializeObject(preference));
                }
                // With no common object, the three nullable fields are set to null so that values
                // the utility does not hold stay unset instead of keeping whatever the constructor
                // sets.
                if (preference == null)
                {
                    preference = new PreferenceCUDataV1();
                    preference.EnableScenarioExecute = null;
                    preference.SavePreviousTranslationOption = null;
                    preference.LicenseType = null;
                }
                string str;
                // ReadSettings returning 0 means the key was found; any other result leaves the
                // field as it was. Int32.Parse and Boolean.Parse throw on malformed text, and
                // nothing in this method catches that, so the exception reaches the caller.
                if (settingUtil.ReadSettings("LicenseServer", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.LicenseServer = str;
                }
                if (settingUtil.ReadSettings("LicensePort", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.LicensePort = str;
                }
                if (settingUtil.ReadSettings("LicenseType", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.LicenseType = Int32.Parse(str);
                }
                if (settingUtil.ReadSettings("EnableScenarioExecute", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.EnableScenarioExecute = Boolean.Parse(str);
                }
                // Only the four values above exist at app level; the result is cached under the
                // app key and the method returns before the common-only settings are read.
                if (appName != null)
                {
                    _preferenceMap[Tuple.Create(intUserType, appName, appVersion, recursive)] = preference;
                    return true;
                }
                // The values from here on are read only for the common (null app name) settings.
                if (settingUtil.ReadSettings("SavePreviousTranslationOption", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.SavePreviousTranslationOption = Boolean.Parse(str);
                }
                if (settingUtil.ReadSettings("ComponentModuleDirectory", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.ComponentModuleDirectory = str;
                }
                if (settingUtil.ReadSettings("ComponentTimeout", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.ComponentTimeout = Int32.Parse(str);
                }
                if (settingUtil.ReadSettings("EnvironmentVariables", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.EnvironmentVariables = str;
                }
                if (settingUtil.ReadSettings("ScenarioDirectory", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.ScenarioDirectory = str;
                }
                if (settingUtil.ReadSettings("ThirdPartyNoticesPath", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.ThirdPartyNoticesPath = str;
                }
                if (settingUtil.ReadSettings("WorkingDirectory", out str, intUserType, appName, appVersion) == 0)
                {
                    preference.WorkingDirectory = str;
                }
                List<System.Tuple<string, string, string, string>> cadSettingList;
                // The utility returns CAD settings as flat rows (CAD id, ElVersion, setting name,
                // value); the loop regroups them into one configuration per id and version.
                if (settingUtil.ReadAllCadSettings(out cadSettingList, intUserType, appName, appVersion) == 0)
                {
                    // Starts a fresh list, replacing any list the object already held.
                    preference.CadConfigurationList = new List<PreferenceDataV1.CadConfiguration>();
                    foreach (System.Tuple<string, string, string, string> cadSetting in cadSettingList)
                    {
                        //CADに紐づく設定リスト
                        PreferenceDataV1.CadConfiguration cadConfig = preference.CadConfigurationList.Find(
                            delegate(PreferenceDataV1.CadConfiguration existingConfig)
                            {
                                // A configuration is identified by the pair CAD id and ElVersion;
                                // rows with the same pair are merged into one object.
                                return existingConfig.CadId == cadSetting.Item1 && existingConfig.ElVersion == cadSetting.Item2;
                            });
                        if (cadConfig == null)
                        {
                            //CADを新規追加
                            cadConfig = new PreferenceDataV1.CadConfiguration();
                            cadConfig.CadId = cadSetting.Item1;
                            cadConfig.ElVersion = cadSetting.Item2;
                            preference.CadConfigurationList.Add(cadConfig);
                        }
                        // Three setting names map to typed properties; every other name becomes a
                        // parameter. For example, ("A", "2", "Timeout", "30") sets
                        // ParameterDictionary["Timeout"] = "30" on configuration A/2.
                        // Dictionary.Add throws if the same parameter name appears twice for one
                        // id and version.
                        if (cadSetting.Item3 == "IsEnabled")
                        {
                            cadConfig.IsEnabled = Boolean.Parse(cadSetting.Item4);
                        }
                        else if (cadSetting.Item3 == "ReaderAdapterType")
                        {
                            cadConfig.ReaderAdapterType = int.Parse(cadSetting.Item4);
                        }
                        else if (cadSetting.Item3 == "WriterAdapterType")
                        {
                            cadConfig.WriterAdapterType = int.Parse(cadSetting.Item4);
                        }
                        else
                        {
                            cadConfig.ParameterDictionary.Add(cadSetting.Item3, cadSetting.Item4);
                        }
                    }
                }
                List<string> cadIdList;
                // Per-CAD translation settings are read for each CAD id the utility lists; each
                // key found (result 0) sets or overwrites the entry for that id, and a key not
                // found leaves the entry as it was.
                if (settingUtil.ReadCadId(out cadIdList, intUserType, appName, appVersion) == 0)
                {
                    foreach (string cadId in cadIdList)
                    {
                        if (settingUtil.ReadTranslationSettings(cadId, "DefaultCadVersion", ref str, intUserType, appName, appVersion) == 0)
                        {
                            preference.CadIdToDefaultCadVersion[cadId] = str;
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "IsOnMemoryMode", ref str, intUserType, appName, appVersion) == 0)
                        {
                            preference.CadIdToIsOnMemoryMode[cadId] = Boolean.Parse(str);
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "IsWriterOnMemoryMode", ref str, intUserType, appName, appVersion) == 0)
                        {
                            preference.CadIdToIsWriterOnMemoryMode[cadId] = Boolean.Parse(str);
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "UseStandaloneAdapter", ref str, intUserType, appName, appVersion) == 0)
                        {
                            preference.CadIdToUseStandaloneAdapter[cadId] = Boolean.Parse(str);
                        }
                    }
                }
            }
            // Only non-null results are cached, so a failed read is retried on the next call.
            if (preference != null)
            {
                _preferenceMap[Tuple.Create(intUserType, appName, appVersion, recursive)] = preference;
            }
            return preference != null;
        }

        /// <summary>
        /// HashSetに変換する。ただし値がnullのエントリは除く
        /// </summary>
        private static HashSet<string> dictToHashSetWithoutNullValue(Dictionary<string, string> dict)
        {
            // KeyValuePair.ToString renders "[key, value]", so the set holds each key and value
            // together as text. Comparing two such sets with a symmetric difference finds added,
            // removed and changed parameters at once, while entries whose value is null count as
            // absent.
            return new HashSet<string>(
                from d in dict
                where d.Value != null
                select d.ToString());
        }

        /// <summary>
        /// 機能リリースごとに、更新プリファレンスを計算する関数をこのクラスに実装する。<br/>
        /// 更新プリファレンスを作る関数のルール。<br/>
        /// ・引数には、書き込み前プリファレンスと、書き込み後プリファレンスを受け付ける。<br/>
        /// ・戻り値として、★更新した★プリファレンスと、★JUすべき項目があったかフラグ★、を返す。<br/>
        /// ・JUすべき項目がプリファレンスに無かった場合は、あくまで更新する必要が無かっただけだから、正常終了させること。
        /// </summary>
        private static bool CreateUpdatePreference(PreferenceCUDataV1 oldPref, PreferenceCUDataV1 newPref, out PreferenceCUDataV1 updatePref, out bool updated)
        {
            // Computes the delta between two preferences. A scalar is copied only when the new
            // value is non-null and differs, so null means "unchanged" and a value cannot be
            // cleared through this delta. A CAD configuration that is new or differs is copied
            // whole; dictionary entries are copied when new or different, and entries missing from
            // newPref are not reported. The result is always true; updated says whether anything
            // differed.
            updated = false;
            // The three nullable fields start as null so the delta holds only changed values and
            // no constructor default is mistaken for a change.
            updatePref = new PreferenceCUDataV1();
            updatePref.SavePreviousTranslationOption = null;
            updatePref.EnableScenarioExecute = null;
            updatePref.LicenseType = null;
            // For example, old LicensePort "27000" and new "27001" puts "27001" in the delta and
            // sets updated; a new value of null leaves the delta field null whatever the old value
            // was.
            if (newPref.LicenseServer != null && oldPref.LicenseServer != newPref.LicenseServer)
            {
                updatePref.LicenseServer = newPref.LicenseServer;
                updated = true;
            }
            if (newPref.LicensePort != null && oldPref.LicensePort != newPref.LicensePort)
            {
                updatePref.LicensePort = newPref.LicensePort;
                updated = true;
            }
            if (newPref.LicenseType != null && oldPref.LicenseType != newPref.LicenseType)
            {
                updatePref.LicenseType = newPref.LicenseType;
                updated = true;
            }
            if (newPref.EnableScenarioExecute != null && oldPref.EnableScenarioExecute != newPref.EnableScenarioExecute)
            {
                updatePref.EnableScenarioExecute = newPref.EnableScenarioExecute;
                updated = true;
            }
            if (newPref.SavePreviousTranslationOption != null && oldPref.SavePreviousTranslationOption != newPref.SavePreviousTranslationOption)
            { 
                updatePref.SavePreviousTranslationOption = newPref.SavePreviousTranslationOption; 
                updated = true;
            }
            if (newPref.ComponentModuleDirectory != null && oldPref.ComponentModuleDirectory != newPref.ComponentModuleDirectory)
            {
                updatePref.ComponentModuleDirectory = newPref.ComponentModuleDirectory;
                updated = true;
            }
            if (newPref.ComponentTimeout != null && oldPref.ComponentTimeout != newPref.ComponentTimeout)
            {
                updatePref.ComponentTimeout = newPref.ComponentTimeout;
                updated = true;
            }
            if (newPref.EnvironmentVariables != null && oldPref.EnvironmentVariables != newPref.EnvironmentVariables)
            {
                updatePref.EnvironmentVariables = newPref.EnvironmentVariables;
                updated = true;
            }
            if (newPref.ScenarioDirectory != null && oldPref.ScenarioDirectory != newPref.ScenarioDirectory)
            {
                updatePref.ScenarioDirectory = newPref.ScenarioDirectory;
                updated = true;
            }
            if (newPref.ThirdPartyNoticesPath != null && oldPref.ThirdPartyNoticesPath != newPref.ThirdPartyNoticesPath)
            {
                updatePref.ThirdPartyNoticesPath = newPref.ThirdPartyNoticesPath;
                updated = true;
            }
            if (newPref.WorkingDirectory != null && oldPref.WorkingDirectory != newPref.WorkingDirectory)
            {
                updatePref.WorkingDirectory = newPref.WorkingDirectory;
                updated = true;
            }
            // A working copy, so matched configurations can be removed without touching oldPref;
            // whatever remains after the loop is the set of configurations absent from newPref.
            List<PreferenceDataV1.CadConfiguration> oldCadConfigList =
                new List<PreferenceDataV1.CadConfiguration>(oldPref.CadConfigurationList);
            foreach (PreferenceDataV1.CadConfiguration newConfig in newPref.CadConfigurationList)
            {
                PreferenceDataV1.CadConfiguration oldConfig = oldCadConfigList.Find(
                    delegate(PreferenceDataV1.CadConfiguration cadConfig)
                    {
                        return cadConfig.CadId == newConfig.CadId && cadConfig.ElVersion == newConfig.ElVersion;
                    });
                if (oldConfig != null)
                {
                    // Removing the match ensures each old configuration pairs with at most one new
                    // one and does not end up among the leftovers.
                    oldCadConfigList.Remove(oldConfig);
                }
                // The null test comes first, so the parameter comparison below runs only when
                // oldConfig exists.
                bool changed = oldConfig == null || oldConfig.ReaderAdapterType != newConfig.ReaderAdapterType ||
                    oldConfig.WriterAdapterType != newConfig.WriterAdapterType ||
                    oldConfig.IsEnabled != newConfig.IsEnabled;
                if (!changed)
                {
                    // Example: old parameters {P: "1"} and new {P: "2"} give sets {"[P, 2]"} and
                    // {"[P, 1]"}; their symmetric difference has two items, so the configuration
                    // counts as changed.
                    HashSet<string> newParameters = dictToHashSetWithoutNullValue(newConfig.ParameterDictionary);
                    newParameters.SymmetricExceptWith(dictToHashSetWithoutNullValue(oldConfig.ParameterDictionary));
                    changed = newParameters.Count > 0;
                }
                if (changed)
                {
                    updatePref.CadConfigurationList.Add(newConfig);
                    updated = true;
                }
            }
            //削除されたCadConfigを、パラメータはNULLでIsEnableはFalseにして登録する。ただし、ほかのバージョンは残る
            var hasDeletedConfig = oldCadConfigList.Where(config => config.IsEnabled).Count() > 0;
            // Leftovers are written only when at least one of them is enabled; then every
            // leftover, disabled ones included, is added to the delta.
            if (hasDeletedConfig)
            {
                // Each leftover keeps its id and version, becomes disabled, and gets every
                // parameter name with a null value; the adapter types are left at their defaults.
                // For example, X/2 with {P: "a"} becomes X/2, disabled, {P: null}.
                var resetConfigs = from config in oldCadConfigList select new PreferenceDataV1.CadConfiguration
                    {
                        CadId = config.CadId,
                        ElVersion = config.ElVersion,
                        IsEnabled = false,
                        ParameterDictionary = config.ParameterDictionary.Keys.ToDictionary(
                            key => key, key => (string)null)
                    };
                updatePref.CadConfigurationList.AddRange(resetConfigs);
                updated = true;
            }
            // Per-CAD entries go into the delta when the id is new or its value differs; ids
            // present only in oldPref are not carried over.
            foreach (KeyValuePair<string, string> kvp in newPref.CadIdToDefaultCadVersion)
            {
                string oldDefaultCadVersion;
                if (!oldPref.CadIdToDefaultCadVersion.TryGetValue(kvp.Key, out oldDefaultCadVersion) ||
                    oldDefaultCadVersion != kvp.Value)
                {
                    updatePref.CadIdToDefaultCadVersion[kvp.Key] = kvp.Value;
                    updated = true;
                }
            }
            foreach (KeyValuePair<string, bool> kvp in newPref.CadIdToIsOnMemoryMode)
            {
                bool oldOnMemoryMode;
                if (!oldPref.CadIdToIsOnMemoryMode.TryGetValue(kvp.Key, out oldOnMemoryMode) ||
                    oldOnMemoryMode != kvp.Value)
                {
                    updatePref.CadIdToIsOnMemoryMode[kvp.Key] = kvp.Value;
                    updated = true;
                }
            }
            foreach (KeyValuePair<string, bool> kvp in newPref.CadIdToIsWriterOnMemoryMode)
            {
                bool oldOnMemoryMode;
                if (!oldPref.CadIdToIsWriterOnMemoryMode.TryGetValue(kvp.Key, out oldOnMemoryMode) ||
                    oldOnMemoryMode != kvp.Value)
                {
                    updatePref.CadIdToIsWriterOnMemoryMode[kvp.Key] = kvp.Value;
                    updated = true;
                }
            }
            foreach (KeyValuePair<string, bool> kvp in newPref.CadIdToUseStandaloneAdapter)
            {
                bool oldUseStandalone;
                if (!oldPref.CadIdToUseStandaloneAdapter.TryGetValue(kvp.Key, out oldUseStandalone) ||
                    oldUseStandalone != kvp.Value)
                {
                    updatePref.CadIdToUseStandaloneAdapter[kvp.Key] = kvp.Value;
                    updated = true;
                }
            }
            // No path here returns false; callers still check the result.
            return true;
        }

        /// <summary>
        /// Same split as LoadSettings: the utility process writes to the stores, any other process
        /// writes only the local override file.
        /// </summary>
        static public bool WriteSettings(UserType userType, string appName, string appVersion, PreferenceCUDataV1 newPref)
        {
            if (IsCalledFromSettingUtil())
            {
                return WriteSUSettings(userType, appName, appVersion, newPref);
            }
            else
            {
                return WriteSLSettings(userType, appName, appVersion, newPref);
            }
        }

        /// <summary>
        /// Write setting
        /// </summary>
        static private bool WriteSLSettings(UserType userType, string appName, string appVersion, PreferenceCUDataV1 newPref)
        {
            // Compares newPref with the merged view (recursive read) and stores differences in the
            // local JSON file only. Any exception yields false.
            try
            {
                PreferenceCUDataV1 oldPref;
                // If the baseline cannot be loaded, an empty object stands in, so every non-null
                // license or scenario value and every on-memory flag in newPref counts as changed.
                if (!LoadSLSettings(userType, appName, appVersion, true, out oldPref))
                {
                    oldPref = new PreferenceCUDataV1();
                }
                bool updated = false;
                // The local file is rewritten as a whole: it keeps its earlier values and takes the
                // license and scenario values and the on-memory flags that differ from the merged
                // view. Other fields of newPref are not stored on this path.
                string reducedPreferencePath = Path.Combine(GetAppDataDirectory(appName, null), FileNameSLPreferenceV1);
                // Starts from the file's current contents so earlier overrides survive; a missing
                // file starts from an object whose EnableScenarioExecute is null so it is not
                // written unless changed.
                PreferenceCUDataV1 updatePref = File.Exists(reducedPreferencePath) ?
                    JsonConvert.DeserializeObject<PreferenceCUDataV1>(File.ReadAllText(reducedPreferencePath)) :
                    new PreferenceCUDataV1() { EnableScenarioExecute = null };
                // Comparison is against the merged view, not the file, so a value equal to what
                // the app already sees is not written again.
                if (newPref.LicenseServer != null && newPref.LicenseServer != oldPref.LicenseServer)
                {
                    updatePref.LicenseServer = newPref.LicenseServer;
                    updated = true;
                }
                if (newPref.LicensePort != null && newPref.LicensePort != oldPref.LicensePort)
                {
                    updatePref.LicensePort = newPref.LicensePort;
                    updated = true;
                }
                if (newPref.LicenseType != null && newPref.LicenseType != oldPref.LicenseType)
                {
                    updatePref.LicenseType = newPref.LicenseType;
                    updated = true;
                }
                if (newPref.EnableScenarioExecute != null && newPref.EnableScenarioExecute != oldPref.EnableScenarioExecute)
                {
                    updatePref.EnableScenarioExecute = newPref.EnableScenarioExecute;
                    updated = true;
                }
                foreach (KeyValuePair<string, bool> kvp in newPref.CadIdToIsOnMemoryMode)
                {
                    string key = kvp.Key;
                    bool value = kvp.Value;
                    bool onMemoryMode;
                    // A flag is written when the baseline has no dictionary, lacks the id, or
                    // holds a different value.
                    if (oldPref.CadIdToIsOnMemoryMode == null || !oldPref.CadIdToIsOnMemoryMode.TryGetValue(key, out onMemoryMode) || onMemoryMode != value)
                    {
                        if (updatePref.CadIdToIsOnMemoryMode == null)
                        { updatePref.CadIdToIsOnMemoryMode = new Dictionary<string, bool>(); }
                        updatePref.CadIdToIsOnMemoryMode[key] = value;
                        updated = true;
                    }
                }
                // The file is rewritten only when something changed; the map is then emptied so
                // the next load re-reads the file.
                if (updated)
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(
                        GetAppDataDirectory(appName, null), FileNameSLPreferenceV1)))
                    {
                        string jsonPref = JsonConvert.SerializeObject(updatePref, Formatting.Indented);
                        sw.Write(jsonPref);
                    }
                    ClearPreferenceCash();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes to the utility's stores. The baseline is read with the target type for AllUser
        /// and with Unspecified for every other target, and only the delta from
        /// CreateUpdatePreference is written. AllUser changes go through the executable started
        /// with elevation; other targets are written through the in-process object.
        /// </summary>
        static private bool WriteSUSettings(UserType userType, string appName, string appVersion, PreferenceCUDataV1 newPref)
        {
            UserType userTypeMaster = userType;
            if (userType != UserType.AllUser) { userTypeMaster = UserType.Unspecified; }
            PreferenceCUDataV1 oldPref;
            if (!LoadSUSettings(userTypeMaster, appName, appVersion, true, out oldPref))
            {
                oldPref = new PreferenceCUDataV1();
            }
            bool updated = false;
            PreferenceCUDataV1 updatePref;
            // Stops before any write if the delta cannot be built.
            if (!CreateUpdatePreference(oldPref, newPref, out updatePref, out updated))
            {
                return false;
            }
            // Nothing differs: return success without touching the stores or the map.
            if (!updated)
            {
                return true;
            }
            // The map is emptied before writing, so a write that stops partway does not leave
            // stale cached values.
            ClearPreferenceCash();
            int intUserType = (int)userType;
            if (userType != UserType.AllUser)
            {
                if (updatePref.LicenseServer != null)
                { settingUtil.WriteSettings("LicenseServer", updatePref.LicenseServer, intUserType, appName, appVersion); }
                if (updatePref.LicensePort != null)
                { settingUtil.WriteSettings("LicensePort", updatePref.LicensePort, intUserType, appName, appVersion); }
                if (updatePref.LicenseType != null)
                { settingUtil.WriteSettings("LicenseType", updatePref.LicenseType.ToString(), intUserType, appName, appVersion); }
                if (updatePref.EnableScenarioExecute != null)
                { settingUtil.WriteSettings("EnableScenarioExecute", updatePref.EnableScenarioExecute.ToString(), intUserType, appName, appVersion); }
                // App-level writes stop after the four values that LoadSUSettings reads at app
                // level; the remaining fields exist only in the common settings.
                if (appName != null)
                {
                    return true;
                }
                if (updatePref.SavePreviousTranslationOption != null)
                { settingUtil.WriteSettings("SavePreviousTranslationOption", updatePref.SavePreviousTranslationOption.ToString(), intUserType, appName, appVersion); }
                if (updatePref.ComponentModuleDirectory != null)
                { settingUtil.WriteSettings("ComponentModuleDirectory", updatePref.ComponentModuleDirectory, intUserType, appName, appVersion); }
                if (updatePref.ComponentTimeout != null)
                { settingUtil.WriteSettings("ComponentTimeout", updatePref.ComponentTimeout.ToString(), intUserType, appName, appVersion); }
                if (updatePref.EnvironmentVariables != null)
                { settingUtil.WriteSettings("EnvironmentVariables", updatePref.EnvironmentVariables, intUserType, appName, appVersion); }
                if (updatePref.ScenarioDirectory != null)
                { settingUtil.WriteSettings("ScenarioDirectory", updatePref.ScenarioDirectory, intUserType, appName, appVersion); }
                if (updatePref.ThirdPartyNoticesPath != null)
                { settingUtil.WriteSettings("ThirdPartyNoticesPath", updatePref.ThirdPartyNoticesPath, intUserType, appName, appVersion); }
                if (updatePref.WorkingDirectory != null)
                { settingUtil.WriteSettings("WorkingDirectory", updatePref.WorkingDirectory, intUserType, appName, appVersion); }
                // Configurations are flattened back into the same (id, version, name, value) rows
                // that ReadAllCadSettings returns; parameters reset by CreateUpdatePreference are
                // sent with null values.
                List<System.Tuple<string, string, string, string>> settingList = new List<System.Tuple<string, string, string, string>>();
                foreach (PreferenceDataV1.CadConfiguration config in updatePref.CadConfigurationList)
                {
                    settingList.Add(System.Tuple.Create(config.CadId, config.ElVersion, "IsEnabled", config.IsEnabled.ToString()));
                    settingList.Add(System.Tuple.Create(config.CadId, config.ElVersion, "WriterAdapterType", config.WriterAdapterType.ToString()));
                    settingList.Add(System.Tuple.Create(config.CadId, config.ElVersion, "ReaderAdapterType", config.ReaderAdapterType.ToString()));
                    foreach (KeyValuePair<string, string> kvp in config.ParameterDictionary)
                    {
                        settingList.Add(System.Tuple.Create(config.CadId, config.ElVersion, kvp.Key, kvp.Value));
                    }
                }
                // The bulk CAD write is skipped when no configuration changed.
                if (settingList.Count > 0)
                {
                    settingUtil.WriteAllCadSettingsAtOnce(settingList, intUserType, appName, appVersion);
                }
                foreach (KeyValuePair<string, string> kvp in updatePref.CadIdToDefaultCadVersion)
                {
                    settingUtil.WriteTranslationSettings(kvp.Key, "DefaultCadVersion", kvp.Value, intUserType, appName, appVersion);
                }
                foreach (KeyValuePair<string, bool> kvp in updatePref.CadIdToIsOnMemoryMode)
                {
                    settingUtil.WriteTranslationSettings(kvp.Key, "IsOnMemoryMode", kvp.Value.ToString(), intUserType, appName, appVersion);
                }
                foreach (KeyValuePair<string, bool> kvp in updatePref.CadIdToIsWriterOnMemoryMode)
                {
                    settingUtil.WriteTranslationSettings(kvp.Key, "IsWriterOnMemoryMode", kvp.Value.ToString(), intUserType, appName, appVersion);
                }
                foreach (KeyValuePair<string, bool> kvp in updatePref.CadIdToUseStandaloneAdapter)
                {
                    settingUtil.WriteTranslationSettings(kvp.Key, "UseStandaloneAdapter", kvp.Value.ToString(), intUserType, appName, appVersion);
                }
            }
            else
            {
                // Writing for all users needs the executable, which receives the delta as a JSON
                // file.
                if (!File.Exists(settingUtilExe))
                {
                    return false;
                }
                // The delta is written to a temp file; a failure there returns false before the
                // utility is started.
                string tempFile = Path.GetTempFileName();
                try
                {
                    using (StreamWriter sw = new StreamWriter(tempFile))
                    {
                        string jsonPref = JsonConvert.SerializeObject(updatePref, Formatting.Indented);
                        sw.Write(jsonPref);
                    }
                }
                catch
                {
                    return false;
                }
                try
                {
                    // Same switch format as the read command, with no /Recursive; the utility is
                    // pointed at the temp file holding the delta.
                    string arguments = "/Command:Write /User:" + intUserType.ToString();
                    if (!String.IsNullOrEmpty(appName))
                    {
                        arguments += " /AppName:" + appName;
                    }
                    if (!String.IsNullOrEmpty(appVersion))
                    {
                        arguments += " /AppVersion:" + appVersion;
                    }
                    arguments += " /TargetPath:\"" + tempFile + "\"";
                    Process proc = new Process();
                    proc.StartInfo.FileName = settingUtilExe;
                    proc.StartInfo.Arguments = arguments;
                    if (userType == UserType.AllUser)
                    {
                        // The RunAs verb asks Windows to start the utility elevated for the
                        // all-user write.
                        proc.StartInfo.Verb = "RunAs";
                    }
                    proc.Start();
                    proc.WaitForExit();
                    // The exit code is read before Close, since Close releases the process
                    // information that ExitCode needs; any non-zero code is shown as a generic
                    // error.
                    int exitCode = proc.ExitCode;
                    proc.Close();
                    if (exitCode != 0)
                    {
                        MessageBox.Show(Resources.MessageErrorOccurred);
                        return false;
                    }
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // Start can throw Win32Exception, for example when the elevation prompt is
                    // declined; its message is shown to the user.
                    MessageBox.Show(e.Message);
                    return false;
                }
                catch
                {
                    MessageBox.Show(Resources.MessageErrorOccurred);
                    return false;
                }
                finally
                {
                    // The temp file is removed in every outcome once it has been created.
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                }
            }
            return true;
        }

        /// <summary>
        /// 共通設定情報を削除する。
        /// </summary>
        static public bool ClearSettings(UserType userType, string appName, string appVersion)
        {
            // The map is emptied first, even if clearing then fails. The executable must exist on
            // both routes, including the in-process one.
            int intUserType = (int)userType;
            ClearPreferenceCash();
            if (!File.Exists(settingUtilExe))
            {
                return false;
            }
            try
            {
                if (settingUtil != null)
                {
                    // The in-process result 0 means success.
                    return settingUtil.ClearSettings(intUserType, appName, appVersion) == 0;
                }
                else
                {
                    // Executable route: "/Command:Clear /User:<n>" plus optional app name and
                    // version. The exit code is not inspected, so this returns true once the
                    // process ends.
                    string arguments = "/Command:Clear /User:" + intUserType.ToString();
                    if (!String.IsNullOrEmpty(appName))
                    {
                        arguments += " /AppName:" + appName;
                    }
                    if (!String.IsNullOrEmpty(appVersion))
                    {
                        arguments += " /AppVersion:" + appVersion;
                    }
                    Process proc = new Process
                    {
                        StartInfo = {
                        FileName = settingUtilExe,
                        Arguments = arguments
                    }
                    };
                    proc.Start();
                    proc.WaitForExit();
                    proc.Close();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// プリファレンスのキャッシュを削除する。
        /// </summary>
        static public void ClearPreferenceCash()
        {
            // Every key, common and app-level, SU- and SL-loaded, is removed at once.
            _preferenceMap.Clear();
        }

        /// <summary>
        /// Outside the utility, a non-null app name drops the version, so one local data directory
        /// serves every version of that app. The in-process lookup is tried first; otherwise a
        /// non-recursive LocalAppData read (which is cached) supplies SettingsDirectory. Null means
        /// the directory could not be found.
        /// </summary>
        static public string GetAppDataDirectory(string appName, string appGivenVersion)
        {
            string appVersion = appGivenVersion;
            if (!IsCalledFromSettingUtil() && appName != null)
            {
                appVersion = null;
            }
            string appDataDir;
            if (settingUtil != null && settingUtil.GetSettingsDirectory(out appDataDir, (int)UserType.LocalAppData, appName, appVersion) == 0)
            {
                return appDataDir;
            }
            PreferenceCUDataV1 preference;
            if (!LoadSUSettings(UserType.LocalAppData, appName, appVersion, false, out preference))
            {
                return null;
            }
            return preference.SettingsDirectory;
        }

        /// <summary>
        /// Same resolution as GetAppDataDirectory, but for the AllUser store.
        /// </summary>
        static public string GetPublicDocumentDirectory(string appName, string appGivenVersion)
        {
            string appVersion = appGivenVersion;
            if (!IsCalledFromSettingUtil() && appName != null)
            {
                appVersion = null;
            }
            string appDocDir;
            if (settingUtil != null && settingUtil.GetSettingsDirectory(out appDocDir, (int)UserType.AllUser, appName, appVersion) == 0)
            {
                return appDocDir;
            }
            PreferenceCUDataV1 preference;
            if (!LoadSUSettings(UserType.AllUser, appName, appVersion, false, out preference))
            {
                return null;
            }
            return preference.SettingsDirectory;
        }

        /// <summary>
        /// Returns the stored environment variable text, never null: "" when the read fails or the
        /// value is absent. The in-process read is tried first; the fallback goes through
        /// LoadSUSettings and its cache.
        /// </summary>
        static public string GetEnvironmentVariable(UserType userType, string appName, string appVersion)
        {
            if (settingUtil != null)
            {
                int intUserType = (int)userType;
                string environmentVariables;
                if (settingUtil.ReadSettings("EnvironmentVariables", out environmentVariables, intUserType, appName, appVersion) == 0)
                {
                    return environmentVariables;
                }
            }
            PreferenceCUDataV1 preference;
            if (!LoadSUSettings(userType, appName, appVersion, false, out preference))
            {
                return "";
            }
            return preference.EnvironmentVariables ?? "";
        }

        /// <summary>
        /// Resolves the path of the process executable from the install directory of the entry
        /// looked up by name. Returns null when the fallback settings cannot be loaded and "" when
        /// that entry is not listed.
        /// </summary>
        static public string GetSolrevioProcExePath()
        {
            string smartLauncherDirectory = null;
            if (settingUtil != null)
            {
                settingUtil.GetInstallDirectory(ref smartLauncherDirectory, "SmartLauncher", null);
            }
            // The in-process lookup left the directory unset, so the install list in the common
            // all-user settings is searched instead.
            if (smartLauncherDirectory == null)
            {
                PreferenceCUDataV1 preference;
                if (!LoadSUSettings(UserType.AllUser, null, null, false, out preference))
                {
                    return null;
                }
                AppInstallDirectory appInstallDir = preference.InstallDirectory.Find(
                    delegate(AppInstallDirectory info)
                    {
                        return info.AppName == "SmartLauncher";
                    });
                if (appInstallDir == null)
                {
                    return "";
                }
                smartLauncherDirectory = appInstallDir.DirectoryPath;
            }
            // For example, "C:\Apps\SL" gives "C:\Apps\SL\bin\SolrevioProc.exe".
            return Path.Combine(smartLauncherDirectory, @"bin\SolrevioProc.exe");
        }

        /// <summary>
        /// Opens the utility's dialog with the Individual switch and a fixed version argument, and
        /// waits until the user closes it. True only means the executable existed and was run; the
        /// exit code and what the user did are not reported.
        /// </summary>
        static public bool ShowDialog(string selectedCadId)
        {
            if (!File.Exists(settingUtilExe))
            {
                return false;
            }
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = settingUtilExe;
                proc.StartInfo.Arguments = string.Format(
                    "/Command:ShowDialog /Individual /AppVersion:{0}",
                    "EX9.0");
                // A non-empty CAD id is forwarded so the dialog can start with that CAD selected.
                if (!String.IsNullOrEmpty(selectedCadId))
                {
                    proc.StartInfo.Arguments +=
                        string.Format(" /CadId:{0}", selectedCadId);
                }
                proc.Start();
                proc.WaitForExit();
            }
            return true;
        }
    }
}

/*
 * Builds PreferenceData for an app from two sources: values read through one process-wide
 * SettingUtility instance, and a per-app JSON override file in the LocalAppData settings directory
 * whose non-null fields replace those values. Loads go through a static dictionary cache:
 * LoadSettings checks it first, and LoadSUSettings stores the SettingUtility result there.
 * WriteSettings loads the current merged data and compares it with the caller's data over the
 * fields the JSON type declares. When anything changed it rewrites the JSON file and empties the
 * whole cache, so the next load reads both sources again. The other public methods read single
 * values or directories straight from SettingUtility and return null, an empty string or 1.0 when
 * the instance is missing or a read fails.
 */
using System;
using System.Linq;

namespace Elysium.SolrevioLite.Model.DataStore
{
    internal class PreferenceSUDataManager
    {
        // SL独自設定
        // これを一度初期化したら、マージ時、LoadSettingsの一番最後にSL独自設定の読み込みを行う
        private const string FileNameSLPreferenceV1 = "sl_preference_v1.json";

        /// <summary>
        /// Takes the product mode section of ApplicationConfiguration, or a default ProductMode
        /// when deserialization yields null. From it comes the SettingUtility directory (empty
        /// string when missing), company and series, which load the V2 SettingUtility. Runs once,
        /// from the settingUtil field initializer.
        /// </summary>
        static private Elysium.SettingUtility.V2.ISettingUtility InitializeSettingUtil() 
        {
            var productConfig = ApplicationConfiguration.Deserialize(null, null)?.ProductModeConfiguration ?? new ApplicationConfiguration.ProductMode();

            string loadDirectory = productConfig.SettingUtilityDirectory ?? string.Empty;

            var productInfo = new Elysium.SettingUtility.V2.ProductInfo();
            productInfo.Company = productConfig.Company;
            productInfo.Series = productConfig.Series;

            return Elysium.SettingUtility.V2.Load(loadDirectory, productInfo);
        }

        /// <summary>
        /// The key is (user type as int, appName, appVersion, recursive), so a different user type
        /// or flag gets its own entry. The instance cached by LoadSUSettings is the same object
        /// LoadSettings then overlays with the JSON file, so later hits return the overlaid values.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Tuple<int, string, string, bool>, PreferenceData> _preferenceMap
            = new System.Collections.Generic.Dictionary<Tuple<int, string, string, bool>, PreferenceData>();

        /// <summary>
        /// Initialized once per process. It can be null, and every use below checks for that.
        /// </summary>
        static private readonly Elysium.SettingUtility.V2.ISettingUtility settingUtil = InitializeSettingUtil();

        /// <summary>
        /// The numeric value is what is passed as the user argument to SettingUtility.
        /// </summary>
        public enum UserType
        {
            Unspecified = -1,
            AllUser = 0,
            AppData = 1,
            LocalAppData = 2,
        }

        /// <summary>
        /// ユーザー設定を読み込み、SL独自設定で上書きする
        /// </summary>
        /// <param name="userType"></param>
        /// <param name="appName"></param>
        /// <param name="appVersion"></param>
        /// <param name="recursive"></param>
        /// <param name="preference"></param>
        /// <returns></returns>
        static public bool LoadSettings(UserType userType, string appName, string appVersion, bool recursive, out PreferenceData preference)
        {
            preference = null;
            try
            {
                var userId = (int)userType;

                // A hit returns the stored instance as is, without rereading the JSON file; the
                // out value is the shared cached object, so changes a caller makes to it show up
                // in later loads for the same key.
                if (_preferenceMap.TryGetValue(Tuple.Create(userId, appName, appVersion, recursive), out preference) && preference != null)
                {
                    return true;
                }

                // When SettingUtility is unavailable or a stored value fails to parse, start from
                // a default PreferenceData; that default is not cached, so each such call rereads
                // the JSON file.
                if (!LoadSUSettings(userType, appName, appVersion, recursive, out preference) || preference == null)
                {
                    preference = new PreferenceData();
                }

                // The path is null when the settings directory is unknown; File.Exists(null) is
                // false, so the overlay is then skipped.
                var sl_preference_path = GetSLPreferenceFilePath(appName, appVersion);

                if (System.IO.File.Exists(sl_preference_path))
                {
                    // Malformed JSON throws here and the call returns false, although preference
                    // has already been assigned.
                    var prefSL = Newtonsoft.Json.JsonConvert.DeserializeObject<PreferenceDataBaseV1>(System.IO.File.ReadAllText(sl_preference_path));
                    OverwriteSLPreferenceData(prefSL, ref preference);
                }

            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// SL独自の設定情報で、preferenceの中に入っているものを上書きする
        /// </summary>
        /// <param name="prefSL"></param>
        /// <param name="preference"></param>
        static private void OverwriteSLPreferenceData(PreferenceDataBaseV1 prefSL, ref PreferenceData preference)
        {
            // Walks the JSON type's properties; each needs a same-named property on
            // PreferenceData, otherwise GetProperty yields null and the CanWrite check throws into
            // the caller's catch.
            foreach (System.Reflection.PropertyInfo propInfoSL in prefSL.GetType().GetProperties())
            {
                string key = propInfoSL.Name;
                var newValue = propInfoSL.GetValue(prefSL);

                // A null field in the file means not overridden, so the SettingUtility value
                // stays.
                if (newValue != null)
                {
                    System.Reflection.PropertyInfo propInfoPreferenceDataBase = preference.GetType().GetProperty(key);

                    if (propInfoPreferenceDataBase.CanWrite)
                    {
                        var currentValue = propInfoPreferenceDataBase.GetValue(preference);
                        object saveObj = null;
                        // Used only as a change test: with saveObj null, true means newValue
                        // differs from currentValue (for lists and dictionaries, in membership).
                        // E.g. current 5, file 7 gives true and 7 is set; current 7, file 7 gives
                        // false and nothing is set. Unsupported property types throw
                        // NotSupportedException.
                        if (CreateMemberValueForSave(propInfoSL.PropertyType, currentValue, newValue, ref saveObj))
                        {
                            // The file holds whole values (see CreateSLSettingsForSave), so a changed
                            // list or dictionary is taken as it is, not as its difference.
                            propInfoPreferenceDataBase.SetValue(preference, newValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ユーザー設定からロード(型をミスるとやばい)
        /// </summary>
        /// <param name="userType"></param>
        /// <param name="appName"></param>
        /// <param name="appVersion"></param>
        /// <param name="recursive"></param>
        /// <param name="preference"></param>
        /// <returns></returns>
        static private bool LoadSUSettings(UserType userType, string appName, string appVersion, bool recursive, out PreferenceData preference)
        {
            try
            {
                var userId = (int)userType;
                
                // map
                preference = null;
                if (_preferenceMap.TryGetValue(Tuple.Create(userId, appName, appVersion, recursive), out preference) && preference != null) // ここでmapになければ、下で代入してくれている
                {
                    return true;
                }

                // settingUtil、static:ISettingUtility
                if (!LoadSUSettingsImpl(userId, appName, appVersion, recursive, out preference))
                {
                    // Reached only when settingUtil is null; the empty PreferenceData from
                    // LoadSUSettingsImpl stays in preference and is not cached.
                    return false;
                }

                // map追加
                _preferenceMap[Tuple.Create(userId, appName, appVersion, recursive)] = preference;

                return true;

            }
            catch
            {
                // Any exception, such as an int.Parse or bool.Parse failure or a repeated CAD
                // parameter name, discards everything read so far. Nothing is cached, so the next
                // call asks SettingUtility again.
                preference = null;
                return false;
            }
        }

        /// <summary>
        /// Matches int and int? by type name: int? has the Name Nullable`1, so its underlying type
        /// decides, e.g. int? gives Int32 and true, long? gives Int64 and false.
        /// </summary>
        static private bool IsIntType(System.Type type) => type.Name == typeof(int).Name || (type.Name == typeof(int?).Name && Nullable.GetUnderlyingType(type).Name == typeof(int).Name);
        static private bool IsBoolType(System.Type type) => type.Name == typeof(bool).Name || (type.Name == typeof(bool?).Name && Nullable.GetUnderlyingType(type).Name == typeof(bool).Name);
        static private bool IsStringType(System.Type type) => type.Name == typeof(string).Name;

        /// <summary>
        /// Only properties of these three kinds are read as plain keys in LoadSUSettingsImpl; lists
        /// and dictionaries are filled by dedicated reads.
        /// </summary>
        static private bool CanReadAsString(System.Type type) => IsStringType(type) || IsIntType(type) || IsBoolType(type);

        /// <summary>
        /// Converts the raw string to the property's type: strings as is, ints with int.Parse,
        /// bools with bool.Parse ("True" or "false" pass, "1" throws). An unknown key or any other
        /// type is ignored; a parse failure throws to the caller.
        /// </summary>
        static private void SetPropertyValue(string key, string value, ref PreferenceData preference)
        {
            System.Reflection.PropertyInfo propInfo = preference.GetType().GetProperty(key);
            if (propInfo == default(System.Reflection.PropertyInfo))
            {
                return;
            }

            if (IsStringType(propInfo.PropertyType))
            {
                propInfo.SetValue(preference, value);
            }
            else if (IsIntType(propInfo.PropertyType))
            {
                propInfo.SetValue(preference, int.Parse(value));
            }
            else if (IsBoolType(propInfo.PropertyType))
            {
                propInfo.SetValue(preference, bool.Parse(value));
            }
        }

        /// <summary>
        /// Fills a new PreferenceData in four passes: scalar properties by their own names, the
        /// scenario directory list, per-CAD configurations, then per-CAD translation flags. A
        /// return code of 0 means a read succeeded; any other code leaves that part at its
        /// PreferenceData default. Returns false only when settingUtil is null.
        /// </summary>
        static private bool LoadSUSettingsImpl(int user, string appName, string appVersion, bool recursive, out PreferenceData preference)
        {
            preference = new PreferenceData();

            if (settingUtil == null)
            {
                return false;
            }

            foreach (var propInfo in preference.GetType().GetProperties())
            {
                string key = propInfo.Name;

                if (!CanReadAsString(propInfo.PropertyType))
                {
                    continue;
                }
                // The property name is the SettingUtility key, so renaming a scalar PreferenceData
                // property changes which stored setting it reads.
                var result = settingUtil.ReadSettings(key, out var value, user, appName, appVersion);
                if (result == 0 && value != null)
                {
                    SetPropertyValue(key, value, ref preference);
                }
            }

            // ScenarioDirectory
            {
                var result = settingUtil.ReadScenarioDirectory(out var list, user, appName, appVersion);
                if (result == 0 && list != null)
                {
                    // Replaces the default list with (Label, Path) pairs in the order
                    // SettingUtility returns them.
                    preference.ScenarioDirectoryList = new System.Collections.Generic.List<PreferenceData.ScenarioInfo>();
                    preference.ScenarioDirectoryList.AddRange(list.Select(v => new PreferenceData.ScenarioInfo(v.Label, v.Path)));
                }
            }

            // CadConfigurationList
            {
                var result = settingUtil.ReadAllCadSettings(out var list, user, appName, appVersion);
                if (result == 0)
                {
                    // Replaced, not merged, so only CADs that SettingUtility reports remain in the
                    // list.
                    preference.CadConfigurationList = new System.Collections.Generic.List<PreferenceData.CadConfiguration>();
                    foreach (var cadSetting in list)
                    {
                        // Each tuple is (CadId, ElVersion, setting name, value), and entries
                        // sharing CadId and ElVersion gather into one CadConfiguration. E.g. (A,
                        // 1, IsEnabled, True) and (A, 1, Scale, 2) give one config with IsEnabled
                        // true and ParameterDictionary {Scale: 2}.
                        var cadConfig = preference.CadConfigurationList.Find(c => (c.CadId == cadSetting.Item1 && c.ElVersion == cadSetting.Item2));

                        // configが取れなかった場合は新規のものを取得
                        if (cadConfig == null)
                        {
                            cadConfig = new PreferenceData.CadConfiguration();
                            cadConfig.CadId = cadSetting.Item1;
                            cadConfig.ElVersion = cadSetting.Item2;
                            preference.CadConfigurationList.Add(cadConfig);
                        }

                        // Three names map to typed, parsed fields; any other name goes into
                        // ParameterDictionary through Add, which throws on a repeated name for the
                        // same CAD and version and so fails the whole load.
                        if (cadSetting.Item3 == "IsEnabled")
                        {
                            cadConfig.IsEnabled = bool.Parse(cadSetting.Item4);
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
            }

            // !!However, for CADs that are not fully supported and have no configuration items, there will be no definition in CadSettings.!!
            {
                // The four translation dictionaries are keyed by ids from ReadCadId, not from
                // CadConfigurationList. Each flag is stored only when its own read returns 0, so a
                // missing flag leaves that id out of that dictionary.
                var result = settingUtil.ReadCadId(out var cadIdList, user, appName, appVersion);

                if (result == 0)
                {
                    foreach (var cadId in cadIdList)
                    {
                        if ( settingUtil.ReadTranslationSettings(cadId, "DefaultCadVersion", out var value, user, appName, appVersion) == 0 )
                        {
                            preference.CadIdToDefaultCadVersion[cadId] = value;
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "IsOnMemoryMode", out var valueMemoryMode, user, appName, appVersion) == 0)
                        {
                            // bool.Parse throws on anything but True or False text, which fails
                            // the whole load.
                            preference.CadIdToIsOnMemoryMode[cadId] = bool.Parse(valueMemoryMode);
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "IsWriterOnMemoryMode", out var valueWriterOnMemoryMode, user, appName, appVersion) == 0)
                        {
                            preference.CadIdToIsWriterOnMemoryMode[cadId] = bool.Parse(valueWriterOnMemoryMode);
                        }
                        if (settingUtil.ReadTranslationSettings(cadId, "UseStandaloneAdapter", out var valueUseStandaloneAdapter, user, appName, appVersion) == 0)
                        {
                            preference.CadIdToUseStandaloneAdapter[cadId] = bool.Parse(valueUseStandaloneAdapter);
                        }
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// ユーザー設定を読み込んで書き込む
        /// </summary>
        /// <param name="userType"></param>
        /// <param name="appName"></param>
        /// <param name="appVersion"></param>
        /// <param name="newPref"></param>
        /// <returns></returns>
        static public bool WriteSettings(UserType userType, string appName, string appVersion, PreferenceData newPref)
        {
            // SLの独自設定はいじったらそのままjsonにして吐き出す。
            try
            {
                // 作る
                if (!LoadSettings(userType, appName, appVersion, true, out PreferenceData oldPref))
                {
                    // Loading fails only on an exception; the comparison then runs against
                    // PreferenceData defaults instead of the stored state.
                    oldPref = new PreferenceData();
                }

                // JSON のファイルから SL の独自設定オブジェクトを作る
                PreferenceDataBaseV1 saveSLPref = null;

                var sl_preference_path = GetSLPreferenceFilePath(appName, appVersion);
                if (System.IO.File.Exists(sl_preference_path))
                {
                    try
                    {
                        // The file is read again because its existing content is the base: fields
                        // that did not change keep the values the file already held.
                        saveSLPref = Newtonsoft.Json.JsonConvert.DeserializeObject<PreferenceDataBaseV1>(System.IO.File.ReadAllText(sl_preference_path));
                    }
                    catch
                    {
                        // JSON ファイルなしと読み替える
                    }
                }

                // Example with a field X: file X 3, merged old X 3, caller's X 4 sets X to 4 and
                // rewrites the file; if the caller passes 3 or null, nothing changes and the file
                // is not touched.
                if (CreateSLSettingsForSave(oldPref, newPref, ref saveSLPref))
                {
                    // 書き込む
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(sl_preference_path))
                    {
                        // Overwrites the whole file with indented JSON; when the path is null
                        // because the settings directory is unknown, the StreamWriter constructor
                        // throws and the method returns false.
                        writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(saveSLPref, Newtonsoft.Json.Formatting.Indented));
                    }

                    // Clears every cached entry, not only this app's, so the next load for any key
                    // rereads SettingUtility and the file.
                    ClearPreferenceCache();
                }

            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ユーザー設定初期化
        /// </summary>
        /// <returns></returns>
        static public PreferenceData CreatePreferenceDataWithNull()
        {
            var preference = new PreferenceData();

            // Every public property becomes null; null values are the ones the merge and save code
            // in this class treats as not given.
            foreach (System.Reflection.PropertyInfo propInfo in preference.GetType().GetProperties())
            {
                propInfo.SetValue(preference, null);
            }

            return preference;
        }

        /// <summary>
        /// Accepts only Dictionary&lt;string, V&gt; and returns V. GetGenericTypeDefinition throws
        /// InvalidOperationException for a non-generic type, so CreateMemberValueForSave calls this
        /// only after value types and string are handled.
        /// </summary>
        static private bool IsDictionary(System.Type type, out System.Type argType)
        {
            argType = null;

            if (!type.GetGenericTypeDefinition().Equals(typeof(System.Collections.Generic.Dictionary<,>).GetGenericTypeDefinition()))
            {
                return false;
            }

            System.Type[] args = type.GetGenericArguments();

            if (args.Length != 2 || !args[0].Equals(typeof(string)))
            {
                return false;
            }

            argType = args[1];

            return true;
        }

        /// <summary>
        /// Same check for List&lt;T&gt;, returning T.
        /// </summary>
        static private bool IsList(System.Type type, out System.Type argType)
        {
            argType = null;

            if (!type.GetGenericTypeDefinition().Equals(typeof(System.Collections.Generic.List<>).GetGenericTypeDefinition()))
            {
                return false;
            }

            System.Type[] args = type.GetGenericArguments();

            if (args.Length != 1)
            {
                return false;
            }

            argType = args[0];

            return true;
        }

        /// <summary>
        /// Returns true when newObj differs from oldObj for a property of the given type; a null
        /// newObj is never a change. Value types and strings compare with Equals, while
        /// List&lt;int&gt; and Dictionary&lt;string, bool&gt; compare by membership and may edit
        /// saveObj in place. Both callers use only the result and then store newObj itself.
        /// </summary>
        static private bool CreateMemberValueForSave(System.Type type, object oldObj, object newObj, ref object saveObj)
        {
            if (newObj == null)
            {
                return false;
            }

            if (type.IsValueType || type.Equals(typeof(string)))
            {
                // Boxed values compare by value: old 2 and new 2 give false, an old null with any
                // new value gives true.
                if (!newObj.Equals(oldObj))
                {
                    saveObj = newObj;
                    return true;
                }
                return false;
            }
            else if (IsList(type, out var argType))
            {
                return CreateListSettingsForSave(argType, oldObj, newObj, ref saveObj);
            }
            else if (IsDictionary(type, out argType))
            {
                return CreateDictionarySettingsForSave(argType, oldObj, newObj, ref saveObj);
            }
            else
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Only bool values are handled; other dictionary value types throw NotSupportedException.
        /// </summary>
        static private bool CreateDictionarySettingsForSave(System.Type argType, object oldObj, object newObj, ref object saveObj)
        {
            if (argType.Equals(typeof(bool)))
            {
                return CreateDictionarySettingsForSave<bool>(oldObj, newObj, ref saveObj);
            }

            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Creates saveObj when null and edits it in place: adds each new entry missing from or
        /// differing in old, and removes keys that left new if save still holds them. E.g. old
        /// {a:true, b:false}, new {a:true, c:true}, save {b:false} gives save {c:true} and true.
        /// </summary>
        static private bool CreateDictionarySettingsForSave<T>(object oldObj, object newObj, ref object saveObj)
            where T : System.IEquatable<T>
        {
            var oldDictionary = oldObj as System.Collections.Generic.Dictionary<string, T>;
            var newDictionary = newObj as System.Collections.Generic.Dictionary<string, T>;

            if (saveObj == null)
            {
                saveObj = new System.Collections.Generic.Dictionary<string, T>();
            }

            var saveDictionary = saveObj as System.Collections.Generic.Dictionary<string, T>;
            bool isUpdated = false;

            foreach (var pair in newDictionary)
            {
                var key = pair.Key;
                var newValue = pair.Value;

                T oldValue = default(T);
                // Equals comes from the IEquatable<T> constraint; with no old dictionary every new
                // entry counts as a change.
                if (oldDictionary == null || !oldDictionary.TryGetValue(key, out oldValue) || !oldValue.Equals(newValue))
                {
                    saveDictionary[key] = newValue;
                    isUpdated = true;
                }
            }

            foreach (var pair in oldDictionary ?? new System.Collections.Generic.Dictionary<string, T>())
            {
                var key = pair.Key;

                // A removed key counts only if save still holds it: old {b:false}, new {} and save
                // {} give false.
                if (!newDictionary.ContainsKey(key) && saveDictionary.ContainsKey(key))
                {
                    saveDictionary.Remove(key);
                    isUpdated = true;
                }
            }

            return isUpdated;
        }

        /// <summary>
        /// Only int elements are handled; other list element types throw NotSupportedException.
        /// </summary>
        static private bool CreateListSettingsForSave(System.Type argType, object oldObj, object newObj, ref object saveObj)
        {
            if (argType.Equals(typeof(int)))
            {
                return CreateListSettingsForSave<int>(oldObj, newObj, ref saveObj);
            }

            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Same membership logic for lists using Contains, so order and duplicates are ignored: old
        /// [1,2], new [2,1] give false; old [1,2], new [2,3], save [1] add 3, remove 1, leave save
        /// [3] and give true.
        /// </summary>
        static private bool CreateListSettingsForSave<T>(object oldObj, object newObj, ref object saveObj)
        {
            var oldList = oldObj as System.Collections.Generic.List<T>;
            var newList = newObj as System.Collections.Generic.List<T>;

            if (saveObj == null)
            {
                saveObj = new System.Collections.Generic.List<T>();
            }

            var saveList = saveObj as System.Collections.Generic.List<T>;
            bool isUpdated = false;

            foreach (var value in newList)
            {
                if (oldList?.Contains(value) != true)
                {
                    saveList.Add(value);
                    isUpdated = true;
                }
            }

            foreach (var value in oldList ?? new System.Collections.Generic.List<T>())
            {
                if (!newList.Contains(value) && saveList.Contains(value))
                {
                    saveList.Remove(value);
                    isUpdated = true;
                }
            }

            return isUpdated;
        }

        /// <summary>
        /// Walks the JSON type's properties, reading same-named values from old and new
        /// PreferenceData; a property PreferenceData lacks yields null and never counts as a
        /// change. A changed field gets the caller's whole new value, others keep what the file
        /// held. The result decides whether WriteSettings writes the file.
        /// </summary>
        static private bool CreateSLSettingsForSave(PreferenceData oldPref, PreferenceData newPref, ref PreferenceDataBaseV1 saveSLPref)
        {
            // With no readable file, start from a new PreferenceDataBaseV1 and set only changed
            // fields on it.
            if(saveSLPref == null)
            {
                saveSLPref = new PreferenceDataBaseV1();
            }

            bool isUpdated = false;
            foreach (System.Reflection.PropertyInfo prefDataSlPropInfo in saveSLPref.GetType().GetProperties())
            {
                string key = prefDataSlPropInfo.Name;

                var oldValue = oldPref.GetType().GetProperty(key)?.GetValue(oldPref);
                var newValue = newPref.GetType().GetProperty(key)?.GetValue(newPref);
                var saveValue = prefDataSlPropInfo.GetValue(saveSLPref);

                if(CreateMemberValueForSave(prefDataSlPropInfo.PropertyType, oldValue, newValue, ref saveValue))
                {
                    prefDataSlPropInfo.SetValue(saveSLPref, newValue);
                    isUpdated = true;
                }
            }
            return isUpdated;
        }

        /// <summary>
        /// Drops every cached entry; the next LoadSettings for any key rebuilds from SettingUtility
        /// and the JSON file.
        /// </summary>
        public static void ClearPreferenceCache()
        {
            _preferenceMap.Clear();
        }

        private static string GetVersionString(string appName, string appVersion, bool forceUseVersion)
        {
            // If the application name is a default one and not modified conditions by adt-installer or SolrevioInstaller, SUASIKA directory does NOT have "Versions" sub-directory.
            if (!forceUseVersion && !Elysium.ApplicationIntegrator.AdtInstallation.IsModifiedProductInfo && (appName == Elysium.ApplicationIntegrator.AdtInstallation.ApplicationDefault))
            {
                return null; // We can NOT get versions of this default application.
            }

            // With forceUseVersion the given version is always returned.
            return appVersion;
        }

        /// <summary>
        /// Asks SettingUtility for the LocalAppData settings directory, with the version dropped as
        /// GetVersionString decides; null when settingUtil is missing or the call fails. The JSON
        /// override file lives in this directory.
        /// </summary>
        public static string GetAppDataDirectory(string appName, string appGivenVersion, bool forceUseVersion = false)
        {
            var appVersion = GetVersionString(appName, appGivenVersion, forceUseVersion);

            if (settingUtil != null)
            {
                if (settingUtil.GetSettingsDirectory(out string directory, (int)UserType.LocalAppData, appName, appVersion) == 0)
                {
                    return directory;
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup for the AllUser settings directory.
        /// </summary>
        public static string GetPublicDocumentDirectory(string appName, string appGivenVersion, bool forceUseVersion = false)
        {
            var appVersion = GetVersionString(appName, appGivenVersion, forceUseVersion);

            if (settingUtil != null)
            {
                if (settingUtil.GetSettingsDirectory(out string directory, (int)PreferenceSUDataManager.UserType.AllUser, appName, appVersion) == 0)
                {
                    return directory;
                }
            }

            return null;
        }


        /// <summary> For SL standalone mode. </summary>
        public static string GetEnvironmentVariable(UserType userType, string appName, string appVersion)
        {
            // Reads EnvironmentVariables as one raw string; an empty result covers both a missing
            // settingUtil and a failed read.
            if (settingUtil != null)
            {
                var user = (int)userType;
                var readSettingResult = settingUtil.ReadSettings("EnvironmentVariables", out var readValue, user, appName, appVersion);

                if (readSettingResult == 0)
                {
                    return readValue;
                }
            }

            return "";
        }

        private static string GetSLPreferenceFilePath(string appName, string appVersion)
        {
            // sl_preference_v1.jsonのパスを返す
            var version = GetVersionString(appName, appVersion, false);
            // The override file always lives in the LocalAppData settings directory for this app;
            // null when that directory is unknown, so there is no file to read or write.
            var directory = GetAppDataDirectory(appName, version);
            return directory != null ? System.IO.Path.Combine(directory, FileNameSLPreferenceV1) : null;
        }

        /// <summary>
        /// Joins the ScenarioEditor install directory for the given version with
        /// bin\ScenarioEditor.exe without checking that the file exists; an empty string means
        /// settingUtil is missing or the lookup failed.
        /// </summary>
        public static string GetScenarioEditorPath(string appVersion)
        {
            if (settingUtil != null)
            {
                var readInstallResult = settingUtil.GetInstallDirectory(out string installDir, "ScenarioEditor", appVersion);

                if (readInstallResult == 0)
                {
                    return System.IO.Path.Combine(installDir, @"bin\ScenarioEditor.exe");
                }
            }

            return "";
        }

        /// <summary>
        /// Get information about CAD unit. The coefficient read by SettingUtility for the given quantity and sign.
        /// </summary>
        /// <param name="quantity">One of the values specified for <see cref="Elysium.ComponentsParser.LengthQuantity"/>.</param>
        /// <returns>If the value cannot be read, value will be 1.</returns>
        public static double CalcLengthUnitCoefficient(UserType userType, string appName, string appVersion, string quantity, bool isNegative)
        {
            // The key joins quantity and sign, the bool written as True or False: quantity Q with
            // isNegative true reads Coefficient,Q,True. Invariant culture parses "0.001" as 0.001
            // on any locale; a null settingUtil makes the ?. expression null, which is not 0.
            if (settingUtil?.ReadSettings(string.Format("Coefficient,{0},{1}", quantity, isNegative), out var readValue, (int)userType, appName, appVersion) == 0 && !string.IsNullOrEmpty(readValue))
            {
                if (double.TryParse(readValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    return value;
                }
            }

            return 1.0;
        }

        /// <summary>
        /// Retrieve the CAD language currently used within SolrevioLite.
        /// If it cannot be read, null is returned.
        /// </summary>
        /// <returns> Language code. (ex. en, ja, de, fr, zh-chs, zh-cht, or others)  </returns>
        public static string GetLanguage(UserType userType, string appName, string appVersion)
        {
            // A null settingUtil makes the comparison false, so null is returned.
            if (settingUtil?.ReadSettings("Language", out var readValue, (int)userType, appName, appVersion) == 0)
            {
                return readValue;
            }

            return null;
        }


        /// <summary>
        /// Retrieve the path to the definition directory.
        /// If it cannot be read, an empty string is returned.
        /// </summary>
        /// <returns>
        /// Comoponent definition pack's path (ex. C:\ProgramData\Elysium\SUASIKA\Component\Component20230713)
        /// Value written to $installdata/SettingUtilityDirectory/Component/{YearMonthDate}/(*.csv).
        /// </returns>
        public static string GetDefinitionDirectory(UserType userType, string appName, string appVersion)
        {
            var version = appVersion;

            // Investigate whether the component module directory is overridden from user settings.
            if (settingUtil?.ReadSettings("ComponentModuleDirectory", out var componentDirectory, (int)userType, appName, appVersion) == 0)
            {
                // When the user has set a component module directory D, the key
                // ComponentModuleVersion,"D" is read at AllUser level with no app name or version,
                // and its value replaces appVersion for the final read.
                if (settingUtil.ReadSettings($"ComponentModuleVersion,\"{componentDirectory}\"", out var customVersion, (int)PreferenceSUDataManager.UserType.AllUser, appName: null, appVersion: null) == 0)
                {
                    version = customVersion;
                }
            }

            // DefinitionDirectory is read at AllUser level with no app name, so only the given or
            // overridden version selects it; an unread value gives an empty string.
            if (settingUtil?.ReadSettings("DefinitionDirectory", out var directory, (int)UserType.AllUser, appName: null, appVersion: version) == 0)
            {
                return directory;
            }

            return "";
        }
    }
}

/*
 * Finds and starts an external inspector program for a .far file, which can be tied to a running
 * CAD process. InspectorUtil reads dfms_inspector.json from the preference config directory in
 * Initialize; that file can override the inspector path, the server name and the required EPC
 * version. InspectorExepath then resolves the program from a cache, from that config, or from the
 * local-machine registry after a version check. CreateRunInspectorCommand builds the command line,
 * with AdditionalArgumentsParser turning a JSON options string into flags and environment
 * variables, and RunInspector starts the process without waiting for it. InspectorInfo and
 * CadPluginInfo are small JSON records that load and save the same way as InspectorConfig.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text;
using log4net;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Collections.Specialized;

namespace Elysium.SolrevioLite.Model.Dfms
{
    /// <summary>
    /// JsonProperty maps the snake_case keys in the file onto these properties, and Serialize
    /// writes the same key names back.
    /// </summary>
    public class InspectorConfig
    {
        [JsonProperty("inspector_path")]
        public string InspectorExePath { get; set; }
        [JsonProperty("server_name")]
        public string ServerName { get; set; }
        [JsonProperty("epc_dfm_version")]
        public string EpcDfmVersion { get; set; }

        /// <summary>
        /// Any failure, such as a missing file or malformed JSON, is swallowed and yields an
        /// instance whose properties are all null. A caller therefore cannot tell an empty config
        /// from an unreadable one.
        /// </summary>
        public static InspectorConfig Deserialize(string filePath)
        {
            try
            {
                return JsonConvert.DeserializeObject<InspectorConfig>(File.ReadAllText(filePath));
            }
            catch
            {
            }
            return new InspectorConfig();
        }

        /// <summary>
        /// Writes compact single-line JSON with the snake_case key names, the reverse of
        /// Deserialize.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }
    }

    public class InspectorInfo
    {
        [JsonProperty("cadview")]
        public string Cadview { get; set; }
        [JsonProperty("server")]
        public string Server { get; set; }

        /// <summary>
        /// Falls back the same way as InspectorConfig.Deserialize: any read or parse error gives an
        /// instance with null properties.
        /// </summary>
        public static InspectorInfo Deserialize(string filePath)
        {
            try
            {
                return JsonConvert.DeserializeObject<InspectorInfo>(File.ReadAllText(filePath));
            }
            catch
            {
            }
            return new InspectorInfo();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }
    }

    public class CadPluginInfo
    {
        [JsonProperty("processName")]
        public string ProcessName { get; set; }
        [JsonProperty("processId")]
        public string ProcessId { get; set; }

        /// <summary>
        /// The process id is kept as a string, so no number check happens on load; the error
        /// fallback is the same as for the other records.
        /// </summary>
        public static CadPluginInfo Deserialize(string filePath)
        {
            try
            {
                return JsonConvert.DeserializeObject<CadPluginInfo>(File.ReadAllText(filePath));
            }
            catch
            {
            }
            return new CadPluginInfo();
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }
    }
    /// <summary>
    /// Reads an optional JSON object of string values, e.g.
    /// {"LaunchInspector":"true","ScenarioLabel":"A"}, and offers typed lookups over it. When a key
    /// is absent, each getter returns null, false or an empty result instead of throwing.
    /// </summary>
    public class AdditionalArgumentsParser
    {
        /// <summary>
        /// _isParsable becomes true only after deserialization finishes. _arguments keeps the input
        /// exactly as given, before any quote stripping.
        /// </summary>
        private bool _isParsable;
        private string _arguments;
        private Dictionary<string, string> _options = new Dictionary<string, string>();

        public AdditionalArgumentsParser(string arguments)
        {
            _arguments = arguments;

            try
            {
                if (!string.IsNullOrEmpty(arguments))
                {
                    // A value wrapped in double quotes, as it can arrive from a command line, is
                    // unwrapped and its escaped quotes restored, so "{\"A\":\"true\"}" becomes
                    // {"A":"true"}. Trim removes every leading and trailing quote character, not
                    // only one of each.
                    if (arguments.StartsWith("\"") && arguments.EndsWith("\""))
                    {
                        arguments = arguments.Trim('"').Replace("\\\"", "\"");
                    }

                    // If parsing throws, this assignment never happens, so _options stays the
                    // empty dictionary and _isParsable stays false.
                    _options = JsonConvert.DeserializeObject<Dictionary<string, string>>(arguments);
                    _isParsable = true;
                }
            }
            catch
            {

            }
        }

        public bool IsParsable()
        {
            return _isParsable;
        }

        public string GetArguments()
        {
            return _arguments;
        }

        /// <summary>
        /// Returns the OutputFilePath value exactly as written, or null when the key is missing.
        /// </summary>
        public string GetOutputFilePath()
        {
            string raw;
            if (_options.TryGetValue("OutputFilePath", out raw))
            {
                return raw;
            }
            return null;
        }

        /// <summary>
        /// Only LaunchInspectorWithForceDirty is translated. bool.TryParse accepts "true" in any
        /// letter case but not "1", and a false, missing or unreadable value yields an empty
        /// string. A non-empty result starts with a space.
        /// </summary>
        public string GetAdditionalArgumentsForInspector()
        {
            string args = "";
            string raw;

            // LaunchInspectorWithForceDirty
            bool force;
            if (_options.TryGetValue("LaunchInspectorWithForceDirty", out raw) && bool.TryParse(raw, out force))
            {
                if (force)
                {
                    args += " --forceDirty true";
                }
            }

            return args;
        }

        /// <summary>
        /// Environment variables are returned separately from the argument text. The dictionary is
        /// empty, never null, when the option is missing, false or unreadable, and a true value
        /// adds exactly one variable set to "1".
        /// </summary>
        public Dictionary<string, string> GetEnvironmentVariablesForInspector()
        {
            Dictionary<string, string> vars = new Dictionary<string, string>();
            string raw;

            // LaunchInspectorWithBrotherCustomModeEnv
            bool force;
            if (_options.TryGetValue("LaunchInspectorWithBrotherCustomModeEnv", out raw) && bool.TryParse(raw, out force))
            {
                if (force)
                {
                    vars.Add("INSPECTOR_BROTHER_CUSTOM_MODE", "1");
                }
            }

            return vars;
        }


        /// <summary>
        /// Returns the label as written, or null when the key is absent.
        /// </summary>
        public string GetScenarioLabel()
        {
            string raw;
            if (_options.TryGetValue("ScenarioLabel", out raw))
            {
                return raw;
            }
            return null;
        }

        /// <summary>
        /// A missing key, unreadable text or "false" all give false; only a value that
        /// bool.TryParse reads as true returns true.
        /// </summary>
        public bool IsLaunchInspector()
        {
            string raw;
            bool launch;
            if (_options.TryGetValue("LaunchInspector", out raw) && bool.TryParse(raw, out launch))
            {
                return launch;
            }
            return false;
        }
    }

    public class InspectorUtil
    {
        public class EPCVersion
        {
            /// <summary>
            /// Holds a major and minor version pair. Both parts stay 0 when the string constructor
            /// cannot supply them.
            /// </summary>
            public EPCVersion(int majorVersion, int minorVersion)
            {
                MajorVersion = majorVersion;
                MinorVersion = minorVersion;
            }
            /// <summary>
            /// Only the first two dot-separated parts are read: "2.4.1" gives 2 and 4, while "3" or
            /// an empty string leave 0 and 0. "x.5" gives 0 and 5 because each part is parsed on
            /// its own.
            /// </summary>
            public EPCVersion(string versionString)
            {
                if (string.IsNullOrEmpty(versionString))
                    return;

                string[] splitter = versionString.Split('.');

                if (splitter.Length < 2)
                    return;

                int value;
                if (int.TryParse(splitter[0], out value))
                {
                    MajorVersion = value;
                }

                if (int.TryParse(splitter[1], out value))
                {
                    MinorVersion = value;
                }
            }

            public int MajorVersion { get; private set; }
            public int MinorVersion { get; private set; }
        }
        private readonly ILog _logger;
        private readonly Preference _preference;
        /// <summary>
        /// The config path is fixed at construction from the preference config directory.
        /// </summary>
        private readonly string _appconfigJsonPath;
        /// <summary>
        /// Stays null until Initialize reads the file, which is why Server and InspectorExepath
        /// check for null.
        /// </summary>
        private InspectorConfig _inspectorConfig;
        /// <summary>
        /// Caches the resolved executable path; an empty string means it has not been resolved yet
        /// or was rejected.
        /// </summary>
        private string _inspectorExePath;
        /// <summary>
        /// The minimum EPC version the inspector must report: 2.4 unless Initialize reads
        /// epc_dfm_version from the config.
        /// </summary>
        private EPCVersion _slEpcVersion = new EPCVersion(2, 4);

        /// <summary>
        /// Compatible means the same major version and an inspector minor version at least as high
        /// as the required one. With 2.4 required, 2.4 and 2.7 pass while 2.3 and 3.0 fail. A null
        /// argument makes both lifted comparisons false, so it is rejected.
        /// </summary>
        private bool IsCompatibleEPCVersion(EPCVersion inspectorEpcVersion)
        {
            if (_slEpcVersion.MajorVersion == inspectorEpcVersion?.MajorVersion)
            {
                if (_slEpcVersion.MinorVersion <= inspectorEpcVersion?.MinorVersion)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Only works out the config file path; nothing is read until Initialize runs. preference
        /// is used directly here, so it has to be non-null when the constructor is called.
        /// </summary>
        public InspectorUtil(Preference preference, ILog logger)
        {
            _preference = preference;
            _logger = logger;
            _appconfigJsonPath = Path.Combine(preference.GetConfigDirectory(), "dfms_inspector.json");
            _inspectorExePath = "";
        }

        /// <summary>
        /// Must run before InspectorExepath and Server can use the config. Returns false when the
        /// file is missing. A file that exists but cannot be parsed still returns true with an
        /// empty config, because Deserialize swallows the error, and the 2.4 default then stays in
        /// place.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                if (!File.Exists(_appconfigJsonPath))
                {
                    _logger.Error(string.Format("Inspector config file does not exist {0}", _appconfigJsonPath));
                    return false;
                }

                _inspectorConfig = InspectorConfig.Deserialize(_appconfigJsonPath);

                if (!string.IsNullOrEmpty(_inspectorConfig.EpcDfmVersion))
                {
                    _slEpcVersion = new EPCVersion(_inspectorConfig.EpcDfmVersion);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to load inspector config file: {0}", ex.Message));
            }

            return false;
        }

        #region 

        /// <summary>
        /// Splits on dots and parses every part: "1.2.3" gives {1,2,3}, while "1.2a" or an empty
        /// string give null rather than a partial array.
        /// </summary>
        private int[] GetVersionNumber(string versionString)
        {
            if (string.IsNullOrEmpty(versionString))
            {
                return null;
            }

            List<int> retVal = new List<int>();

            foreach (string value in versionString.Split('.'))
            {
                int number;
                if (!int.TryParse(value, out number))
                {
                    return null;
                }
                else
                {
                    retVal.Add(number);
                }
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// DFMビューア実行ファイルのパスを返します
        /// </summary>
        public string InspectorExepath
        {
            // Paths are tried in this order: the cached path if that file exists, then the
            // config's inspector_path, then the registry. Reading the property can update the
            // cache as a side effect.
            get
            {
                if (_preference == null)
                {
                    return "";
                }

                if (!string.IsNullOrEmpty(_inspectorExePath) && File.Exists(_inspectorExePath))
                {
                    return _inspectorExePath;
                }
                
                // A configured path is returned without the version check that applies to the
                // registry path. Without a config (Initialize failed) the registry is read.
                if (!string.IsNullOrEmpty(_inspectorConfig?.InspectorExePath))
                {
                    _inspectorExePath = _inspectorConfig.InspectorExePath;
                    return _inspectorExePath;
                }

                // Reads from HKLM, where the key is expected to hold ExecutablePath and
                // EpcDfmVersion as string values. A missing version becomes "", which parses to
                // 0.0 and then fails the compatibility check.
                using (var regkey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Elysium\DFX Series\Installations\Inspector")))
                {
                    if (regkey != null)
                    {
                        // The registry path is cached only when the version check below passes, so
                        // an incompatible inspector is not returned through the cache later.
                        _inspectorExePath = regkey.GetValue("ExecutablePath") as string;
                        string epcDfmVersion = regkey.GetValue("EpcDfmVersion") as string ?? "";

                        if (!IsCompatibleEPCVersion(new EPCVersion(epcDfmVersion)))
                        {
                            // EPCのバージョンが古い
                            _logger.Error(string.Format("EPC vesion is not correct: " + epcDfmVersion + "."));
                            _inspectorExePath = "";
                            return "";
                        }

                        return _inspectorExePath;
                    }
                    else
                    {
                        _logger.Error(string.Format("Inspector not found."));
                    }
                }

                return "";
            }
        }

        public InspectorConfig GetInspectorConfig
        {
            get
            {
                // Null until Initialize has read the config file.
                return _inspectorConfig;
            }
        }

        public string Server
        {
            get
            {
                // Empty before Initialize; after it, the config's server_name, which may itself be
                // null.
                if (_inspectorConfig == null)
                {
                    return "";
                }

                return _inspectorConfig.ServerName;
            }
        }

        #endregion

        /// <summary>
        /// 起動設定を持つアドインにおいて、processIdが生成時から変更されていることがあるため、
        /// processIdを更新して返します。
        /// 
        /// (補足)
        /// ProEアドイン v48.0以降は、CAD起動時にはprocessIdの初期値を返却してきます。
        /// MDA起動後の処理でprocessIdを変更して送りつなげます。
        /// SelEねSelesしデアドイン v42.0以前は、processIdの値を更新してくることがありません。
        /// MCAD起動後のイベント処理でprocessIdを更新します。
        /// </summary>
        /// <param name="cadViewOrg"></param>
        /// <returns></returns>
        public string UpdateCadViewProcessId(string cadViewOrg)
        {
            // The input has the form name.ext/pid, e.g. "cad.exe/1234", and is split at the first
            // slash only. With no slash, or with an id that is not a number, the input is returned
            // unchanged. A null input throws inside the try, is logged, and null is returned.
            string cadview = cadViewOrg;
            try
            {
                string[] splitter = cadViewOrg.Split(new char[] { '/' }, 2);

                if (splitter.Length == 2)
                {
                    // CADの実行ファイル名と プロセスID を取得する
                    string processName = Path.GetFileNameWithoutExtension(splitter[0]);
                    string processExtension = Path.GetExtension(splitter[0]);
                    int processId = 0;
                    if (int.TryParse(splitter[1], out processId))
                    {
                        // processを取得する

                        int liveProcessId = 0;
                        // GetProcessesByName takes the name without its extension, so
                        // "cad.exe/1234" looks for processes named "cad".
                        var processes = Process.GetProcessesByName(processName);
                        foreach (var process in processes)
                        {
                            if (process.Id == processId && !process.HasExited)
                            {
                                // processIdは変更されていない場合はそのまま返却
                                return cadViewOrg;
                            }

                            // The last live process in enumeration order is kept, not the highest
                            // id.
                            if (!process.HasExited)
                            {
                                liveProcessId = process.Id;
                            }
                        }

                        // 見つからなかった場合は、一時的にEPCConnectionが作成したインスタンスにつなげます。。
                        if (0 < liveProcessId)
                        {
                            // The original extension is put back on: if pid 1234 is gone and a
                            // live instance 5678 is found, "cad.exe/1234" becomes "cad.exe/5678".
                            cadview = string.Format("{0}{1}/{2}", processName, processExtension, liveProcessId.ToString());
                            _logger.Info(string.Format("New cadview is assigned : {0} -> {1}", cadViewOrg, cadview));
                        }
                        else
                        {
                            _logger.Warn(string.Format("No CAD Process {0}. Launch Inspector without CAD Connection.", splitter[0]));
                            // cadview無しで接続
                            cadview = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in UpdateCadViewProcessId: {0}", ex.Message));
            }
            return cadview;
        }

        /// <summary>
        /// DFMビューアを実行する
        /// </summary>
        /// <param name="farPath">Inspector の入力ファイル（far形式）</param>
        /// <param name="epcAppName">Inspector の --cadview 引数値</param>
        /// <param name="additionalArgs">Inspector のその他の引数値</param>
        /// <returns></returns>
        public int RunInspector(string farPath, string epcAppName, string serverName, string additionalArgs = null)
        {
            // Return codes are 0 once the process has started (the inspector is not waited for),
            // 10 when the executable cannot be found, 99 when Process.Start returns null, and 9999
            // for any exception.
            int retStatus = 0;
            try
            {
                string arguments;
                Dictionary<string, string> environmentVariables;
                // The command is built before the start info so that its environment variables can
                // be applied to the start info below.
                CreateRunInspectorCommand(farPath, epcAppName, serverName, additionalArgs, out arguments, out environmentVariables);

            	string inspectorPath = this.InspectorExepath;
            	if (!File.Exists(inspectorPath))
            	{
            		_logger.Error($"Failed to find dsinspect.exe : {inspectorPath}");
            		return 10;
            	}

                _logger.Info(string.Format("Launch Inspector: {0} {1}", inspectorPath, arguments));
                // UseShellExecute must be false, or the EnvironmentVariables set below would not
                // be passed to the child process.
                var psi = new ProcessStartInfo
                {
                    FileName = this.InspectorExepath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                // The start info's environment starts as a copy of this process's environment, and
                // parsed variables overwrite entries with the same name.
                if (environmentVariables != null && environmentVariables.Count > 0)
                {
                    foreach (var kv in environmentVariables)
                    {
                        psi.EnvironmentVariables[kv.Key] = kv.Value;
                    }
                }

                // 起動するInspectorにサーバー情報の環境変数が渡されていると、接続先がデフォルトからdefault.jsonまででの設定を無視してしまう
                StringDictionary environments = psi.EnvironmentVariables;
                // These two are removed after the custom variables are applied, so they are
                // dropped even when the options supplied them.
                if (environments.ContainsKey("ELY_SEC_SERVER"))
                {
                    environments.Remove("ELY_SEC_SERVER");
                }
                if (environments.ContainsKey("ELY_SEC_PORT"))
                {
                    environments.Remove("ELY_SEC_PORT");
                }

                var process = Process.Start(psi);

                if (process == null)
                {
                    _logger.Error("Failed to start Inspector process");
                    return 99;
                }
                // Only the process handle is released; the inspector keeps running on its own.
                process.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in RunInspector: {0}", ex.Message));
                retStatus = 9999;
            }
            return retStatus;
        }

        /// <summary>
        /// Builds e.g. --file "a.far" --cadview "cad.exe/1234" --server "srv". An empty cadview or
        /// server leaves out its flag, but --file is always written, even when farPath is empty.
        /// environments stays null unless additionalArgs parses as a JSON options object.
        /// </summary>
        public void CreateRunInspectorCommand(string farPath, string epcAppName, string serverName, string additionalArgs, out string arguments, out Dictionary<string, string> environments)
        {
            arguments = null;
            environments = null;
            StringBuilder command = new StringBuilder($"--file \"{farPath}\"");

            if (!string.IsNullOrEmpty(epcAppName))
            {
                command.Append($" --cadview \"{epcAppName}\"");
            }

            if (!string.IsNullOrEmpty(serverName))
            {
                command.Append($" --server \"{serverName}\"");
            }

            // Text that is not a JSON options object is passed on as it is, as extra command-line
            // arguments. Parsed options are translated instead, so their raw keys never reach the
            // inspector.
            if (!string.IsNullOrEmpty(additionalArgs))
            {
            	var argumentsParser = new AdditionalArgumentsParser(additionalArgs);
            	if (!argumentsParser.IsParsable())
            	{
            		command.Append($" {additionalArgs}");
            	}
            	else
            	{
                    command.Append($" {argumentsParser.GetAdditionalArgumentsForInspector()}");

            		// When run by SOLIDEDGE add-in on 2023/Dec, environment variable is not passed if use ProcessStartInfo.Arguments.
            		// Pass ProcessStartInfo.EnvironmentVariables instead
            		environments = argumentsParser.GetEnvironmentVariablesForInspector();
            	}
            }

            arguments = command.ToString();
        }

        /// <summary>
        /// Returns "name/pid", the same form UpdateCadViewProcessId expects. A missing part
        /// defaults to the current process's main module file name (extension included) or to its
        /// process id.
        /// </summary>
        public string CreateEpcAppName(string processName, string processId)
        {
            if (string.IsNullOrEmpty(processName))
            {
                // アドインの mainモジュールの ファイル名を取得
                processName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            }

            // プロセスIDがなければ自分のプロセスIDを設定する
            if (string.IsNullOrEmpty(processId))
            {
                processId = Process.GetCurrentProcess().Id.ToString();
            }

            return string.Format("{0}/{1}", processName, processId);
        }
    }
}

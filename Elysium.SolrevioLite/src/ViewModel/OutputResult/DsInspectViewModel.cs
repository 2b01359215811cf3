/*
 * Opens a result file from a script run in an external inspector program. CreateDsInspectViewModel
 * reads a script-execution result JSON file and takes its last output path. It returns a view
 * model only when that path has a .far or .dfxa extension, and null otherwise. Start initializes
 * an InspectorUtil and picks the server id and CAD view process id from the additional JSON data,
 * with InspectorInfo taking precedence over CadPluginInfo. It then either launches the inspector
 * or, in dry run, records the equivalent command line. Failures show a message box and return
 * false.
 */
using Solrevio.Model;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.Dfms;
using Elysium.SolrevioLite.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;

namespace Elysium.SolrevioLite.ViewModel.OutputResult
{
    public class DsInspectViewModel : OutputResultBaseViewModel
    {
        public DsInspectViewModel(Preference preference, ILog logger, string outputFilePath) : base(preference, logger, outputFilePath) { }

        /// <summary>
        /// Null or empty paths give false. Otherwise the final extension is compared ignoring case,
        /// so "a.FAR" matches but "a.far.bak" does not, because GetExtension yields ".bak".
        /// </summary>
        static private bool IsDfxResultFile(string filePath)
        {
            if ( string.IsNullOrEmpty(filePath) )
            {
                return false;
            }
            var extension = Path.GetExtension(filePath);
            return new string[] { ".far", ".dfxa" }.Any(a => extension.Equals(a, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// A missing file, a null deserialized result or a null last output path each return null
        /// rather than throwing. When no logger is passed, a logger named "dsinspect" is used.
        /// </summary>
        static public DsInspectViewModel? CreateDsInspectViewModel(string outputResultJsonPath, Preference preference, ILog? logger)
        {
            if (!File.Exists(outputResultJsonPath))
            {
                return null;
            }
            ScriptExecutionResult? result = ScriptExecutionResult.Deserialize(outputResultJsonPath);

            if (result == null)
            {
                return null;
            }

            if (result.LastOutputFilePath == null)
            {
                return null;
            }
            string outputFilePath = result.LastOutputFilePath;
            if (IsDfxResultFile(outputFilePath))
            {
                return new DsInspectViewModel(preference, logger != null ? logger : LogManager.GetLogger("dsinspect"), outputFilePath);
            }
            return null;
        }

        public override bool Start(string outputFarPath, string workingDirectory, Dictionary<string, string> additionalJsonData, bool dryRunForDebug = false)
        {
            try
            {
                string cadViewProcessId = "";
                string serverId;

                InspectorUtil inspectorUtil = new InspectorUtil(base._preference, base._logger);
                inspectorUtil.Initialize();

                if (!File.Exists(outputFarPath))
                {
                    MessageBox.Show(string.Format(Resources.MessageFileNotExist, outputFarPath), _preference.DialogTitle);
                    return false;
                }

                // serverId starts as the InspectorUtil's Server value. It is replaced only when
                // InspectorInfo deserializes to a non-null object; the CadPluginInfo branch keeps
                // it.
                serverId = inspectorUtil.Server;
                // If both keys are present, only InspectorInfo is used. If the chosen key's JSON
                // deserializes to null, cadViewProcessId stays "".
                if (additionalJsonData.ContainsKey("InspectorInfo"))
                {
                    InspectorInfo? inspectorInfo = JsonConvert.DeserializeObject<InspectorInfo>(additionalJsonData["InspectorInfo"]);
                    if (inspectorInfo != null)
                    {
                        serverId = inspectorInfo.Server;
                        if (!dryRunForDebug)
                        {
                            cadViewProcessId = inspectorUtil.UpdateCadViewProcessId(inspectorInfo.Cadview);
                        }
                        else
                        {
                            cadViewProcessId = inspectorInfo.Cadview;
                        }
                    }
                }
                else if (additionalJsonData.ContainsKey("CadPluginInfo"))
                {
                    CadPluginInfo? cadPluginInfo = JsonConvert.DeserializeObject<CadPluginInfo>(additionalJsonData["CadPluginInfo"]);
                    if (cadPluginInfo != null)
                    {
                        if (!dryRunForDebug)
                        {
                            // The CAD view id is built as "ProcessName/ProcessId"; for example,
                            // name "cad" and id 1234 give "cad/1234".
                            cadViewProcessId = inspectorUtil.UpdateCadViewProcessId($"{cadPluginInfo.ProcessName}/{cadPluginInfo.ProcessId}");
                        }
                        else
                        {
                            cadViewProcessId = $"{cadPluginInfo.ProcessName}/{cadPluginInfo.ProcessId}";
                        }
                    }
                }
                else
                {
                    // With neither key present, a non-empty server id becomes "standalone", and a
                    // null or empty one becomes "".
                    serverId = string.IsNullOrEmpty(serverId) ? "" : "standalone";
                    base._logger.Info("No InspectorInfo or CadPluginInfo. Launch inspector without connection.");
                }

                int exitCode = 0;
                if ( dryRunForDebug )
                {
                    // Each option is appended only when its value is non-empty. For example, cad
                    // view "cad/1234" and server "standalone" give "dsinspect.exe --cadview
                    // cad/1234 --server standalone". No process is started, and exitCode stays 0,
                    // so the method returns true.
                    string cadViewOption = "";
                    if (!string.IsNullOrEmpty(cadViewProcessId))
                    {
                        cadViewOption = $" --cadview {cadViewProcessId}";
                    }
                    string serverOption = "";
                    if (!string.IsNullOrEmpty(serverId))
                    {
                        serverOption = $" --server {serverId}";
                    }
                    _openResultCommandForDebug = $"dsinspect.exe{cadViewOption}{serverOption}";
                    exitCode = 0;
                }
                else
                {
                    exitCode = inspectorUtil.RunInspector(outputFarPath, cadViewProcessId, serverId, null);
                }
                // Any nonzero exit code from RunInspector is shown in the launch-failure message
                // and makes the method return false.
                if (exitCode != 0)
                {
                    MessageBox.Show(string.Format(Resources.MessageFailToLaunchInspector, exitCode), _preference.DialogTitle);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged and its message shown under the product name. Control
                // then falls through to return false.
                base._logger.Error(e);
                MessageBox.Show(e.Message, _preference.ProductName);
            }
            return false;
        }
    }
}

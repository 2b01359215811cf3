/*
 * Opens a translation result in a CAD system through a connector assembly loaded at run time from
 * an x64 or x86 folder beside the executing assembly. Start either records a debug string or calls
 * StartImpl, which picks the route by file extension. ".xcr" files go to a viewer, with a
 * launch-and-retry step when the first attempt returns -3. Other files open in the CAD named by
 * the CadId and configured version, optionally through an in-memory reader run. StartImpl returns
 * true only when the connector reports 0; failures are logged, and some are also shown in a
 * message box.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Elysium.SolrevioLite.Properties;
using Elysium.SolrevioLite.Model;
using static Elysium.SolrevioLite.Model.Preference;

using Elysium.ApplicationBase;

namespace Elysium.SolrevioLite.ViewModel.OutputResult
{
    public class CadViewModel : OutputResultBaseViewModel
    {
        /// <summary>
        /// Supplies the label and CadId; DisplayName returns an empty string when this list is
        /// null.
        /// </summary>
        readonly CadConfigurationList _cadConfigurationList;
        readonly ConfigurationCad _configurationCad;

        public CadViewModel(CadConfigurationList list, ConfigurationCad configurationCad, Preference preference, ILog logger, string outputFilePath = null)
            : base(preference, logger, outputFilePath)
        {
            _cadConfigurationList = list;
            _configurationCad = configurationCad;
        }

        public override string DisplayName
        {
            get
            {
                if (null == _cadConfigurationList) return string.Empty;
                // Example: label "Alpha" and version display name "V1" give "Alpha - V1".
                return $"{_cadConfigurationList.Label} - {_configurationCad.CadVersionDisplayName}";
            }
        }

        internal string CadId => _cadConfigurationList.CadId;

        /// <summary>
        /// Opens a translation result in this CAD; a dry run only records what would be opened.
        /// </summary>
        public override bool Start(string filePath, string workingDirectory, Dictionary<string, string> additionalJsonData, bool dryRunForDebug = false)
        {
            if (dryRunForDebug)
            {
                // The dry run only sets _openResultCommandForDebug and reports success without
                // loading the connector. The workingDirectory and additionalJsonData arguments are
                // not passed on to StartImpl.
                _openResultCommandForDebug = $"{DisplayName}: {filePath}";
                return true;
            }
            return StartImpl(filePath);
        }

        /// <summary>
        /// The optional arguments are used only on the non-".xcr" route when runReaderOnMemory is
        /// true. With the default empty onMemoryWorkingDirectory, Path.Combine yields bare file
        /// names, so the logs land relative to the current directory.
        /// </summary>
        public bool StartImpl(string filePath, bool runReaderOnMemory = false, string importedCadFilePathWithoutExtension = "" , string solrevioParameterFilePath = "", string sessionUuid = "", string serviceId = "", string onMemoryWorkingDirectory = "")
        {
            var pathToDll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (null == pathToDll) return false;
            // The subfolder follows the process bitness, so a 64-bit process looks for
            // x64/NgxEpcConnection.dll. A missing file returns false without any log entry.
            var connectorPath = Path.Combine(pathToDll, Environment.Is64BitProcess ? "x64" : "x86",
                "NgxEpcConnection.dll");
            if (!File.Exists(connectorPath)) return false;
            var assembly = Assembly.LoadFrom(connectorPath);

            // plugin の読み込み
            var connector = assembly.CreateInstance("Elysium.NgxEpcConnection.NgxEpcConnection") as Elysium.NgxEpcConnectionInterface.INgxEpcConnector;
            // Both failure cases end here: CreateInstance returns null when the type is not found,
            // and the as-cast gives null when the type lacks the interface.
            if (null == connector)
            {
                _logger.Warn("Any classes with NgxEpcConnection interface are not found");
                return false;
            }

            // Runs before any open call and outside the try block, so an exception thrown here
            // reaches the caller instead of the message box.
            connector.Initialize();

            try
            {
                int res = 0;
                // The extension check ignores case, so ".XCR" also takes this route.
                if (string.Equals(".xcr", Path.GetExtension(filePath), System.StringComparison.OrdinalIgnoreCase))
                {
                    res = connector.OpenXcrFile(filePath);
                    if (0 == res)
                    {
                        return true;
                    }

                    _logger.WarnFormat("Failed to open {0} with {1}", filePath, res);
                    // Only -3, which the log records as a failed viewer connection, triggers the
                    // launch-and-retry path. Any other non-zero result falls through to return
                    // false.
                    if (res == -3)
                    {
                        _logger.Warn("Failed to connect QFM Studio Viewer");

                        var qfmStudioInstallation = Elysium.ApplicationIntegrator.CadDoctorHelper.GetQfmStudioInstallation();
                        if (null == qfmStudioInstallation)
                        {
                            _logger.Warn("QFM Studio is not found");
                            return false;
                        }

                        var cadDoctorPath = qfmStudioInstallation.CadDoctorExePath;
                        if (!File.Exists(cadDoctorPath))
                        {
                            _logger.Warn("CADdoctor.exe is not found");
                            return false;
                        }
                        
                        _logger.Info("Starting CADdoctor.exe");
                        var process = System.Diagnostics.Process.Start(cadDoctorPath);
                        if (null == process)
                        {
                            _logger.WarnFormat("Failed to start {0}", cadDoctorPath);
                            return false;
                        }

                        // Waits up to 5000 ms for the new process to go idle, then tries up to 10
                        // opens, one second apart, while the viewer starts accepting connections.
                        process.WaitForInputIdle(5000);
                        // Disposing releases only the Process object; the started program keeps
                        // running. At worst this path waits about 5 s for idle and then about 10 s
                        // across the retries.
                        process.Dispose();
                        for (int i = 0; i < 10; ++i)
                        {
                            res = connector.OpenXcrFile(filePath);
                            if (0 == res)
                            {
                                return true;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }

                        _logger.WarnFormat("Failed to open {0} with {1}", filePath, res);
                    }
                }
                else
                {
                    // The system name and its version string come from CadId and the configured
                    // version before either open call is made.
                    var cadVersion = _configurationCad.CadVersion;
                    var systemName = Solrevio.Model.CadId.CadIdToSystemName(CadId, cadVersion);
                    var systemNameCadVersion = ComponentLib.SourceSystemName.ElVersionToSystemCadVersion(systemName, cadVersion);

                    if (runReaderOnMemory)
                    {
                        var logPath = Path.Combine(onMemoryWorkingDirectory, "elybatch_log.xml");
                        var outputLogPath = Path.Combine(onMemoryWorkingDirectory, "elybatch.log");
                        // Both log files are placed in the in-memory working directory.
                        res = connector.OpenEnfFile(filePath, systemName, systemNameCadVersion, solrevioParameterFilePath, importedCadFilePathWithoutExtension, sessionUuid, serviceId, onMemoryWorkingDirectory, logPath, outputLogPath);
                    }
                    else
                    {
                        res = connector.OpenCadFile(filePath, systemName, systemNameCadVersion, 0);
                    }

                    if (0 != res)
                    {
                        // For CadId "195" a failure is not shown to the user; the method just
                        // returns false. For other CadIds, -3 shows the localized start-CAD
                        // message with the version display name. Any other code shows a message
                        // naming the system name, version and code.
                        if (!Equals(CadId, "195"))
                        {
                            if (-3 == res)
                            {
                                string message = string.Format(Resources.MessageStartCad, _configurationCad.CadWithVersionDisplayName);
                                _logger.Warn(message);
                                System.Windows.MessageBox.Show(message, _preference.ProductName);
                            }
                            else
                            {
                                string message = $"Failed to open file with {systemName} {systemNameCadVersion} : {res}";
                                _logger.Warn(message);
                                System.Windows.MessageBox.Show(message, _preference.ProductName);
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Exceptions from the open calls or the process launch are logged and shown, and
                // the method then returns false.
                _logger.Error(e);
                System.Windows.MessageBox.Show(e.Message, _preference.ProductName);
            }
            return false;
        }
    }
}

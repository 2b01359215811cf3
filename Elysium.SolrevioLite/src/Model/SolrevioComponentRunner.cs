using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// Runs the translation components of one job (CadToCadTranslation, ScriptExecution) in its
    /// session working directory. Each component runs in the folder "&lt;step&gt;_&lt;service id&gt;"
    /// as its service's module program:
    /// <code>
    /// &lt;module&gt; -s&lt;service id&gt; -i"&lt;input file&gt;" -o"&lt;output file&gt;" -p"&lt;step folder&gt;\elybatch.prm" -c"&lt;ConfigSetting.xml&gt;" -l"&lt;step folder&gt;"
    /// </code>
    /// with the job's environment variables and licence settings (ELY_SEC_SERVER, ELY_SEC_PORT).
    /// The component leaves elybatch_log.xml and elybatch.log in its folder; elybatch.log is
    /// appended to the session's elybatch.log, the text log of the job. Progress goes to
    /// progress_info_list.json and, when the job scheduler is known, to the scheduler through
    /// "/Command:UpdateProgress". A "killprocess" file in the working directory stops the job.
    /// </summary>
    internal class SolrevioComponentRunner
    {
        public const string TextLogFileName = "elybatch.log";
        public const string KillProcessFileName = "killprocess";
        private const string XmlLogFileName = "elybatch_log.xml";
        private const string ParameterFileName = "elybatch.prm";

        private readonly string _workingDirectory;
        private readonly string _moduleDirectory;
        private readonly string _configSettingXmlPath;
        private readonly string _environmentVariables;
        private readonly string _licenseServer;
        private readonly string _licensePort;
        private readonly int _timeoutMinutes;
        private readonly string _jobSchedulerExePath;
        private readonly ProgressInfoList _progressInfoList = new ProgressInfoList();

        public SolrevioComponentRunner(string workingDirectory, string moduleDirectory, ConfigSetting configSetting, string configSettingXmlPath,
            string environmentVariables, string licenseServer, string licensePort, string timeout, string jobSchedulerExePath)
        {
            _workingDirectory = workingDirectory;
            _moduleDirectory = moduleDirectory ?? "";
            _configSettingXmlPath = configSettingXmlPath;
            _environmentVariables = environmentVariables;
            _licenseServer = licenseServer;
            _licensePort = licensePort;
            // 0 や空はタイムアウト無し
            int.TryParse(timeout, out _timeoutMinutes);
            _jobSchedulerExePath = jobSchedulerExePath;
            SolrevioConfiguration = new SolrevioConfiguration(configSetting);
            Directory.CreateDirectory(workingDirectory);
        }

        public SolrevioConfiguration SolrevioConfiguration { get; }

        public string TextLogPath => Path.Combine(_workingDirectory, TextLogFileName);

        public Service FindService(string serviceId)
        {
            return SolrevioConfiguration.ConfigSetting.ServiceList.Items.FirstOrDefault(service => service.Id == serviceId);
        }

        /// <summary>
        /// The extension of the file a service writes: the reader's default output extension, the
        /// neutral file's otherwise.
        /// </summary>
        public string OutputExtension(string serviceId)
        {
            var service = FindService(serviceId);
            return service?.Type == Service.Reader && !string.IsNullOrEmpty(service.DefaultOutputExtension) ? "." + service.DefaultOutputExtension : ".enf";
        }

        public string StepDirectory(int step, string serviceId)
        {
            return Path.Combine(_workingDirectory, $"{step}_{serviceId}");
        }

        public void Log(string message)
        {
            File.AppendAllText(TextLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }

        /// <summary>
        /// Copies the text log to destinationPath when it is given.
        /// </summary>
        public void CopyTextLog(string destinationPath)
        {
            if (destinationPath != null && File.Exists(TextLogPath))
            {
                File.Copy(TextLogPath, destinationPath, true);
            }
        }

        /// <summary>
        /// Lists the components that will run, all at 0 %.
        /// </summary>
        public void StartProgress(IEnumerable<string> serviceIds)
        {
            _progressInfoList.List.AddRange(serviceIds.Select(serviceId => new ProgressInfo { ServiceId = serviceId }));
            _progressInfoList.CurrentProgressInfo = _progressInfoList.List.FirstOrDefault();
            SaveProgress();
        }

        private void ReportProgress(string serviceId, int progress)
        {
            _progressInfoList.Update(serviceId, progress);
            SaveProgress();
        }

        private void SaveProgress()
        {
            var path = _progressInfoList.Save(_workingDirectory);
            if (!string.IsNullOrEmpty(_jobSchedulerExePath))
            {
                var option = new Dictionary<string, string> { { "InputFilePath", path } };
                // The job runs inside the scheduler: the update goes to the copy of the same
                // ParentProcessId, which is one of this process's own start arguments.
                const string parentSwitch = "/ParentProcessId:";
                var parent = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(parentSwitch, StringComparison.OrdinalIgnoreCase));
                if (parent != null)
                {
                    option["ParentProcessId"] = parent.Substring(parentSwitch.Length);
                }
                new JobScheduler(_jobSchedulerExePath).InvokeJobScheduler(JobSchedulerOption.CommandType.UpdateProgress, option);
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the job was cancelled (killprocess).
        /// </summary>
        public void ThrowIfCancelled()
        {
            if (File.Exists(Path.Combine(_workingDirectory, KillProcessFileName)))
            {
                Log("Cancelled");
                throw new OperationCanceledException("Cancelled");
            }
        }

        /// <summary>
        /// Runs one component and returns its exit code. producedFilePath is the file the component
        /// names in its elybatch_log.xml (else outputFilePath); errorReason is null on success.
        /// </summary>
        public int Run(int step, SolrevioComponent component, string inputFilePath, string outputFilePath, out string producedFilePath, out string errorReason)
        {
            ThrowIfCancelled();
            producedFilePath = outputFilePath;
            string serviceId = component.ServiceId;
            var service = FindService(serviceId);
            if (service == null || string.IsNullOrEmpty(service.Module))
            {
                errorReason = $"{serviceId}: the service is not defined in {ConfigSetting.FileName}";
                Log(errorReason);
                return -1;
            }
            string stepDirectory = StepDirectory(step, serviceId);
            Directory.CreateDirectory(stepDirectory);
            string parameterFilePath = Path.Combine(stepDirectory, ParameterFileName);
            File.WriteAllText(parameterFilePath, CadToCadTranslation.CreateComponentParameterText(component, SolrevioConfiguration), Encoding.Default);

            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_moduleDirectory, service.Module.Replace('\\', Path.DirectorySeparatorChar)),
                Arguments = $"-s{serviceId} -i\"{inputFilePath}\" -o\"{outputFilePath}\" -p\"{parameterFilePath}\" -c\"{_configSettingXmlPath}\" -l\"{stepDirectory}\"",
                WorkingDirectory = stepDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            SetEnvironmentVariables(startInfo.EnvironmentVariables);
            Log($"Start {serviceId}: {startInfo.FileName} {startInfo.Arguments}");
            ReportProgress(serviceId, 0);

            var errorOutput = new StringBuilder();
            int rc;
            bool cancelled = false, timedOut = false;
            using (var process = new Process { StartInfo = startInfo })
            {
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (errorOutput) errorOutput.AppendLine(e.Data); };
                process.Start();
                process.BeginErrorReadLine();
                var started = DateTime.Now;
                while (!process.WaitForExit(200))
                {
                    cancelled = File.Exists(Path.Combine(_workingDirectory, KillProcessFileName));
                    timedOut = _timeoutMinutes > 0 && DateTime.Now - started > TimeSpan.FromMinutes(_timeoutMinutes);
                    if (cancelled || timedOut)
                    {
                        process.Kill();
                        process.WaitForExit();
                        break;
                    }
                }
                process.WaitForExit();
                rc = process.ExitCode;
            }
            string componentLogPath = Path.Combine(stepDirectory, TextLogFileName);
            if (File.Exists(componentLogPath))
            {
                File.AppendAllText(TextLogPath, File.ReadAllText(componentLogPath));
            }
            ThrowIfCancelled();

            errorReason = null;
            if (timedOut)
            {
                errorReason = $"{serviceId}: timed out after {_timeoutMinutes} min";
            }
            else if (rc != 0)
            {
                string message = SolrevioConfiguration.ControllerSetting.GetErrorMessageFromElybatchRc(rc);
                errorReason = $"{serviceId}: {message} (rc {rc}) {errorOutput.ToString().Trim()}".Replace("  ", " ").Trim();
            }
            if (errorReason != null)
            {
                Log(errorReason);
                return rc;
            }
            var xmlLog = SolrevioXmlLog.Load(Path.Combine(stepDirectory, XmlLogFileName));
            var log = service.Type == Service.Writer ? xmlLog?.WriterSolrevioLog : xmlLog?.ReaderSolrevioLog;
            producedFilePath = log?.ProcessInfo?.OutputFile?.FileName ?? outputFilePath;
            Log($"End {serviceId}: {producedFilePath}");
            ReportProgress(serviceId, 100);
            return rc;
        }

        /// <summary>
        /// EnvironmentVariables is batch text ("set KEY=VALUE" lines, "REM" comments; a later line
        /// overrides an earlier one, %NAME% is replaced by the value so far, an empty value removes
        /// the variable). The licence settings follow it.
        /// </summary>
        private void SetEnvironmentVariables(System.Collections.Specialized.StringDictionary variables)
        {
            foreach (var rawLine in (_environmentVariables ?? "").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
                {
                    line = line.Substring(4).Trim();
                }
                int index = line.IndexOf('=');
                if (index <= 0 || line.StartsWith("REM", StringComparison.OrdinalIgnoreCase) || line.StartsWith("::"))
                {
                    continue;
                }
                string key = line.Substring(0, index);
                string value = Regex.Replace(line.Substring(index + 1), "%([^%]+)%", match => variables[match.Groups[1].Value] ?? match.Value);
                if (value.Length == 0)
                {
                    variables.Remove(key);
                }
                else
                {
                    variables[key] = value;
                }
            }
            if (!string.IsNullOrEmpty(_licenseServer))
            {
                variables["ELY_SEC_SERVER"] = _licenseServer;
            }
            if (!string.IsNullOrEmpty(_licensePort))
            {
                variables["ELY_SEC_PORT"] = _licensePort;
            }
        }
    }
}

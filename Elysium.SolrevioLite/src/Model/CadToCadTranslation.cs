using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// A CAD to CAD translation job. The translation dialogs (OpenViewModel, SaveAsViewModel)
    /// build it and queue it as cad_to_cad_input.json; the job scheduler deserialises it and runs
    /// Execute: the writer component (input CAD file to the neutral file), the DEK component where
    /// set, then the reader component (neutral file to the output CAD file), each as its
    /// service's module program (see SolrevioComponentRunner). The result is written to
    /// cad_to_cad_result.json. An on-memory writer (in the CAD) resumes the job with the neutral
    /// file it wrote: restart_cad_to_cad_input.json (OnMemoryWriterResult) makes Execute skip the
    /// writer; with RunReaderOnMemory the reader is left to the CAD and Execute hands the neutral
    /// file over in OnMemoryReaderInputDirectory. An ENF end (CAD id 100) is a component without a
    /// service: an ENF input is the neutral file itself, an ENF output is the neutral file copied.
    /// </summary>
    public class CadToCadTranslation
    {
        public const string InputFileName = "cad_to_cad_input.json";
        public const string RestartInputFileName = "restart_cad_to_cad_input.json";

        private ConfigSetting _configSetting;

        public SolrevioComponent WriterComponent { get; set; }
        public SolrevioComponent ReaderComponent { get; set; }
        public SolrevioComponent DekComponent { get; set; }

        /// <summary>
        /// Batch text of "set KEY=VALUE" lines given to every component.
        /// </summary>
        public string EnvironmentVariables { get; set; }
        public string SolrevioConfigSettingXmlPath { get; set; }
        public string ModuleDirectory { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Minutes a component may run; 0 or empty for no limit.
        /// </summary>
        public string SolrevioComponentTimeout { get; set; }
        public string WriterCadId { get; set; }
        public string ReaderCadId { get; set; }
        public string ReaderCadVersion { get; set; }
        public bool ImportMode { get; set; }
        public string LicenseServer { get; set; }
        public string LicensePort { get; set; }
        public string InputFilePath { get; set; }
        public string OutputDirectory { get; set; }

        /// <summary>
        /// The output CAD file; without an extension the reader's default output extension is added.
        /// </summary>
        public string OutputFilePath { get; set; }
        public string OnMemoryReaderInputDirectory { get; set; }
        public bool RunReaderOnMemory { get; set; }
        public bool RunWriterOnMemory { get; set; }
        public bool IsOnMemoryReaderFinished { get; set; }
        public string PostProcessCommand { get; set; }
        public string PostProcessCommandArgs { get; set; }
        public bool WaitForPostProcessCommand { get; set; } = true;
        public DateTime StartedAt { get; set; }

        [JsonIgnore]
        public string JobSchedulerExePath { get; set; }

        [JsonIgnore]
        public string SolrevioProcExePath { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static CadToCadTranslation Deserialize(string json, ConfigSetting configSetting)
        {
            var cadToCadTranslation = JsonConvert.DeserializeObject<CadToCadTranslation>(json);
            cadToCadTranslation._configSetting = configSetting;
            return cadToCadTranslation;
        }

        /// <summary>
        /// Null when the directory holds no CAD to CAD job.
        /// </summary>
        public static CadToCadTranslation LoadFromWorkingDirectory(string workingDirectory, ConfigSetting configSetting)
        {
            var path = Path.Combine(workingDirectory, InputFileName);
            return File.Exists(path) ? Deserialize(File.ReadAllText(path), configSetting) : null;
        }

        /// <summary>
        /// The parameter file text of the writer (writerOnly, for a writer run in the CAD) or of all
        /// the job's components in the order they run.
        /// </summary>
        public string CreateSolrevioParameterText(SolrevioConfiguration solrevioConfiguration, bool writerOnly)
        {
            var components = writerOnly ? new[] { WriterComponent } : new[] { WriterComponent, DekComponent, ReaderComponent };
            return string.Concat(components.Where(component => component != null).Select(component => CreateComponentParameterText(component, solrevioConfiguration)));
        }

        /// <summary>
        /// The component's section with the values of its CAD and service settings that the
        /// definition pack marks as parameters, then the sections of its internal components.
        /// </summary>
        internal static string CreateComponentParameterText(SolrevioComponent component, SolrevioConfiguration solrevioConfiguration)
        {
            var parameterSet = component.ParameterSet ?? new SolrevioParameterSet(solrevioConfiguration.GetParameterSectionByServiceId(component.ServiceId) ?? component.ServiceId);
            var section = new SolrevioParameterSet(parameterSet.ParameterSection) { ParameterList = parameterSet.ParameterList.ToList(), AdditionalText = parameterSet.AdditionalText };
            var service = solrevioConfiguration.ConfigSetting.ServiceList.Items.FirstOrDefault(item => item.Id == component.ServiceId);
            var cadInfo = solrevioConfiguration.CadList.FirstOrDefault(cad => cad.Id == service?.CadId);
            var elybatchConfig = component.CadConfiguration?.ElybatchConfig;
            if (service != null && elybatchConfig != null)
            {
                var configs = service.ConfigList.Items.Concat(cadInfo?.ConfigList.Items.Where(config => config.Target == null || config.Target == service.Type) ?? Enumerable.Empty<Config>());
                foreach (var config in configs.Where(config => config.IsParameter && elybatchConfig.ContainsKey(config.Key)))
                {
                    section.ParameterList.Add(new SolrevioParameter { Key = config.Key, Value = elybatchConfig[config.Key] });
                }
            }
            return section.GenerateParameterText() + string.Concat(component.InternalComponentList.Select(internalComponent => CreateComponentParameterText(internalComponent, solrevioConfiguration)));
        }

        /// <summary>
        /// Runs the job and writes cad_to_cad_result.json; a failure of a component, a cancel
        /// (killprocess) or an error gives a failed result with its reason. The text log
        /// (elybatch.log of the working directory) is copied to textLogCopyDestinationPath when given.
        /// </summary>
        public CadToCadTranslationResult Execute(string textLogCopyDestinationPath = null)
        {
            var configSetting = _configSetting ?? ConfigSetting.Deserialize(Path.GetDirectoryName(SolrevioConfigSettingXmlPath));
            var runner = new SolrevioComponentRunner(WorkingDirectory, ModuleDirectory, configSetting, SolrevioConfigSettingXmlPath,
                EnvironmentVariables, LicenseServer, LicensePort, SolrevioComponentTimeout, JobSchedulerExePath);
            var result = new CadToCadTranslationResult();
            var restartInputFilePath = Path.Combine(WorkingDirectory, RestartInputFileName);
            bool resuming = File.Exists(restartInputFilePath);
            var steps = new[] { resuming ? null : WriterComponent, DekComponent, RunReaderOnMemory ? null : ReaderComponent };
            try
            {
                runner.Log($"Translation {InputFilePath} -> {OutputFilePath}");
                runner.StartProgress(steps.Where(component => component?.ServiceId != null).Select(component => component.ServiceId));
                string name = SolrevioConfiguration.GetFileNameWithoutExtension(InputFilePath ?? OutputFilePath);
                string neutralFilePath;
                if (resuming)
                {
                    neutralFilePath = JsonConvert.DeserializeObject<OnMemoryWriterResult>(File.ReadAllText(restartInputFilePath)).OutputEnfPath;
                    runner.Log("Resume from " + neutralFilePath);
                }
                else
                {
                    // ENF の入力 (ライタのサービス無し) はそのまま中間ファイル
                    neutralFilePath = WriterComponent.ServiceId == null ? InputFilePath
                        : RunStep(runner, 0, WriterComponent, InputFilePath, Path.Combine(runner.StepDirectory(0, WriterComponent.ServiceId), name + ".enf"));
                }
                if (DekComponent != null)
                {
                    neutralFilePath = RunStep(runner, 2, DekComponent, neutralFilePath, Path.Combine(runner.StepDirectory(2, DekComponent.ServiceId), name + ".enf"));
                }
                if (RunReaderOnMemory)
                {
                    // リーダは CAD 内で動く: 中間ファイルを渡すフォルダーに置く
                    Directory.CreateDirectory(OnMemoryReaderInputDirectory);
                    result.OnMemoryReaderInputFilePath = Path.Combine(OnMemoryReaderInputDirectory, Path.GetFileName(neutralFilePath));
                    File.Copy(neutralFilePath, result.OnMemoryReaderInputFilePath, true);
                }
                else
                {
                    string outputFilePath = OutputFilePath ?? Path.Combine(OutputDirectory, name);
                    if (string.IsNullOrEmpty(Path.GetExtension(outputFilePath)))
                    {
                        outputFilePath += runner.OutputExtension(ReaderComponent.ServiceId);
                    }
                    if (ReaderComponent.ServiceId == null)
                    {
                        // ENF の出力 (リーダのサービス無し): 中間ファイルがそのまま出力
                        Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));
                        File.Copy(neutralFilePath, outputFilePath, true);
                        result.OutputTopFilePath = outputFilePath;
                    }
                    else
                    {
                        result.OutputTopFilePath = RunStep(runner, 3, ReaderComponent, neutralFilePath, outputFilePath);
                    }
                }
                result.Succeeded = true;
            }
            catch (Exception e)
            {
                result.ErrorReason = e.Message;
                runner.Log("Translation failed: " + e.Message);
            }
            finally
            {
                result.Save(WorkingDirectory);
                runner.CopyTextLog(textLogCopyDestinationPath);
            }
            return result;
        }

        private static string RunStep(SolrevioComponentRunner runner, int step, SolrevioComponent component, string inputFilePath, string outputFilePath)
        {
            runner.Run(step, component, inputFilePath, outputFilePath, out string producedFilePath, out string errorReason);
            if (errorReason != null)
            {
                throw new InvalidOperationException(errorReason);
            }
            return producedFilePath;
        }

        /// <summary>
        /// Starts the post-process command; its exit code when it is waited for, else 0 (also 0
        /// when there is none). -1 when it cannot be started.
        /// </summary>
        public int RunPostProcessCommand()
        {
            return RunPostProcessCommand(PostProcessCommand, PostProcessCommandArgs, WaitForPostProcessCommand, WorkingDirectory);
        }

        internal static int RunPostProcessCommand(string command, string arguments, bool wait, string workingDirectory)
        {
            if (string.IsNullOrEmpty(command))
            {
                return 0;
            }
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(command, arguments ?? "") { UseShellExecute = false }))
                {
                    if (!wait)
                    {
                        return 0;
                    }
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                File.AppendAllText(Path.Combine(workingDirectory, SolrevioComponentRunner.TextLogFileName), $"{command}: {e.Message}{Environment.NewLine}");
                return -1;
            }
        }

        /// <summary>
        /// Adds a line to the job's text log (elybatch.log of the working directory).
        /// </summary>
        public void AppendElyBatchLogInPostProcess(string message)
        {
            File.AppendAllText(Path.Combine(WorkingDirectory, SolrevioComponentRunner.TextLogFileName), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// The result of a CadToCadTranslation, cad_to_cad_result.json in the working directory.
    /// </summary>
    public class CadToCadTranslationResult
    {
        public const string ResultFileName = "cad_to_cad_result.json";

        public bool Succeeded { get; set; }
        public string OutputTopFilePath { get; set; }
        public string ErrorReason { get; set; }
        public bool IsOnMemoryReaderFinished { get; set; }
        public string OnMemoryReaderInputFilePath { get; set; }

        public void Save(string workingDirectory)
        {
            File.WriteAllText(Path.Combine(workingDirectory, ResultFileName), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Null when the directory holds no result.
        /// </summary>
        public static CadToCadTranslationResult LoadResultFromWorkingDirectory(string workingDirectory)
        {
            var path = Path.Combine(workingDirectory, ResultFileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<CadToCadTranslationResult>(File.ReadAllText(path)) : null;
        }
    }
}

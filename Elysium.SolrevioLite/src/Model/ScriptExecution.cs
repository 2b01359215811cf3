using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// A scenario job: the scenario script run on one input file, queued as
    /// script_execution_input.json and run by the job scheduler. The script names the steps of the
    /// scenario, one service id a line ("#" starts a comment line); each step runs that service's
    /// component (from SolrevioComponentList, the default CAD version first) on the previous
    /// step's output, the first on InputFilePath, the last writing into OutputDirectoryPath
    /// (see SolrevioComponentRunner). The result, with each step's return code, is written to
    /// script_execution_result.json.
    /// </summary>
    public class ScriptExecution
    {
        public const string InputFileName = "script_execution_input.json";

        public string ScriptPath { get; set; }
        public string ScriptDisplayName { get; set; }
        public string InputFilePath { get; set; }
        public string WorkingDirectory { get; set; }
        public string OutputDirectoryPath { get; set; }

        /// <summary>
        /// Where the job scheduler moves the last output file when set.
        /// </summary>
        public string OutputFilePath { get; set; }

        /// <summary>
        /// Run with the last output file as its argument after a successful run.
        /// </summary>
        public string PostProcessCommand { get; set; }

        /// <summary>
        /// The components' module folder and the definition pack's ConfigSetting.xml, as in CadToCadTranslation.
        /// </summary>
        public string ModuleDirectory { get; set; }
        public string SolrevioConfigSettingXmlPath { get; set; }

        [JsonIgnore]
        public string JobSchedulerExePath { get; set; }

        [JsonIgnore]
        public string SolrevioProcExePath { get; set; }

        [JsonIgnore]
        public List<SolrevioComponent> SolrevioComponentList { get; set; }

        public static ScriptExecution Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ScriptExecution>(json);
        }

        /// <summary>
        /// Null when the directory holds no scenario job.
        /// </summary>
        public static ScriptExecution LoadFromWorkingDirectory(string workingDirectory)
        {
            var path = Path.Combine(workingDirectory, InputFileName);
            return File.Exists(path) ? Deserialize(File.ReadAllText(path)) : null;
        }

        /// <summary>
        /// Runs the scenario and writes script_execution_result.json; the text log is copied to
        /// textLogCopyDestinationPath when given.
        /// </summary>
        public void Execute(string textLogCopyDestinationPath)
        {
            var configSetting = ConfigSetting.Deserialize(Path.GetDirectoryName(SolrevioConfigSettingXmlPath));
            var runner = new SolrevioComponentRunner(WorkingDirectory, ModuleDirectory, configSetting, SolrevioConfigSettingXmlPath,
                null, null, null, null, JobSchedulerExePath);
            var result = new ScriptExecutionResult();
            try
            {
                runner.Log($"Scenario {ScriptDisplayName} ({ScriptPath}) on {InputFilePath}");
                var serviceIds = File.ReadAllLines(ScriptPath).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();
                runner.StartProgress(serviceIds);
                string name = SolrevioConfiguration.GetFileNameWithoutExtension(InputFilePath);
                string filePath = InputFilePath;
                for (int step = 0; step < serviceIds.Count; step++)
                {
                    string serviceId = serviceIds[step];
                    var component = SolrevioComponentList?.Where(item => item.ServiceId == serviceId).OrderByDescending(item => item.IsDefaultCadVersion).FirstOrDefault()
                        ?? new SolrevioComponent(serviceId, runner.SolrevioConfiguration);
                    string outputDirectory = step == serviceIds.Count - 1 ? OutputDirectoryPath : runner.StepDirectory(step, serviceId);
                    int rc = runner.Run(step, component, filePath, Path.Combine(outputDirectory, name + runner.OutputExtension(serviceId)), out filePath, out string errorReason);
                    result.ErrorCodeList.Add(new ErrorCode { Service = serviceId, Rc = rc });
                    if (errorReason != null)
                    {
                        throw new InvalidOperationException(errorReason);
                    }
                }
                result.LastOutputFilePath = filePath;
                result.Succeeded = true;
            }
            catch (Exception e)
            {
                result.ErrorReason = e.Message;
                runner.Log("Scenario failed: " + e.Message);
            }
            finally
            {
                result.Save(WorkingDirectory);
                runner.CopyTextLog(textLogCopyDestinationPath);
            }
        }

        /// <summary>
        /// Runs PostProcessCommand on the last output file and returns its exit code (0 when there is none).
        /// </summary>
        public int RunPostProcessCommand()
        {
            var result = ScriptExecutionResult.LoadResultFromWorkingDirectory(WorkingDirectory);
            return CadToCadTranslation.RunPostProcessCommand(PostProcessCommand, $"\"{result?.LastOutputFilePath}\"", true, WorkingDirectory);
        }
    }

    /// <summary>
    /// The result of a ScriptExecution, script_execution_result.json in the working directory.
    /// </summary>
    public class ScriptExecutionResult
    {
        public const string ResultFileName = "script_execution_result.json";

        public string LastOutputFilePath { get; set; }
        public bool Succeeded { get; set; }
        public string ErrorReason { get; set; }

        /// <summary>
        /// The return code of each step that ran, in order.
        /// </summary>
        public List<ErrorCode> ErrorCodeList { get; set; } = new List<ErrorCode>();

        /// <summary>
        /// Moves the last output file to outputFilePath and saves the result.
        /// </summary>
        public void RenameOutputFilePath(string workingDirectory, string outputFilePath)
        {
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }
            File.Move(LastOutputFilePath, outputFilePath);
            LastOutputFilePath = outputFilePath;
            Save(workingDirectory);
        }

        public void Save(string workingDirectory)
        {
            File.WriteAllText(Path.Combine(workingDirectory, ResultFileName), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Reads a result file; null when it is missing.
        /// </summary>
        public static ScriptExecutionResult Deserialize(string jsonPath)
        {
            return File.Exists(jsonPath) ? JsonConvert.DeserializeObject<ScriptExecutionResult>(File.ReadAllText(jsonPath)) : null;
        }

        /// <summary>
        /// Null when the directory holds no result.
        /// </summary>
        public static ScriptExecutionResult LoadResultFromWorkingDirectory(string workingDirectory)
        {
            return Deserialize(Path.Combine(workingDirectory, ResultFileName));
        }
    }

    /// <summary>
    /// The return code of one step of a scenario and the service it ran.
    /// </summary>
    public class ErrorCode
    {
        public string Service { get; set; }
        public int Rc { get; set; }
    }
}

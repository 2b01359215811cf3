using System.IO;
using Newtonsoft.Json;

namespace Solrevio.Model
{
    /// <summary>
    /// AtsScenarioExecution の結果。作業フォルダーの ats_scenario_execution_result.json に保存され、
    /// ジョブスケジューラーが終了処理と起動時の一覧復元で読む。
    /// </summary>
    public class AtsScenarioExecutionResult
    {
        public const string ResultFileName = "ats_scenario_execution_result.json";

        public bool Succeeded { get; set; }

        /// <summary>
        /// The first file of the downloaded result; null when the job failed.
        /// </summary>
        public string ResultFilePath { get; set; }

        public string ToolType { get; set; }

        public string CadId { get; set; }

        public string ElVersion { get; set; }

        internal void Save(string workingDirectory)
        {
            File.WriteAllText(Path.Combine(workingDirectory, ResultFileName), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Null when the directory holds no ATS scenario result.
        /// </summary>
        public static AtsScenarioExecutionResult LoadResultFromWorkingDirectory(string workingDirectory)
        {
            var path = Path.Combine(workingDirectory, ResultFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<AtsScenarioExecutionResult>(File.ReadAllText(path));
        }
    }
}

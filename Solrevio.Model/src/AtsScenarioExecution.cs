/*
 * Runs one queued scenario job on an ATS server and records the outcome in the job's working
 * directory. A job is read back from its JSON input file by LoadFromWorkingDirectory. Execute logs
 * in, hands control to RunJob and logs out again whether RunJob returns or throws. RunJob copies
 * the input file into a folder on the shared file server and registers it as a file set. It then
 * enters a job in a new job lot, blocks until the job ends and extracts the downloaded zip into
 * the output folder. Execute writes the result file on every path, and the text log in the working
 * directory is appended to across runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Elysium.AtsSdk.Model;
using Newtonsoft.Json;

namespace Solrevio.Model
{
    /// <summary>
    /// ATS サーバーでシナリオを実行するジョブ。PlmExportViewModel が作って
    /// ats_scenario_execution_input.json としてキューに入れ、ジョブスケジューラーが Execute する。
    /// </summary>
    public class AtsScenarioExecution
    {
        /// <summary>
        /// Name of the job file inside the working directory; LoadFromWorkingDirectory looks only
        /// for this name.
        /// </summary>
        public const string InputFileName = "ats_scenario_execution_input.json";

        /// <summary>
        /// The log is only ever appended to, so a rerun in the same working directory adds lines
        /// after the earlier ones.
        /// </summary>
        public const string TextLogFileName = "ats_scenario_execution.log";

        /// <summary>
        /// Used as the name of the registered job lot and in the first log line.
        /// </summary>
        public string ScenarioDisplayName { get; set; }

        /// <summary>
        /// Holds the input JSON, the text log, the result JSON and the downloaded zip; its last
        /// path segment also names the upload folder on the file server.
        /// </summary>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Must already exist, because RunJob lists its files before extracting into it.
        /// </summary>
        public string OutputDirectoryPath { get; set; }

        public DateTime StartedAt { get; set; }

        public int ScenarioId { get; set; }

        public int JobLotIdTemplateId { get; set; }

        public string AtsUrl { get; set; }

        public string AtsLoginName { get; set; }

        public string AtsPassword { get; set; }

        /// <summary>
        /// The file server the ATS server knows under this id; AtsUploadFileServerPath is the
        /// same folder as this machine reaches it.
        /// </summary>
        public int AtsUploadFileServerId { get; set; }

        public string AtsUploadFileServerPath { get; set; }

        public string CadId { get; set; }

        public string ElVersion { get; set; }

        /// <summary>
        /// The file copied to the file server; only its file name is registered with the server.
        /// </summary>
        public string InputFilePath { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static AtsScenarioExecution Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<AtsScenarioExecution>(json);
        }

        /// <summary>
        /// Null when the directory holds no ATS scenario job.
        /// </summary>
        public static AtsScenarioExecution LoadFromWorkingDirectory(string workingDirectory)
        {
            var path = Path.Combine(workingDirectory, InputFileName);
            // A missing input file returns null rather than throwing; malformed JSON in an
            // existing file still throws from Json.NET.
            if (!File.Exists(path))
            {
                return null;
            }
            return Deserialize(File.ReadAllText(path));
        }

        /// <summary>
        /// Uploads the input file to the file server, runs the scenario on it, waits for the job
        /// and unpacks its result into OutputDirectoryPath. The result file is written in every
        /// case; an error other than a failed job is thrown after it is written.
        /// </summary>
        /// <param name="textLogCopyDestinationPath">where the text log is copied; null for no copy</param>
        public void Execute(string textLogCopyDestinationPath)
        {
            var textLogPath = Path.Combine(this.WorkingDirectory, TextLogFileName);
            // Each call opens the log file, appends one line prefixed with a local year-month-day
            // hour:minute:second stamp, and closes the file again.
            Action<string> log = (message) => File.AppendAllText(textLogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            // Succeeded starts false, and only a RunJob that gets through extraction sets it true.
            var result = new AtsScenarioExecutionResult();
            try
            {
                log(string.Format("Scenario {0} ({1}) at {2}, input {3}", this.ScenarioId, this.ScenarioDisplayName, this.AtsUrl, this.InputFilePath));
                // Trailing slashes are removed from the server URL before the client is built.
                var client = new AtsWebClient(this.AtsUrl.TrimEnd('/'));
                // A rejected login is thrown like any other error, so it is logged and saved in
                // the result; Logout is not called, because the throw comes before the inner try.
                if (!client.Login(this.AtsLoginName, this.AtsPassword))
                {
                    throw new Exception("ATS login failed: " + this.AtsLoginName);
                }
                try
                {
                    RunJob(client, result, log);
                }
                finally
                {
                    // Runs whether RunJob returns normally, returns early on a failed job, or
                    // throws.
                    client.Logout();
                }
            }
            catch (Exception e)
            {
                // Only exceptions reach here; a job that ends unsuccessfully is logged by RunJob,
                // which then returns normally.
                log("Error: " + e.Message);
                result.Succeeded = false;
                // The bare throw keeps the original stack trace, and the finally block below still
                // saves the result first.
                throw;
            }
            finally
            {
                // The result is saved after success, failed job and exception alike, with
                // Succeeded false unless RunJob completed.
                result.Save(this.WorkingDirectory);
                if (textLogCopyDestinationPath != null)
                {
                    // Overwrites any file already at the destination.
                    File.Copy(textLogPath, textLogCopyDestinationPath, true);
                }
            }
        }

        private void RunJob(AtsWebClient client, AtsScenarioExecutionResult result, Action<string> log)
        {
            JobLot jobLot = client.RegisterJobLot(this.JobLotIdTemplateId, this.ScenarioDisplayName);
            log(string.Format("Job lot {0} ({1})", jobLot.Id, jobLot.UniqueAlias));

            // 作業フォルダー名 (セッションID) のフォルダーでファイルサーバーに置く
            var uploadDirectoryName = Path.GetFileName(this.WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Trailing separators are trimmed on the line above because Path.GetFileName returns
            // an empty string for a path ending in one; for example, C:\work\abc\ yields abc.
            var uploadDirectoryPath = Path.Combine(this.AtsUploadFileServerPath, uploadDirectoryName);
            var inputFileName = Path.GetFileName(this.InputFilePath);
            Directory.CreateDirectory(uploadDirectoryPath);
            // Overwrite is on, so a rerun replaces an earlier copy of the same file.
            File.Copy(this.InputFilePath, Path.Combine(uploadDirectoryPath, inputFileName), true);
            // The server is given only the file server id, the folder name and the file name,
            // which is the same folder the lines above filled through the local path.
            FileSet fileSet = client.RegisterFileSet("application/octet-stream", this.AtsUploadFileServerId, uploadDirectoryName, new List<string> { inputFileName });
            log(string.Format("File set {0} in {1}", fileSet.Id, uploadDirectoryPath));

            // The embedded code returned at registration is passed back together with the file set
            // id when the job is entered.
            var fileSets = new List<JobEntryRequest.FileSet> { new JobEntryRequest.FileSet { FileSetId = fileSet.Id, EmbeddedCode = fileSet.EmbeddedCode } };
            // Only the first job in the returned list is followed and waited on.
            Elysium.AtsSdk.Model.Job job = client.EntryJob(jobLot.Id, this.ScenarioId, fileSets)[0];
            log(string.Format("Job {0} ({1})", job.Id, job.UniqueAlias));

            // Blocks until the server reports that the job has ended.
            JobStateResponse.JobStatus status = client.WaitUntilJobEnd(job.Id);
            if (!status.IsSucceeded)
            {
                log(string.Format("Job {0} failed", job.Id));
                // Returning without an exception leaves Succeeded false, and ResultFilePath, CadId
                // and ElVersion null, in the saved result.
                return;
            }

            // zip は作業フォルダーに置き、中身を出力フォルダーに展開する
            var zipPath = Path.Combine(this.WorkingDirectory, job.UniqueAlias + ".zip");
            // The zip is downloaded before the snapshot below, so it is never reported as an
            // extracted file, even if the working and output folders are the same.
            client.DownloadJobResultDirect(job.Id, zipPath);
            // Snapshot of the files already present, including subfolders, so that only files
            // added by the extraction are reported.
            var existingFiles = new HashSet<string>(Directory.GetFiles(this.OutputDirectoryPath, "*", SearchOption.AllDirectories));
            // If an entry's file already exists in the output folder, extraction throws an
            // IOException, which Execute logs and rethrows.
            ZipFile.ExtractToDirectory(zipPath, this.OutputDirectoryPath);
            // New files are visited in order of their sorted full paths; for example, out\a.stp
            // and out\b\c.stp make out\a.stp the result file.
            foreach (var path in Directory.GetFiles(this.OutputDirectoryPath, "*", SearchOption.AllDirectories).Where(f => !existingFiles.Contains(f)).OrderBy(f => f))
            {
                // 最初のファイルを結果ファイルとする
                result.ResultFilePath = result.ResultFilePath ?? path;
                log("Downloaded " + path);
            }
            // Set only here: FinalizeJob opens the result in the CAD whenever CadId is set.
            result.CadId = this.CadId;
            result.ElVersion = this.ElVersion;
            // Reached only after extraction; an exception anywhere above leaves Succeeded false.
            result.Succeeded = true;
        }
    }
}

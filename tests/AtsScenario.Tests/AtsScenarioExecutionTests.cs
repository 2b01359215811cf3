/*
 * Runs an ATS scenario job end to end against the AtsServer created in the constructor, which maps
 * file server id 3 to a temporary folder. Enqueue writes the job's input text and the serialized
 * execution into a fresh working directory and reads the job back, so each test also exercises
 * Serialize and Deserialize. Execute talks to the server and leaves an AtsScenarioExecutionResult
 * in the working directory. The tests load that result and check success, the result file and the
 * copied fields. Dispose stops the server and deletes everything under the temporary root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AtsStandIn;
using Solrevio.Model;
using Xunit;

namespace AtsScenario.Tests
{
    /// <summary>
    /// An ATS scenario job run as the scheduler runs it (RunAtsScenarioAsync, FinalizeJob),
    /// against the stand-in server on 127.0.0.1.
    /// </summary>
    public class AtsScenarioExecutionTests : IDisposable
    {
        /// <summary>
        /// A unique root per test instance keeps runs from sharing files; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ats_tests_" + Guid.NewGuid().ToString("N"));
        private readonly string _fileServer;
        private readonly AtsServer _server;

        public AtsScenarioExecutionTests()
        {
            _fileServer = Path.Combine(_root, "fileserver");
            Directory.CreateDirectory(_fileServer);
            // Id 3 matches AtsUploadFileServerId in Enqueue, which ties uploads to _fileServer.
            _server = new AtsServer(0, new Dictionary<int, string> { [3] = _fileServer });
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Queues a job as PlmExportViewModel does (the URL is this test's setting) and returns
        /// the job the scheduler reads back from its input file.
        /// </summary>
        private AtsScenarioExecution Enqueue(string inputText, string password = "admin")
        {
            var workingDirectory = Path.Combine(_root, "temp", Guid.NewGuid().ToString());
            // The output folder takes the working folder's GUID name, so each job gets its own
            // empty folder, which JobRejectedByServerGivesFailedResult relies on.
            var outputDirectory = Path.Combine(_root, "checkout", Path.GetFileName(workingDirectory));
            Directory.CreateDirectory(outputDirectory);
            Directory.CreateDirectory(workingDirectory);
            var inputFilePath = Path.Combine(workingDirectory, "pdm_identifier.txt");
            File.WriteAllText(inputFilePath, inputText);
            var execution = new AtsScenarioExecution
            {
                ScenarioDisplayName = "Checkout",
                WorkingDirectory = workingDirectory,
                OutputDirectoryPath = outputDirectory,
                StartedAt = DateTime.Now,
                ScenarioId = 42,
                JobLotIdTemplateId = 7,
                AtsUrl = _server.Url,
                AtsLoginName = "admin",
                AtsPassword = password,
                AtsUploadFileServerId = 3,
                AtsUploadFileServerPath = _fileServer,
                CadId = "cad",
                ElVersion = "1.0",
                InputFilePath = inputFilePath,
            };
            var jobInputFilePath = Path.Combine(workingDirectory, "ats_scenario_execution_input.json");
            File.WriteAllText(jobInputFilePath, execution.Serialize());
            // Returning the deserialized copy rather than execution itself makes each test run the
            // job as it was read back from its input file.
            return AtsScenarioExecution.Deserialize(File.ReadAllText(jobInputFilePath));
        }

        private static string TextLogDestination(AtsScenarioExecution execution)
        {
            // The log goes into the output directory and takes the input file's name with .log,
            // here pdm_identifier.log.
            return Path.Combine(execution.OutputDirectoryPath, Path.ChangeExtension(Path.GetFileName(execution.InputFilePath), ".log"));
        }

        [Fact]
        public void ScenarioDownloadsResultMadeFromInput()
        {
            var execution = Enqueue("{\"ItemId\":\"A-100\",\"ItemRevision\":\"B\"}");

            execution.Execute(TextLogDestination(execution));

            var result = AtsScenarioExecutionResult.LoadResultFromWorkingDirectory(execution.WorkingDirectory);
            Assert.True(result.Succeeded);
            Assert.Equal("cad", result.CadId);
            Assert.Equal("1.0", result.ElVersion);
            Assert.Equal(execution.OutputDirectoryPath, Path.GetDirectoryName(result.ResultFilePath));
            var output = File.ReadAllText(result.ResultFilePath);
            Assert.Contains("scenario_id: 42", output);
            // The result file contains the scenario id and ends with the input text unchanged, so
            // it was built from this job.
            Assert.EndsWith("{\"ItemId\":\"A-100\",\"ItemRevision\":\"B\"}", output);
            Assert.Contains("Downloaded", File.ReadAllText(TextLogDestination(execution)));
            // The scheduler's Initialize finds the job again from its working directory.
            Assert.Equal(42, AtsScenarioExecution.LoadFromWorkingDirectory(execution.WorkingDirectory).ScenarioId);
        }

        [Fact]
        public void JobRejectedByServerGivesFailedResult()
        {
            // An empty input file is rejected by the server, yet Execute does not throw; it leaves
            // a failed result and an empty output folder.
            var execution = Enqueue("");

            execution.Execute(null);

            var result = AtsScenarioExecutionResult.LoadResultFromWorkingDirectory(execution.WorkingDirectory);
            Assert.False(result.Succeeded);
            Assert.Null(result.ResultFilePath);
            Assert.Null(result.CadId);
            Assert.Empty(Directory.GetFiles(execution.OutputDirectoryPath));
        }

        [Fact]
        public void RefusedLoginThrowsAfterSavingFailedResult()
        {
            // An empty password makes login fail; unlike a rejected job, Execute then throws, but
            // only after saving a failed result.
            var execution = Enqueue("x", password: "");

            var e = Assert.Throws<Exception>(() => execution.Execute(null));

            Assert.Contains("login", e.Message);
            Assert.False(AtsScenarioExecutionResult.LoadResultFromWorkingDirectory(execution.WorkingDirectory).Succeeded);
        }

        [Fact]
        public void NoJobInWorkingDirectoryLoadsNull()
        {
            // _root itself holds no job files, because jobs live in its subfolders, so both
            // loaders return null.
            Assert.Null(AtsScenarioExecution.LoadFromWorkingDirectory(_root));
            Assert.Null(AtsScenarioExecutionResult.LoadResultFromWorkingDirectory(_root));
        }
    }
}

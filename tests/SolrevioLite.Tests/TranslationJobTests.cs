/*
 * Builds CAD-to-CAD and script jobs as the dialogs do, queues each one as JSON in its working
 * directory, reads it back and executes it. The executed component is the elybatch.exe copied into
 * a module folder that each test makes under its own temp root. Every test checks the output
 * files, the saved result JSON, the logs, the progress list or the scheduler calls. Each stage
 * writes its own header and its parameter lines into the output, so the assertions can see the
 * component order and which overrides reached each component. The class is partial; one more test
 * lives in TranslationListTests.cs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Elysium.SolrevioLite.Model;
using Newtonsoft.Json;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// The translation jobs as the job scheduler runs them: the job is built as the translation dialogs build it,
    /// queued as JSON, read back and executed. The components are the elybatch.exe stand-in (stubs/Elybatch) laid
    /// out in a module folder as the shipped definition pack names it.
    /// </summary>
    public partial class TranslationJobTests : IDisposable
    {
        /// <summary>
        /// The field is static, so the definition pack beside the test assembly is parsed once and
        /// shared by every test. Each instance still builds its own SolrevioConfiguration from it.
        /// </summary>
        private static readonly ConfigSetting ConfigSetting = ConfigSetting.Deserialize(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "definition"));

        private readonly SolrevioConfiguration _configuration = new SolrevioConfiguration(ConfigSetting);
        /// <summary>
        /// Everything a test creates lives under this root: module, temp, in, out and scenario.
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "translation_" + Guid.NewGuid().ToString("N"));
        private readonly string _moduleDirectory;
        private readonly string _workingDirectory;
        private readonly string _inputFilePath;

        public TranslationJobTests()
        {
            _moduleDirectory = Path.Combine(_root, "module");
            // The component goes to Adapter/Batch/elybatch.exe under ModuleDirectory, the location
            // the definition pack names. This way every test runs the real executable from an
            // isolated module folder.
            var component = Path.Combine(_moduleDirectory, "Adapter", "Batch", "elybatch.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(component));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elybatch.exe"), component);
            // Only the path is built here. Run creates the folder, so tests that need files in it
            // beforehand (killprocess, the resume file) create it themselves.
            _workingDirectory = Path.Combine(_root, "temp", Job.GenerateSessionId());
            _inputFilePath = Path.Combine(_root, "in", "bracket.prt");
            Directory.CreateDirectory(Path.GetDirectoryName(_inputFilePath));
            // This text is the marker checked at the end of the outputs. It shows that the input
            // passed through every stage unchanged.
            File.WriteAllText(_inputFilePath, "solid bracket 40x20x5\n");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// NX to CATIA V5 with healing, as SaveAsViewModel prepares it; the output path has no extension, as OpenViewModel gives it.
        /// </summary>
        private CadToCadTranslation NewTranslation()
        {
            // The writer side is CAD id 114 and the reader side 117; their services are looked up
            // in the configuration. The DEK component is named directly by the service id "dek".
            // The run adds the reader's extension to the extension-less OutputFilePath, which
            // gives bracket.CATPart in the first test.
            var translation = new CadToCadTranslation
            {
                EnvironmentVariables = "REM user\nset SOLREVIO_TEST=1\n",
                SolrevioConfigSettingXmlPath = _configuration.SolrevioConfigSettingXmlPath,
                ModuleDirectory = _moduleDirectory,
                WorkingDirectory = _workingDirectory,
                SolrevioComponentTimeout = "0",
                InputFilePath = _inputFilePath,
                LicenseServer = "licensehost",
                LicensePort = "5093",
                WriterCadId = "114",
                WriterComponent = new SolrevioComponent(_configuration.FindWriterServiceByCadId("114"), _configuration) { CadConfiguration = new CadConfiguration() },
                DekComponent = new SolrevioComponent("dek", _configuration),
                ReaderCadId = "117",
                ReaderComponent = new SolrevioComponent(_configuration.FindReaderServiceByCadId("117"), _configuration) { CadConfiguration = new CadConfiguration { CadVersion = "B28" } },
                OutputDirectory = Path.Combine(_root, "out"),
                OutputFilePath = Path.Combine(_root, "out", "bracket"),
            };
            // The two sides get different OutputSolid values so the output can show which section
            // each reached. The tests expect [NX_WRITER] with 0 and [CATIAV5_READER] with 1.
            translation.WriterComponent.OverwriteParameter("OutputSolid", "0");
            translation.ReaderComponent.OverwriteParameter("OutputSolid", "1");
            return translation;
        }

        /// <summary>
        /// What the scheduler does with a queued job: read cad_to_cad_input.json back and execute it.
        /// </summary>
        private CadToCadTranslationResult Run(CadToCadTranslation translation, string jobSchedulerExePath = null, string textLogCopyDestinationPath = null)
        {
            // The scheduler reads jobs from cad_to_cad_input.json. Serializing there and reloading
            // with LoadFromWorkingDirectory checks that everything the execution needs survives
            // JSON; executing the object directly would skip that check.
            Directory.CreateDirectory(_workingDirectory);
            File.WriteAllText(Path.Combine(_workingDirectory, "cad_to_cad_input.json"), translation.Serialize());
            var job = CadToCadTranslation.LoadFromWorkingDirectory(_workingDirectory, ConfigSetting);
            // The value is set on the reloaded job, because that copy is the one that runs. Most
            // tests leave it null, and only the progress test passes a scheduler script.
            job.JobSchedulerExePath = jobSchedulerExePath;
            return job.Execute(textLogCopyDestinationPath);
        }

        [Fact]
        public void TranslationWritesTheOutputFileAndASucceededResult()
        {
            // With a copy destination, Execute copies its text log there. The test then reads the
            // license line and the reader's end line from that copy.
            var textLogCopy = Path.Combine(_root, "out", "bracket.log");

            var result = Run(NewTranslation(), textLogCopyDestinationPath: textLogCopy);

            // The file name comes from OutputFilePath plus the CATIA V5 extension.
            var output = Path.Combine(_root, "out", "bracket.CATPart");
            Assert.True(result.Succeeded, result.ErrorReason);
            Assert.Equal(output, result.OutputTopFilePath);
            var content = File.ReadAllText(output);
            // reader over DEK over writer over the input, each with its own parameters
            Assert.Contains("catiav5_reader (reader)", content);
            Assert.Contains("[CATIAV5_READER] OutputSolid=1", content);
            Assert.Contains("dek (optimizer)", content);
            Assert.Contains("[NX_WRITER] OutputSolid=0", content);
            Assert.EndsWith("solid bracket 40x20x5\n", content);

            // Execute also saves its result in the working directory, and that saved result must
            // agree with the one returned.
            var saved = CadToCadTranslationResult.LoadResultFromWorkingDirectory(_workingDirectory);
            Assert.True(saved.Succeeded);
            Assert.Equal(output, saved.OutputTopFilePath);
            var log = File.ReadAllText(textLogCopy);
            Assert.Contains("license server: licensehost:5093", log);
            Assert.Contains("[catiav5_reader] end, rc=0", log);
            // The root holds no result file, so the loader returns null instead of throwing.
            Assert.Null(CadToCadTranslationResult.LoadResultFromWorkingDirectory(_root));
        }

        [Fact]
        public void FailingComponentGivesAFailedResultWithItsReason()
        {
            // An empty input makes the writer exit with rc 1. The reason then combines the service
            // id, the generic failure text with the rc, and the component's own message.
            File.WriteAllText(_inputFilePath, "");

            var result = Run(NewTranslation());

            Assert.False(result.Succeeded);
            Assert.Contains("nx_writer: The translation component failed. (rc 1)", result.ErrorReason);
            Assert.Contains("Input file is empty", result.ErrorReason);
            // A failed run must not create the output folder.
            Assert.False(Directory.Exists(Path.Combine(_root, "out")));
            Assert.Equal(result.ErrorReason, CadToCadTranslationResult.LoadResultFromWorkingDirectory(_workingDirectory).ErrorReason);
            // The component's own elybatch.log in the working directory records the failure as
            // well.
            Assert.Contains("Translation failed", File.ReadAllText(Path.Combine(_workingDirectory, "elybatch.log")));
        }

        [Fact]
        public void KillProcessFileCancelsTheTranslation()
        {
            // NgxConnector.Cancel writes an empty killprocess file into the working directory
            Directory.CreateDirectory(_workingDirectory);
            // A killprocess file that exists before the run makes Execute stop before any
            // component starts. The reason is exactly "Cancelled", and no 0_nx_writer stage folder
            // is created.
            File.WriteAllText(Path.Combine(_workingDirectory, "killprocess"), "");

            var result = Run(NewTranslation());

            Assert.False(result.Succeeded);
            Assert.Equal("Cancelled", result.ErrorReason);
            Assert.False(Directory.Exists(Path.Combine(_workingDirectory, "0_nx_writer")));
        }

        [Fact]
        public void EnfEndHasNoServiceAndIsTheNeutralFileItself()
        {
            // NX → ENF: the dialogs give the ENF end the service FindReaderServiceByCadId("100") finds, none
            var toEnf = NewTranslation();
            // CAD id 100 is the ENF end. With no reader service, DEK's output is the final file,
            // and it takes the .enf extension.
            toEnf.ReaderCadId = "100";
            toEnf.ReaderComponent = new SolrevioComponent(_configuration.FindReaderServiceByCadId("100"), _configuration);

            var result = Run(toEnf);

            var enf = Path.Combine(_root, "out", "bracket.enf");
            Assert.True(result.Succeeded, result.ErrorReason);
            Assert.Equal(enf, result.OutputTopFilePath);
            Assert.Contains("dek (optimizer)", File.ReadAllText(enf));
            Assert.True(CadToCadTranslationResult.LoadResultFromWorkingDirectory(_workingDirectory).Succeeded);

            // ENF → CATIA V5: the ENF input goes to DEK and the reader as it is
            Directory.Delete(_workingDirectory, true);
            var fromEnf = NewTranslation();
            fromEnf.InputFilePath = enf;
            // With the writer side also ENF, no writer runs. The test expects the whole ENF text
            // at the tail of the CATPart, which shows the ENF reaches DEK and the reader
            // unchanged.
            fromEnf.WriterCadId = "100";
            fromEnf.WriterComponent = new SolrevioComponent(_configuration.FindWriterServiceByCadId("100"), _configuration);

            result = Run(fromEnf);

            Assert.True(result.Succeeded, result.ErrorReason);
            Assert.Equal(Path.Combine(_root, "out", "bracket.CATPart"), result.OutputTopFilePath);
            var content = File.ReadAllText(result.OutputTopFilePath);
            Assert.Contains("catiav5_reader (reader)", content);
            Assert.EndsWith(File.ReadAllText(enf), content);
            Assert.True(CadToCadTranslationResult.LoadResultFromWorkingDirectory(_workingDirectory).Succeeded);
        }

        [Fact]
        public void ResumedTranslationStartsFromTheNeutralFileOfTheOnMemoryWriter()
        {
            var translation = NewTranslation();
            // With RunWriterOnMemory set and restart_cad_to_cad_input.json present, the run starts
            // from that file's OutputEnfPath instead of running the writer. Setting DekComponent
            // to null sends the ENF straight to the reader.
            translation.RunWriterOnMemory = true;
            translation.DekComponent = null;
            var enfPath = Path.Combine(_workingDirectory, "0_nx_writer_on_memory", "bracket.enf");
            Directory.CreateDirectory(Path.GetDirectoryName(enfPath));
            File.WriteAllText(enfPath, "neutral bracket\n");
            // as NgxConnector.EnfToCad sends it with CadToCadResume
            File.WriteAllText(Path.Combine(_workingDirectory, "restart_cad_to_cad_input.json"),
                JsonConvert.SerializeObject(new OnMemoryWriterResult { OutputEnfPath = enfPath }, Formatting.Indented));
            // Deleting the input shows that the resumed run never reads it. The missing
            // 0_nx_writer folder shows that the writer did not run.
            File.Delete(_inputFilePath);

            var result = Run(translation);

            Assert.True(result.Succeeded, result.ErrorReason);
            Assert.EndsWith("neutral bracket\n", File.ReadAllText(result.OutputTopFilePath));
            Assert.False(Directory.Exists(Path.Combine(_workingDirectory, "0_nx_writer")));
        }

        [Fact]
        public void ReaderOnMemoryIsHandedTheNeutralFileInsteadOfRunning()
        {
            var translation = NewTranslation();
            // With RunReaderOnMemory set, the run stops after DEK and places DEK's output in
            // OnMemoryReaderInputDirectory as <input base name>.enf. The result counts as
            // succeeded, has IsOnMemoryReaderFinished false and no output path, and the output
            // folder is never made.
            translation.RunReaderOnMemory = true;
            translation.OnMemoryReaderInputDirectory = Path.Combine(_workingDirectory, "3_input");

            var result = Run(translation);

            Assert.True(result.Succeeded, result.ErrorReason);
            Assert.False(result.IsOnMemoryReaderFinished);
            Assert.Equal(Path.Combine(_workingDirectory, "3_input", "bracket.enf"), result.OnMemoryReaderInputFilePath);
            Assert.Contains("dek (optimizer)", File.ReadAllText(result.OnMemoryReaderInputFilePath));
            Assert.Null(result.OutputTopFilePath);
            Assert.False(Directory.Exists(Path.Combine(_root, "out")));
        }

        [Fact]
        public void ProgressListIsWrittenAndTheSchedulerIsToldAfterEachComponent()
        {
            var calls = Path.Combine(_root, "scheduler_calls.txt");
            var scheduler = Path.Combine(_root, "JobScheduler.sh");
            // This shell script appends each call's arguments to the calls file. chmod is needed
            // because File.WriteAllText does not set the execute bit.
            File.WriteAllText(scheduler, "#!/bin/sh\necho \"$@\" >> '" + calls + "'\n");
            Process.Start("chmod", "+x \"" + scheduler + "\"").WaitForExit();

            Assert.True(Run(NewTranslation(), scheduler).Succeeded);

            var list = JsonConvert.DeserializeObject<ProgressInfoList>(File.ReadAllText(Path.Combine(_workingDirectory, "progress_info_list.json")));
            // The list holds the three services in run order, each finished at 100, with the last
            // one current.
            Assert.Equal(new[] { "nx_writer", "dek", "catiav5_reader" }, list.List.Select(info => info.ServiceId));
            Assert.All(list.List, info => Assert.Equal(100, info.Progress));
            Assert.Equal("catiav5_reader", list.CurrentProgressInfo.ServiceId);
            // the list at 0, then start and end of each of the three components
            for (int i = 0; i < 100 && (!File.Exists(calls) || File.ReadAllLines(calls).Length < 7); i++)
            {
                // The test does not assume that every scheduler call has finished when Execute
                // returns. It polls up to 100 times at 100 ms, about 10 seconds, until seven lines
                // exist.
                Thread.Sleep(100);
            }
            var lines = File.ReadAllLines(calls);
            Assert.Equal(7, lines.Length);
            // Every call passes the same command and the same progress list path, so each call
            // points the scheduler at the rewritten file.
            Assert.All(lines, line => Assert.Equal("/Command:UpdateProgress /InputFilePath:" + Path.Combine(_workingDirectory, "progress_info_list.json"), line));
        }

        [Fact]
        public void ParameterTextOfTheOnMemoryWriterHoldsOnlyTheWriter()
        {
            var translation = NewTranslation();

            // When true, the text holds only the writer section, with line endings that follow
            // Environment.NewLine. When false, it holds all three sections in run order.
            Assert.Equal("[NX_WRITER]\r\nOutputSolid=0\r\n".Replace("\r\n", Environment.NewLine), translation.CreateSolrevioParameterText(_configuration, true));
            Assert.Equal(new[] { "[NX_WRITER]", "[DEK]", "[CATIAV5_READER]" },
                translation.CreateSolrevioParameterText(_configuration, false).Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("[")));
        }

        /// <summary>
        /// Builds a scenario file whose first line is a comment and whose further lines are service
        /// ids, one step each.
        /// </summary>
        private ScriptExecution NewScriptExecution(params string[] steps)
        {
            var script = Path.Combine(_root, "scenario", "heal_and_export.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.WriteAllLines(script, new[] { "# NX to CATIA V5 through healing" }.Concat(steps));
            var scriptExecution = new ScriptExecution
            {
                ScriptPath = script,
                ScriptDisplayName = "Heal and export",
                InputFilePath = _inputFilePath,
                WorkingDirectory = _workingDirectory,
                OutputDirectoryPath = Path.Combine(_root, "out"),
                ModuleDirectory = _moduleDirectory,
                SolrevioConfigSettingXmlPath = _configuration.SolrevioConfigSettingXmlPath,
            };
            // as JobSchedulerViewModel.RunScriptAsync reads the queued job and gives it the components of the preference
            var job = ScriptExecution.Deserialize(JsonConvert.SerializeObject(scriptExecution));
            // The components are assigned after the JSON round trip, as the scheduler does. Index
            // 2 is catiav5_reader, and the OutputSolid=0 line checked later comes from this
            // override.
            job.SolrevioComponentList = new[] { "nx_writer", "dek", "catiav5_reader" }.Select(id => new SolrevioComponent(id, _configuration)).ToList();
            job.SolrevioComponentList[2].OverwriteParameter("OutputSolid", "0");
            return job;
        }

        [Fact]
        public void ScriptExecutionRunsEachStepAndRecordsItsReturnCode()
        {
            var scriptExecution = NewScriptExecution("nx_writer", "dek", "catiav5_reader");

            scriptExecution.Execute(null);

            var result = ScriptExecutionResult.LoadResultFromWorkingDirectory(_workingDirectory);
            Assert.True(result.Succeeded, result.ErrorReason);
            // ErrorCodeList records each step's service and return code, in run order.
            Assert.Equal(new[] { "nx_writer:0", "dek:0", "catiav5_reader:0" }, result.ErrorCodeList.Select(code => code.Service + ":" + code.Rc));
            Assert.Equal(Path.Combine(_root, "out", "bracket.CATPart"), result.LastOutputFilePath);
            Assert.Contains("[CATIAV5_READER] OutputSolid=0", File.ReadAllText(result.LastOutputFilePath));

            // FinalizeJob moves the output to the requested path; DsInspectViewModel reads the result file by its path
            var renamed = Path.Combine(_root, "out", "renamed.CATPart");
            // The result file is rewritten along with the move, as the Deserialize of
            // script_execution_result.json below shows.
            result.RenameOutputFilePath(_workingDirectory, renamed);
            Assert.True(File.Exists(renamed));
            Assert.Equal(renamed, ScriptExecutionResult.Deserialize(Path.Combine(_workingDirectory, "script_execution_result.json")).LastOutputFilePath);
            // Deserialize returns null for a path that does not exist.
            Assert.Null(ScriptExecutionResult.Deserialize(Path.Combine(_root, "missing.json")));
        }

        [Fact]
        public void FailingScriptStepStopsTheScenarioWithItsService()
        {
            File.WriteAllText(_inputFilePath, "");
            // Only the failing first step is recorded, so catiav5_reader never ran.
            var scriptExecution = NewScriptExecution("nx_writer", "catiav5_reader");

            scriptExecution.Execute(null);

            var result = ScriptExecutionResult.LoadResultFromWorkingDirectory(_workingDirectory);
            Assert.False(result.Succeeded);
            // the scheduler looks up the CAD of each step whose Rc is not 0
            var failed = Assert.Single(result.ErrorCodeList);
            Assert.Equal("nx_writer", failed.Service);
            Assert.Equal(1, failed.Rc);
            // The service id of a failed step maps back to its CAD id, 114 for nx_writer.
            Assert.Equal("114", _configuration.GuessCadIdByServiceId(failed.Service));
            Assert.Contains("Input file is empty", result.ErrorReason);
            Assert.Null(result.LastOutputFilePath);
        }

        [Fact]
        public void FreeInputParameterHasNoValueListAndTakesAnyValue()
        {
            // For a free_input parameter, Value starts at Default and accepts any other string.
            // Changing it clears UseDefaultValue.
            var option = new Elysium.SolrevioLite.ViewModel.AdvancedOptionViewModel(
                new Solrevio.Model.AdcSetting.Param { Key = "Tolerance", Default = "0.01", InputType = "free_input" }, "nx_writer", false, null);
            Assert.Equal("0.01", option.Value);
            option.Value = "0.02";
            Assert.Equal("0.02", option.Value);
            Assert.False(option.UseDefaultValue);
        }
    }
}

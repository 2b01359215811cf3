/*
 * Tests the rows of the job list (TranslationViewModel) without any UI. Rows are built with the
 * factory methods for CAD-to-CAD, ATS scenario and script jobs, each over its own session folder
 * under a per-instance temp root. The tests drive status, the commands, cancel and delete, and
 * watch property changes and files on disk. The file also covers inspector lookup through registry
 * records, one TranslationJobTests case that cancels a scenario from its row, and
 * RunScenarioTests. RunScenarioTests checks scenario and parameter-set discovery and what
 * enqueuing a script job writes and passes to the scheduler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Elysium.SolrevioLite.Model.Dfms;
using Elysium.SolrevioLite.ViewModel;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Solrevio.Model;
using Xunit;
using static Elysium.SolrevioLite.ViewModel.TranslationViewModel;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// The rows of the translation list as the job scheduler makes and updates them (TranslationViewModel);
    /// the list view itself and the scheduler are WPF and run only on Windows.
    /// </summary>
    public class TranslationListTests : IDisposable
    {
        /// <summary>
        /// CreateDirectory returns the DirectoryInfo, so the field holds the full path of a folder
        /// that already exists.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "list_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Tracking.Factory _factory;

        public TranslationListTests()
        {
            // The factory keeps its tracking data inside the root, so Dispose removes that data
            // too.
            _factory = new Tracking.Factory(Path.Combine(_root, "tracking"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string NewWorkingDirectory()
        {
            // Each row gets a distinct session folder. Result files and killprocess written for
            // one row never touch another.
            return Directory.CreateDirectory(Path.Combine(_root, "temp", Job.GenerateSessionId())).FullName;
        }

        private TranslationViewModel NewScriptRow(ScriptExecutionResult result = null)
        {
            var scriptExecution = new ScriptExecution { ScriptDisplayName = "Heal", InputFilePath = Path.Combine(_root, "bracket.prt"), WorkingDirectory = NewWorkingDirectory() };
            // The result is saved before the row is built because the row reads it at creation.
            // That is how OutputResultViewModel is already set in the tests below.
            result?.Save(scriptExecution.WorkingDirectory);
            return CreateScriptExecution(scriptExecution, null, new UserInteraction(), _factory, null);
        }

        [Fact]
        public void RowsSortNewestFirstAndFinishWithTheirJob()
        {
            // The two rows are started a day apart so the descending sort below has a definite
            // order.
            var older = CreateForCadToCadTranslation(new CadToCadTranslation { InputFilePath = @"C:\in\bracket.prt", WorkingDirectory = NewWorkingDirectory(), StartedAt = new DateTime(2024, 1, 1) },
                null, null, new UserInteraction(), _factory, null);
            var newer = CreateAtsScenarioExecution(new AtsScenarioExecution { ScenarioDisplayName = "Checkout", InputFilePath = "pdm_identifier.txt", WorkingDirectory = NewWorkingDirectory(), StartedAt = new DateTime(2024, 1, 2) },
                null, new UserInteraction(), _factory);

            // TranslationListViewModel sorts its view by StartedAtFileTime, descending
            Assert.Equal(new[] { "Checkout : pdm_identifier.txt", "bracket.prt" },
                new[] { older, newer }.OrderByDescending(row => row.StartedAtFileTime).Select(row => row.DisplayName));

            var changed = new List<string>();
            // The handler is subscribed before Status changes, so the IsFinished notification
            // caused by the change is caught.
            older.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(older.IsFinished);
            Assert.True(older.CancelCommandViewModel.Command.CanExecute(null));
            Assert.False(older.OpenOutputFileCommandViewModel.Command.CanExecute(null));

            // Setting Complete finishes the row and disables cancel. Once OutputFilePath is set,
            // the open-output command becomes available.
            older.Status = StatusType.Complete;
            older.OutputFilePath = Path.Combine(_root, "bracket.CATPart");

            Assert.True(older.IsFinished);
            Assert.Contains("IsFinished", changed);
            Assert.False(older.CancelCommandViewModel.Command.CanExecute(null));
            Assert.True(older.OpenOutputFileCommandViewModel.Command.CanExecute(null));
            // an ATS row opens its job page only once the job log names the job
            Assert.False(newer.OpenAtsJobCommandViewModel.Command.CanExecute(null));
        }

        [Fact]
        public void FinishedScenarioResultChoosesHowItsOutputOpens()
        {
            var inspectorResult = NewScriptRow(new ScriptExecutionResult { Succeeded = true, LastOutputFilePath = Path.Combine(_root, "check.far") });
            // A .far output gets a DsInspectViewModel, while another extension such as .stp gets a
            // default-application opener for that path.
            Assert.IsType<DsInspectViewModel>(inspectorResult.OutputResultViewModel);

            var fileResult = NewScriptRow(new ScriptExecutionResult { Succeeded = true, LastOutputFilePath = Path.Combine(_root, "bracket.stp") });
            var opener = Assert.IsType<OpenWithDefaultApplicationViewModel>(fileResult.OutputResultViewModel);
            Assert.Equal(Path.Combine(_root, "bracket.stp"), opener.OutputFilePath);

            var failedResult = new ScriptExecutionResult { ErrorReason = "nx_writer: Input file is empty" };
            var failed = NewScriptRow(failedResult);
            // A result without Succeeded gives no output view. Its reason is read back from the
            // saved result by LoadErrorMessageFrom.
            Assert.Null(failed.OutputResultViewModel);
            failed.LoadErrorMessageFrom(ScriptExecutionResult.LoadResultFromWorkingDirectory(failed.WorkingDirectory));
            Assert.Equal("nx_writer: Input file is empty", failed.ErrorReason);
        }

        [Fact]
        public void OnMemoryReaderWithoutAnOutputCadFailsWithItsReason()
        {
            var row = CreateForCadToCadTranslation(new CadToCadTranslation { ReaderCadId = "117", ReaderCadVersion = "B28", WorkingDirectory = NewWorkingDirectory(), RunReaderOnMemory = true },
                null, null, new UserInteraction(), _factory, null);

            // Without an output CAD the call returns false. The message names the reader CAD id
            // and version, here "117 B28".
            Assert.False(row.StartOnMemoryReader(null, Path.Combine(_root, "bracket.enf"), out var errorMessage));
            Assert.Contains("117 B28", errorMessage);
        }

        [Fact]
        public void CancelWritesKillprocessAndDeleteRemovesTheJob()
        {
            var running = NewScriptRow();

            // Cancel writes a killprocess file into the row's working directory and sets Status to
            // Cancelled at once.
            running.CancelCommandViewModel.Command.Execute(null);

            Assert.True(File.Exists(Path.Combine(running.WorkingDirectory, "killprocess")));
            Assert.Equal(StatusType.Cancelled, running.Status);

            int requests = 0;
            running.RequestDelete += (s, e) => requests++;
            using (var tracking = _factory.Create("Delete"))
            {
                // Delete removes the working directory and raises RequestDelete exactly once.
                running.Delete(tracking);
            }
            Assert.False(Directory.Exists(running.WorkingDirectory));
            Assert.Equal(1, requests);
        }

        private const string InspectorKey = @"SOFTWARE\Elysium\DFX Series\Installations\Inspector";

        /// <summary>
        /// Records an installed inspector of the given EPC version and returns a reader of it; no
        /// dfms_inspector.json lies beside SolrevioLite.dll, so Initialize finds no config.
        /// </summary>
        private InspectorUtil NewInspectorUtil(string epcDfmVersion, out string inspectorPath)
        {
            // The file is empty; it exists only so that the ExecutablePath recorded below names a
            // real file.
            inspectorPath = Path.Combine(_root, "dsinspect.exe");
            File.WriteAllText(inspectorPath, "");
            using (var key = Registry.LocalMachine.CreateSubKey(InspectorKey))
            {
                key.SetValue("ExecutablePath", inspectorPath);
                key.SetValue("EpcDfmVersion", epcDfmVersion);
            }
            var inspector = new InspectorUtil(new Preference(null, _root, -1, new ApplicationConfiguration()), LogManager.GetLogger("dsinspect"));
            // Initialize reports false because no config file is present. The registry record
            // alone then decides InspectorExepath.
            Assert.False(inspector.Initialize());
            return inspector;
        }

        [Fact]
        public void InstalledInspectorIsFoundWithoutAConfigFile()
        {
            try
            {
                var inspector = NewInspectorUtil("2.4", out var inspectorPath);
                Assert.Equal(inspectorPath, inspector.InspectorExepath);
            }
            finally
            {
                // Passing false means no exception if the key is already gone, so cleanup also
                // succeeds when setup stopped before creating it.
                Registry.LocalMachine.DeleteSubKeyTree(InspectorKey, false);
            }
        }

        [Fact]
        public void InstalledInspectorOfAnOlderEpcVersionIsRefusedEveryTime()
        {
            try
            {
                var inspector = NewInspectorUtil("2.3", out _);
                // The path is read twice to show that version 2.3 is refused on every read and not
                // only on the first, while version 2.4 was accepted above.
                Assert.Equal("", inspector.InspectorExepath);
                Assert.Equal("", inspector.InspectorExepath);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(InspectorKey, false);
            }
        }
    }

    public partial class TranslationJobTests
    {
        [Fact]
        public void CancelFromTheListStopsTheScenarioJob()
        {
            var scriptExecution = NewScriptExecution("nx_writer", "catiav5_reader");
            // The row is built over the same job object before it runs. The tracking factory is
            // null here.
            var row = TranslationViewModel.CreateScriptExecution(scriptExecution, null, new UserInteraction(), null, null);

            // Cancelling writes killprocess into the shared working directory. Execute then stops
            // before any step: it fails with "Cancelled" and records no return codes.
            row.CancelCommandViewModel.Command.Execute(null);
            scriptExecution.Execute(null);

            var result = ScriptExecutionResult.LoadResultFromWorkingDirectory(_workingDirectory);
            Assert.False(result.Succeeded);
            Assert.Equal("Cancelled", result.ErrorReason);
            Assert.Empty(result.ErrorCodeList);
        }
    }

    /// <summary>
    /// What OK of the run-scenario dialog hands to the scheduler: the scenarios of the preference's folders,
    /// the RunScript job and the argument file that runs it again.
    /// </summary>
    [Collection("CommandLine")]
    public class RunScenarioTests : IDisposable
    {
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scenario_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string Write(string relativePath, string text)
        {
            var path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ScenarioFoldersListTheirScriptsWithTheirParameterSets()
        {
            // A scenario is a .txt script, and the .ini files in the folder of the same base name
            // are its parameter sets. notes.doc is not a script and is not listed.
            var heal = Write(Path.Combine("shared", "heal.txt"), "nx_writer\ndek\n");
            Write(Path.Combine("shared", "heal", "fine.ini"), "[DEK]\n");
            Write(Path.Combine("shared", "heal", "coarse.ini"), "[DEK]\n");
            Write(Path.Combine("own", "export.txt"), "nx_writer\n");
            Write(Path.Combine("own", "notes.doc"), "");

            // The middle folder does not exist and is skipped. The last folder is given with a
            // trailing separator and is still read, and a folder's name prefixes its scripts as
            // "Name - script".
            var list = CanvasScenario.LoadScenarioList(new[]
            {
                new PreferenceData.ScenarioInfo("Shared", Path.Combine(_root, "shared")),
                new PreferenceData.ScenarioInfo(null, Path.Combine(_root, "missing")),
                new PreferenceData.ScenarioInfo(null, Path.Combine(_root, "own") + Path.DirectorySeparatorChar),
            });

            Assert.Equal(new[] { "Shared - heal", "export" }, list.Select(scenario => scenario.DisplayName));
            Assert.Equal(heal, list[0].ScriptPath);
            Assert.Equal(new[] { "coarse", "fine" }, list[0].ScenarioParamsetList.Select(paramset => paramset.DisplayName).OrderBy(name => name));
            // A script without a same-named folder has an empty parameter-set list.
            Assert.Empty(list[1].ScenarioParamsetList);
        }

        [Fact]
        public void ParameterSetsOfAFolderGivenWithATrailingSeparatorAreListed()
        {
            var fine = Write(Path.Combine("heal", "fine.ini"), "[DEK]\n");

            // Passing the folder with a trailing separator still finds its .ini file, named by its
            // base name.
            var list = CanvasParamset.LoadParamsetList(Path.Combine(_root, "heal") + Path.DirectorySeparatorChar, false);

            Assert.Equal(new[] { "fine" }, list.Select(paramset => paramset.Name));
            Assert.Equal(fine, list.Single().FilePath);
        }

        [Fact]
        public void OkQueuesTheScriptJobAndWritesItsArgumentFile()
        {
            var configuration = new SolrevioConfiguration(Solrevio.Model.SolrevioConfigSetting.ConfigSetting.Deserialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "definition")));
            // The preference's module folder becomes the queued job's ModuleDirectory.
            var preference = new Preference(null, Path.Combine(_root, "modules"), -1, new ApplicationConfiguration()) { SolrevioConfiguration = configuration };
            var scenario = new CanvasScenario { DisplayName = "heal", ScriptPath = Write("heal.txt", "dek\n") };
            var paramset = new ScenarioParamset(new ScenarioParser.ScenarioParameterSet { Name = "fine", Id = "fine.ini" });
            var option = new RunScenarioOption(Path.Combine(_root, "in", "bracket.prt"), additionalArgument: "/Fast", workingDirectory: Path.Combine(_root, "session"),
                additionalJsonData: new Dictionary<string, string> { { "InspectorInfo", "{}" } });
            var argumentFilePath = Path.Combine(_root, "arguments.json");

            var job = RunScenarioViewModel.CreateScriptExecution(option, scenario, paramset, preference);
            var arguments = RunScenarioViewModel.CreateArguments(option, job, paramset);
            // The launch arguments captured by JobSchedulerTests.Echo are compared after their
            // first item. They carry the RunScript command, the parent process id 42 and the
            // queued input file in the session folder.
            var (args, _) = JobSchedulerTests.Echo(jobScheduler =>
                Assert.True(RunScenarioViewModel.EnqueueScriptExecution(jobScheduler, job, arguments, option.AdditionalJsonData, argumentFilePath, false, 42, null)));

            var inputFilePath = Path.Combine(_root, "session", ScriptExecution.InputFileName);
            Assert.Equal(new[] { "/Command:RunScript", "/ParentProcessId:42", "/InputFilePath:" + inputFilePath }, args.Skip(1));
            var queued = ScriptExecution.LoadFromWorkingDirectory(Path.Combine(_root, "session"));
            Assert.Equal(scenario.ScriptPath, queued.ScriptPath);
            // The display name joins the scenario and the parameter set as "heal (fine)". The
            // output folder is the input file's own folder.
            Assert.Equal("heal (fine)", queued.ScriptDisplayName);
            Assert.Equal(Path.Combine(_root, "in"), queued.OutputDirectoryPath);
            Assert.Equal(Path.Combine(_root, "modules"), queued.ModuleDirectory);
            Assert.Equal(configuration.SolrevioConfigSettingXmlPath, queued.SolrevioConfigSettingXmlPath);
            // The additional JSON data goes into a file of its own in the session folder.
            Assert.True(File.Exists(Path.Combine(_root, "session", TranslationViewModel.AdditionalJsonDataFileName)));

            // SolrevioProc's /InputArgumentFilePath reads these back as its own switches
            var written = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(argumentFilePath));
            // The argument file has exactly these four keys, and each one must match a property of
            // SolrevioProcCommandLineParameter.
            Assert.Equal(new[] { "AdditionalArgs", "InputPath", "ScenarioParameterSet", "ScenarioPath" }, written.Keys.OrderBy(key => key));
            Assert.All(written.Keys, key => Assert.NotNull(typeof(SolrevioProcCommandLineParameter).GetProperty(key)));
            Assert.Equal("fine", written["ScenarioParameterSet"]);

            // a dry run only writes the argument file
            File.Delete(inputFilePath);
            // A dry run returns true even with a scheduler path that does not exist. It does not
            // recreate the queued input file and only writes the argument file.
            Assert.True(RunScenarioViewModel.EnqueueScriptExecution(new JobScheduler(Path.Combine(_root, "missing.exe")), job, arguments, null, argumentFilePath, true, -1, null));
            Assert.False(File.Exists(inputFilePath));
        }
    }
}

/*
 * Reads scenario scripts from the preference's scenario folders into CanvasScenario entries, each
 * carrying the parameter sets found in a subfolder named after the script. The dialog picks one
 * entry and a parameter set. On OK, CreateScriptExecution builds the job, CreateArguments keeps
 * the arguments that are set, and EnqueueScriptExecution writes the argument file and extra data
 * and hands the serialized job to the scheduler. Choosing a scenario replaces the parameter-set
 * list and selects its first set, so the constructor applies the option's named set only after
 * choosing the scenario. An on-memory writer adds a pair of mutex ids that are watched once the
 * job is queued.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Newtonsoft.Json;
using ScenarioParser;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Elysium.SolrevioLite.ViewModel
{
    /// <summary>
    /// A scenario script (one service id a line, see ScriptExecution) found in one of the
    /// preference's scenario folders, with the parameter sets kept beside it: the .ini files under
    /// the folder of the script's name.
    /// </summary>
    public class CanvasScenario
    {
        /// <summary>
        /// Passed to Directory.GetFiles without a SearchOption, so only the folder itself is
        /// searched, not its subfolders.
        /// </summary>
        public const string ScriptSearchPattern = "*.txt";

        public string DisplayName { get; set; }
        public string ScriptPath { get; set; }
        /// <summary>
        /// Filled once when the list loads; each entry wraps a ScenarioParameterSet whose Id is the
        /// .ini file path and whose Name is the set's name.
        /// </summary>
        public List<ScenarioParamset> ScenarioParamsetList { get; set; }

        /// <summary>
        /// The scripts of every existing folder, in the folders' order; a labelled folder puts its
        /// label before the script names.
        /// </summary>
        public static List<CanvasScenario> LoadScenarioList(IEnumerable<PreferenceData.ScenarioInfo> scenarioDirectoryList)
        {
            var list = new List<CanvasScenario>();
            // A null folder list gives an empty scenario list instead of throwing.
            foreach (var scenarioDirectory in scenarioDirectoryList ?? Enumerable.Empty<PreferenceData.ScenarioInfo>())
            {
                // Folders with no path, or that no longer exist, are skipped silently, so one
                // stale entry does not stop the dialog from loading the others.
                if (string.IsNullOrEmpty(scenarioDirectory.Path) || !Directory.Exists(scenarioDirectory.Path))
                    continue;
                // Directory.GetFiles does not promise an order, so the paths are sorted
                // case-insensitively to keep a stable order within a folder.
                foreach (var scriptPath in Directory.GetFiles(scenarioDirectory.Path, ScriptSearchPattern).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    // The bare name is used both for display and as the parameter-set folder: for
                    // "C:\S\Repair.txt" the sets come from "C:\S\Repair", and with label "Shop"
                    // the entry shows as "Shop - Repair".
                    string name = Path.GetFileNameWithoutExtension(scriptPath);
                    list.Add(new CanvasScenario
                    {
                        DisplayName = string.IsNullOrEmpty(scenarioDirectory.Label) ? name : $"{scenarioDirectory.Label} - {name}",
                        ScriptPath = scriptPath,
                        ScenarioParamsetList = CanvasParamset.LoadParamsetList(Path.Combine(scenarioDirectory.Path, name), false)
                            .Select(paramset => new ScenarioParamset(new ScenarioParameterSet { Name = paramset.Name, Id = paramset.FilePath })).ToList()
                    });
                }
            }
            return list;
        }
    }

    /// <summary>
    /// The run-scenario dialog: picks a scenario of the preference's scenario folders and its
    /// parameter set, and on OK queues the scenario job (RunScript) with the job scheduler.
    /// </summary>
    public class RunScenarioViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// "1" keeps the dialogs of a scenario run on top of the CAD window.
        /// </summary>
        public const string EnvKeyDialogTopMost = "ELY_SOLREVIO_DIALOG_TOPMOST";

        /// <summary>
        /// The on-memory flag used by the OK command: when true it creates the pair of mutex ids
        /// that are passed to the scheduler.
        /// </summary>
        private readonly RunScenarioOption _option;
        private readonly UserInteraction _userInteraction;
        private readonly JobScheduler _jobScheduler;
        /// <summary>
        /// When true, OK still writes the argument file, but it queues no job and creates no
        /// working directory.
        /// </summary>
        private readonly bool _writerOnMemory;
        private readonly bool _dryRun;
        private readonly string _argumentFilePath;
        /// <summary>
        /// A negative value means no ParentProcessId is passed to the scheduler.
        /// </summary>
        private readonly int _parentProcessId;
        /// <summary>
        /// Read once here; folders and paths changed later in the preference are not seen by this
        /// dialog.
        /// </summary>
        private readonly Preference _preference;
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger("RunScenario");

        private CanvasScenario _selectedCanvasScenario;
        private List<ScenarioParamset> _scenarioParamsetList = new List<ScenarioParamset>();
        private ScenarioParamset _selectedScenarioParamset;
        private CommandViewModel _okCommandViewModel;
        private CommandViewModel _cancelCommandViewModel;

        /// <summary>
        /// The order of steps matters: the list must exist before a scenario is selected, and
        /// selecting the scenario resets the parameter set, so the named set can only be applied
        /// last.
        /// </summary>
        public RunScenarioViewModel(RunScenarioOption option, UserInteraction userInteraction, JobScheduler jobScheduler, bool writerOnMemory, bool uiLessMode, string cadId, string cadVersion,
            bool enableInputFile, bool dryRun, string argumentFilePath, int parentProcessId)
        {
            _option = option;
            _userInteraction = userInteraction;
            _jobScheduler = jobScheduler;
            _writerOnMemory = writerOnMemory;
            _dryRun = dryRun;
            _argumentFilePath = argumentFilePath;
            _parentProcessId = parentProcessId;
            _preference = NgxConnector.GetPreference();
            // A label in the option replaces the default dialog title.
            DisplayName = string.IsNullOrEmpty(option.ScenarioLabel) ? Properties.Resources.RunScenario : option.ScenarioLabel;
            IsInputFileEnabled = enableInputFile;

            CanvasScenarioList = CanvasScenario.LoadScenarioList(_preference.ScenarioDirectoryList);
            // A given scenario is selected when it is one of the list; else the first one.
            SelectedCanvasScenario = CanvasScenarioList.FirstOrDefault(scenario => option.ScenarioPath != null && NgxConnector.IsEqualPath(scenario.ScriptPath, option.ScenarioPath))
                ?? CanvasScenarioList.FirstOrDefault();
            // The set is matched by exact, case-sensitive DisplayName. If no set matches, the
            // selection becomes null rather than staying on the first set, and the job then runs
            // without a parameter set.
            if (!string.IsNullOrEmpty(option.ScenarioParameterSet))
            {
                SelectedScenarioParamset = ScenarioParamsetList.FirstOrDefault(paramset => paramset.DisplayName == option.ScenarioParameterSet);
            }
        }

        #region Properties

        public bool IsInputFileEnabled { get; }

        /// <summary>
        /// Writes straight into the shared option, so CreateScriptExecution and CreateArguments see
        /// the edited path.
        /// </summary>
        public string InputFilePath
        {
            get { return _option.InputFilePath; }
            set
            {
                _option.InputFilePath = value;
                OnPropertyChanged("InputFilePath");
            }
        }

        public List<CanvasScenario> CanvasScenarioList { get; }

        public CanvasScenario SelectedCanvasScenario
        {
            get { return _selectedCanvasScenario; }
            set
            {
                // Compared by reference: selecting the same scenario again keeps the user's
                // parameter-set choice.
                if (_selectedCanvasScenario != value)
                {
                    _selectedCanvasScenario = value;
                    OnPropertyChanged("SelectedCanvasScenario");
                    // A null selection gives an empty list, so bindings and the FirstOrDefault
                    // below never see null.
                    ScenarioParamsetList = value?.ScenarioParamsetList ?? new List<ScenarioParamset>();
                    // Null when the new scenario has no parameter sets.
                    SelectedScenarioParamset = ScenarioParamsetList.FirstOrDefault();
                }
            }
        }

        public List<ScenarioParamset> ScenarioParamsetList
        {
            get { return _scenarioParamsetList; }
            private set
            {
                _scenarioParamsetList = value;
                OnPropertyChanged("ScenarioParamsetList");
            }
        }

        public ScenarioParamset SelectedScenarioParamset
        {
            get { return _selectedScenarioParamset; }
            set
            {
                if (_selectedScenarioParamset != value)
                {
                    _selectedScenarioParamset = value;
                    OnPropertyChanged("SelectedScenarioParamset");
                }
            }
        }

        #endregion

        #region Job

        /// <summary>
        /// The scenario job for the option's input: its output goes to the option's output folder
        /// (else that of its output file, else the input's folder, else the working directory).
        /// </summary>
        public static ScriptExecution CreateScriptExecution(RunScenarioOption option, CanvasScenario scenario, ScenarioParamset paramset, Preference preference)
        {
            // Without a working directory in the option, each call generates a new one, so two
            // calls create two separate jobs.
            string workingDirectory = option.WorkingDirectory ?? preference.GenerateNewWorkingDirectoryPath();
            // A relative input path gives no input folder, so that step of the output fallback is
            // skipped.
            string inputDirectory = option.InputFilePath != null && Path.IsPathRooted(option.InputFilePath) ? Path.GetDirectoryName(option.InputFilePath) : null;
            string outputFileDirectory = string.IsNullOrEmpty(option.OutputFilePath) ? null : Path.GetDirectoryName(option.OutputFilePath);
            return new ScriptExecution
            {
                ScriptPath = scenario.ScriptPath,
                ScriptDisplayName = paramset == null ? scenario.DisplayName : $"{scenario.DisplayName} ({paramset.DisplayName})",
                InputFilePath = option.InputFilePath,
                WorkingDirectory = workingDirectory,
                OutputDirectoryPath = option.OutputDirectory ?? outputFileDirectory ?? inputDirectory ?? workingDirectory,
                OutputFilePath = option.OutputFilePath,
                ModuleDirectory = preference.SolrevioModuleDirectory,
                SolrevioConfigSettingXmlPath = preference.SolrevioConfiguration.SolrevioConfigSettingXmlPath,
            };
        }

        /// <summary>
        /// The SolrevioProc arguments of this run (SolrevioProcCommandLineParameter names), which
        /// /InputArgumentFilePath reads back to run it again without the dialog.
        /// </summary>
        public static Dictionary<string, string> CreateArguments(RunScenarioOption option, ScriptExecution scriptExecution, ScenarioParamset paramset)
        {
            // InputPath and ScenarioPath come from the built execution, so they reflect the edited
            // input; the other values come straight from the option.
            var arguments = new Dictionary<string, string>
            {
                { "InputPath", scriptExecution.InputFilePath },
                { "ScenarioPath", scriptExecution.ScriptPath },
                { "ScenarioParameterSet", paramset?.DisplayName },
                { "OutputDirPath", option.OutputDirectory },
                { "OutputFilePath", option.OutputFilePath },
                { "AdditionalArgs", option.AdditionalArgument },
                { "ScenarioLabel", option.ScenarioLabel },
            };
            // Null values are dropped, so the argument file holds only the arguments that were
            // given.
            return arguments.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Writes the argument file when one is asked for, the run's extra data beside the job,
        /// and (unless a dry run) queues the job; mutexIds, when given, let the caller wait for the
        /// job to start. False when the scheduler could not be started.
        /// </summary>
        public static bool EnqueueScriptExecution(JobScheduler jobScheduler, ScriptExecution scriptExecution, Dictionary<string, string> arguments, Dictionary<string, string> additionalJsonData,
            string argumentFilePath, bool dryRun, int parentProcessId, string[] mutexIds)
        {
            // Written before the dry-run check, so a dry run still produces the argument file; an
            // existing file is overwritten.
            if (!string.IsNullOrEmpty(argumentFilePath))
            {
                File.WriteAllText(argumentFilePath, JsonConvert.SerializeObject(arguments));
            }
            // A dry run counts as success without touching the scheduler or the working directory.
            if (dryRun)
            {
                return true;
            }
            // The directory must exist before the extra-data file is written; CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(scriptExecution.WorkingDirectory);
            // A null or empty dictionary writes no file, because a null Count never compares
            // greater than zero.
            if (additionalJsonData?.Count > 0)
            {
                // The same file name that TranslationViewModel reads back when the job's output is
                // opened.
                File.WriteAllText(Path.Combine(scriptExecution.WorkingDirectory, TranslationViewModel.AdditionalJsonDataFileName), JsonConvert.SerializeObject(additionalJsonData));
            }
            var schedulerArguments = new Dictionary<string, string>();
            if (parentProcessId >= 0)
            {
                schedulerArguments["ParentProcessId"] = parentProcessId.ToString();
            }
            if (mutexIds != null)
            {
                // The ids travel to the scheduler as one comma-joined string.
                schedulerArguments["Identification"] = string.Join(",", mutexIds);
            }
            // The job payload is the indented JSON of the whole ScriptExecution, and the
            // scheduler's result is returned as is.
            return jobScheduler.EnqueueJob(scriptExecution.WorkingDirectory, JobSchedulerOption.CommandType.RunScript,
                JsonConvert.SerializeObject(scriptExecution, Formatting.Indented), schedulerArguments);
        }

        #endregion

        #region Commands

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    // Built on first access and then reused, so bindings always get the same
                    // command.
                    _okCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Ok, new RelayCommand(
                        param =>
                        {
                            // Checked again here because Execute can be called without CanExecute
                            // being queried first.
                            if (SelectedCanvasScenario == null)
                            {
                                _userInteraction.NotifyError(Properties.Resources.PleaseSelectScenario, DisplayName);
                                return;
                            }
                            var scriptExecution = CreateScriptExecution(_option, SelectedCanvasScenario, SelectedScenarioParamset, _preference);
                            var arguments = CreateArguments(_option, scriptExecution, SelectedScenarioParamset);
                            // A writer in the CAD holds the CAD until the scheduler starts the job
                            // (the pair of mutexes of RunScript).
                            var mutexIds = _writerOnMemory ? new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() } : null;
                            _logger.InfoFormat("Enqueue scenario job : {0}", scriptExecution.WorkingDirectory);
                            // Short-circuit order: the mutexes are watched only after a successful
                            // enqueue, when ids were created, and never on a dry run.
                            if (EnqueueScriptExecution(_jobScheduler, scriptExecution, arguments, _option.AdditionalJsonData, _argumentFilePath, _dryRun, _parentProcessId, mutexIds)
                                && mutexIds != null && !_dryRun)
                            {
                                NgxConnector.MonitorMutex(mutexIds[0], mutexIds[1], _logger);
                            }
                            // The dialog closes even when the enqueue fails; it stays open only
                            // when no scenario is selected.
                            OnRequestClose();
                        },
                        param => SelectedCanvasScenario != null));
                }
                return _okCommandViewModel;
            }
        }

        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (_cancelCommandViewModel == null)
                {
                    // Closes without writing the argument file or queuing anything.
                    _cancelCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Cancel, new RelayCommand(
                        param => OnRequestClose()));
                }
                return _cancelCommandViewModel;
            }
        }

        #endregion
    }
}

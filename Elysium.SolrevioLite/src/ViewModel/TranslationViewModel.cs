/*
 * Holds one entry of the job list for three kinds of job, each created by its own factory, which
 * sets the matching execution object and display name. IsFinished follows Status and controls the
 * cancel command and the delete path. Cancelling leaves a kill file in the working directory;
 * deleting first cancels a running job, then removes the directory and raises RequestDelete so the
 * owner can drop the entry. Opening the output tries OpenAction first, then the output result view
 * model, then the application registered for the file type, and passes along the extra JSON data
 * saved beside the job. An ATS job's id is read from its text log to open its page.
 */
using Solrevio.Model;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Elysium.SolrevioLite.ViewModel
{
    /// <summary>
    /// One job of the translation list (a CAD-to-CAD translation, a scenario script or an ATS
    /// scenario), identified by its working directory. The job scheduler sets its status, progress,
    /// output and error reason as the job runs and when the list is restored at start.
    /// </summary>
    public class TranslationViewModel : ViewModelBase
    {
        /// <summary>
        /// Inprogress is the only state that is not finished; every other state enables opening or
        /// deleting without cancelling.
        /// </summary>
        public enum StatusType
        {
            Inprogress,
            Complete,
            Failed,
            Cancelled
        }

        /// <summary>
        /// The extra data of a scenario run (InspectorInfo, CadPluginInfo), kept in the working
        /// directory for opening its result.
        /// </summary>
        public const string AdditionalJsonDataFileName = "additional_json_data.json";

        private readonly Preference _preference;
        private readonly UserInteraction _userInteraction;
        /// <summary>
        /// Creates a Tracking for the open command when the caller does not supply one.
        /// </summary>
        private readonly Tracking.Factory _factory;
        private readonly ILog _logger;

        /// <summary>
        /// A new job starts in progress, so IsFinished is false until the scheduler sets an end
        /// state.
        /// </summary>
        private StatusType _status = StatusType.Inprogress;
        private int _progress;
        private ProgressInfo _currentProgressInfo;
        private string _outputFilePath;
        private string _errorReason;
        private CommandViewModel _cancelCommandViewModel;
        private CommandViewModel _openOutputFileCommandViewModel;
        private CommandViewModel _openAtsJobCommandViewModel;

        /// <summary>
        /// Private, so entries are created only through the factories below.
        /// </summary>
        private TranslationViewModel(string displayName, string workingDirectory, DateTime startedAt, Preference preference, UserInteraction userInteraction, Tracking.Factory factory, ILog logger)
        {
            DisplayName = displayName;
            WorkingDirectory = workingDirectory;
            // A job file without its start time sorts last.
            StartedAtFileTime = startedAt.Year < 1601 ? 0 : startedAt.ToFileTimeUtc();
            _preference = preference;
            _userInteraction = userInteraction;
            _factory = factory;
            // The ATS factory always passes null here and so gets this named logger.
            _logger = logger ?? LogManager.GetLogger("TranslationViewModel");
        }

        #region Factories

        public static TranslationViewModel CreateForCadToCadTranslation(CadToCadTranslation cadToCadTranslation, Preference preference, CadViewModel outputCadViewModel, UserInteraction userInteraction, Tracking.Factory factory, ILog logger)
        {
            // Shows the input file name, or the output file name when there is no input:
            // "C:\in\part.prt" shows as "part.prt".
            return new TranslationViewModel(Path.GetFileName(cadToCadTranslation.InputFilePath ?? cadToCadTranslation.OutputFilePath), cadToCadTranslation.WorkingDirectory,
                cadToCadTranslation.StartedAt, preference, userInteraction, factory, logger)
            {
                CadToCadTranslation = cadToCadTranslation,
                OutputResultViewModel = outputCadViewModel
            };
        }

        public static TranslationViewModel CreateScriptExecution(ScriptExecution scriptExecution, Preference preference, UserInteraction userInteraction, Tracking.Factory factory, ILog logger)
        {
            // Path.GetFileName of a null input gives null, which interpolates as empty, so the
            // text then ends after the colon.
            return new TranslationViewModel($"{scriptExecution.ScriptDisplayName} : {Path.GetFileName(scriptExecution.InputFilePath)}", scriptExecution.WorkingDirectory,
                Directory.Exists(scriptExecution.WorkingDirectory) ? Directory.GetCreationTime(scriptExecution.WorkingDirectory) : DateTime.Now, preference, userInteraction, factory, logger)
            {
                ScriptExecution = scriptExecution,
                OutputResultViewModel = CreateScriptExecutionOutputResultViewModel(scriptExecution, preference, logger)
            };
        }

        public static TranslationViewModel CreateAtsScenarioExecution(AtsScenarioExecution atsScenarioExecution, Preference preference, UserInteraction userInteraction, Tracking.Factory factory)
        {
            // No OutputResultViewModel is set, so opening an ATS result depends on OpenAction or
            // OutputFilePath.
            return new TranslationViewModel($"{atsScenarioExecution.ScenarioDisplayName} : {Path.GetFileName(atsScenarioExecution.InputFilePath)}", atsScenarioExecution.WorkingDirectory,
                atsScenarioExecution.StartedAt, preference, userInteraction, factory, null)
            {
                AtsScenarioExecution = atsScenarioExecution
            };
        }

        /// <summary>
        /// What opens a finished scenario's last output: the inspector for its result files, else
        /// the application registered for the file type; null while there is no output.
        /// </summary>
        public static OutputResultBaseViewModel CreateScriptExecutionOutputResultViewModel(ScriptExecution scriptExecution, Preference preference, ILog logger)
        {
            // The result file lives in the job's working directory.
            string resultPath = Path.Combine(scriptExecution.WorkingDirectory, ScriptExecutionResult.ResultFileName);
            OutputResultBaseViewModel viewModel = DsInspectViewModel.CreateDsInspectViewModel(resultPath, preference, logger);
            if (viewModel == null)
            {
                // Reached only when the inspector declines the result; a missing result or one
                // without a last output file leaves the viewer null.
                var result = ScriptExecutionResult.Deserialize(resultPath);
                if (result?.LastOutputFilePath != null)
                {
                    viewModel = new OpenWithDefaultApplicationViewModel(preference, logger, result.LastOutputFilePath);
                }
            }
            return viewModel;
        }

        #endregion

        #region Properties

        public string WorkingDirectory { get; }

        /// <summary>
        /// The sort key of the translation list (newest first).
        /// </summary>
        public long StartedAtFileTime { get; }

        public CadToCadTranslation CadToCadTranslation { get; set; }

        public ScriptExecution ScriptExecution { get; set; }

        public AtsScenarioExecution AtsScenarioExecution { get; set; }

        public OutputResultBaseViewModel OutputResultViewModel { get; set; }

        /// <summary>
        /// Set for a job whose result is opened by another program (an ATS result); replaces
        /// OutputResultViewModel when the output is opened.
        /// </summary>
        public Action OpenAction { get; set; }

        public StatusType Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    // IsFinished is computed from Status, so its notification has to be raised
                    // here.
                    OnPropertyChanged("Status");
                    OnPropertyChanged("IsFinished");
                }
            }
        }

        public bool IsFinished => Status != StatusType.Inprogress;

        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        public ProgressInfo CurrentProgressInfo
        {
            get { return _currentProgressInfo; }
            set
            {
                // No equality check: every assignment raises the notification, even when the same
                // object is set again.
                _currentProgressInfo = value;
                OnPropertyChanged("CurrentProgressInfo");
            }
        }

        public string OutputFilePath
        {
            get { return _outputFilePath; }
            set
            {
                if (_outputFilePath != value)
                {
                    _outputFilePath = value;
                    OnPropertyChanged("OutputFilePath");
                }
            }
        }

        public string ErrorReason
        {
            get { return _errorReason; }
            set
            {
                if (_errorReason != value)
                {
                    _errorReason = value;
                    OnPropertyChanged("ErrorReason");
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Raised by Delete as its last step, whether or not the directory could be removed.
        /// </summary>
        public event EventHandler RequestDelete;

        /// <summary>
        /// Copies only the reason; the result must not be null.
        /// </summary>
        public void LoadErrorMessageFrom(ScriptExecutionResult result)
        {
            ErrorReason = result.ErrorReason;
        }

        public void LoadErrorMessageFrom(CadToCadTranslationResult result)
        {
            ErrorReason = result.ErrorReason;
        }

        /// <summary>
        /// Starts the reader of an on-memory translation in the output CAD, on the neutral file
        /// the first stage left (empty for a CAD that reads without one); its progress and end
        /// come back through the UpdateOnMemoryReaderProgress and NotifyOnMemoryReaderTermination
        /// commands. False with the reason when there is no CAD to run it in or it does not start.
        /// </summary>
        public bool StartOnMemoryReader(Tracking tracking, string onMemoryReaderJsonPath, out string errorMessage)
        {
            errorMessage = null;
            var cadViewModel = OutputResultViewModel as CadViewModel;
            var reader = CadToCadTranslation?.ReaderComponent;
            // Both the output CAD view model and the reader component are needed. The message uses
            // null-conditional access so it can be built even when there is no translation.
            if (cadViewModel == null || reader == null)
            {
                errorMessage = $"No CAD to run the reader of {CadToCadTranslation?.ReaderCadId} {CadToCadTranslation?.ReaderCadVersion}";
                return false;
            }
            // For a reader with service id X the folder is "<working directory>\3_X_on_memory".
            string onMemoryWorkingDirectory = Path.Combine(WorkingDirectory, $"3_{reader.ServiceId}_on_memory");
            Directory.CreateDirectory(onMemoryWorkingDirectory);
            string parameterFilePath = Path.Combine(onMemoryWorkingDirectory, "elybatch.prm");
            // Written with Encoding.Default, not the UTF-8 that File.WriteAllText uses by default.
            File.WriteAllText(parameterFilePath, CadToCadTranslation.CreateComponentParameterText(reader, _preference.SolrevioConfiguration), System.Text.Encoding.Default);
            // Without an output file, the input's file name is placed in the output folder:
            // OutputDirectory "D:\out" and input "C:\in\a.prt" give "D:\out\a.prt".
            string outputFilePath = CadToCadTranslation.OutputFilePath ?? Path.Combine(CadToCadTranslation.OutputDirectory, Path.GetFileName(CadToCadTranslation.InputFilePath));
            // Continuing that example, "D:\out\a", without its extension, is what is passed to
            // StartImpl.
            string importedFilePathWithoutExtension = Path.Combine(Path.GetDirectoryName(outputFilePath), Path.GetFileNameWithoutExtension(outputFilePath));
            tracking?.Info("Starting the on-memory reader {0} on {1}", reader.ServiceId, onMemoryReaderJsonPath);
            // The working directory's folder name and the reader's own folder are passed along
            // with the parameter file.
            if (!cadViewModel.StartImpl(onMemoryReaderJsonPath, true, importedFilePathWithoutExtension, parameterFilePath, Path.GetFileName(WorkingDirectory), reader.ServiceId, onMemoryWorkingDirectory))
            {
                errorMessage = $"Failed to start the reader in {cadViewModel.DisplayName}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the job from the list and its working directory from the disk; a running job
        /// is cancelled first.
        /// </summary>
        public void Delete(Tracking tracking)
        {
            // A running job is cancelled before its directory is removed, so its status becomes
            // Cancelled.
            if (!IsFinished)
            {
                Cancel();
            }
            try
            {
                if (Directory.Exists(WorkingDirectory))
                {
                    Directory.Delete(WorkingDirectory, true);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                tracking?.Error(e);
            }
            RequestDelete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The job's runner stops at its next step when the working directory holds "killprocess".
        /// </summary>
        private void Cancel()
        {
            // Recreates the directory if needed so that the kill file can always be written.
            Directory.CreateDirectory(WorkingDirectory);
            // The file is empty; only its presence matters to the runner.
            File.WriteAllText(Path.Combine(WorkingDirectory, SolrevioComponentRunner.KillProcessFileName), "");
            // Set at once, which disables the cancel command.
            Status = StatusType.Cancelled;
        }

        private void OpenOutputFile(Tracking tracking)
        {
            // OpenAction takes precedence over every other way of opening, and nothing is logged
            // for it.
            if (OpenAction != null)
            {
                OpenAction();
                return;
            }
            // The scheduler-reported path comes first, then the result viewer's own path.
            string outputFilePath = OutputFilePath ?? OutputResultViewModel?.OutputFilePath;
            var additionalJsonDataPath = Path.Combine(WorkingDirectory, AdditionalJsonDataFileName);
            // A missing file gives an empty dictionary, so viewers always receive non-null data.
            var additionalJsonData = File.Exists(additionalJsonDataPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(additionalJsonDataPath))
                : new Dictionary<string, string>();
            // With no result viewer, the file is opened by the application registered for its
            // type.
            var viewModel = OutputResultViewModel ?? new OpenWithDefaultApplicationViewModel(_preference, _logger, outputFilePath);
            tracking?.Info("Opening {0} with {1}", outputFilePath, viewModel.GetType().Name);
            // A failure is only logged as a warning; the user is not notified.
            if (!viewModel.Start(outputFilePath, WorkingDirectory, additionalJsonData))
            {
                _logger.WarnFormat("Failed to open {0}", outputFilePath);
            }
        }

        /// <summary>
        /// The id of the ATS job, from the "Job id (alias)" line of the job's text log.
        /// </summary>
        private int? FindAtsJobId()
        {
            var textLogPath = Path.Combine(WorkingDirectory, AtsScenarioExecution.TextLogFileName);
            if (!File.Exists(textLogPath))
            {
                return null;
            }
            // Finds the first " Job <digits> (" in the log: a line with " Job 42 (nightly)" gives
            // 42.
            var match = Regex.Match(File.ReadAllText(textLogPath), @" Job (\d+) \(");
            return match.Success ? int.Parse(match.Groups[1].Value) : (int?)null;
        }

        #endregion

        #region Commands

        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (_cancelCommandViewModel == null)
                {
                    // Enabled only while the job is still in progress.
                    _cancelCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Cancel, new RelayCommand(
                        param => Cancel(),
                        param => !IsFinished));
                }
                return _cancelCommandViewModel;
            }
        }

        /// <summary>
        /// Its parameter is the Tracking of the caller, or null from the menu.
        /// </summary>
        public CommandViewModel OpenOutputFileCommandViewModel
        {
            get
            {
                if (_openOutputFileCommandViewModel == null)
                {
                    _openOutputFileCommandViewModel = new CommandViewModel(Properties.Resources.Open, new RelayCommand(
                        param =>
                        {
                            // A Tracking passed by the caller is used as is; otherwise a Tracking
                            // is created here and disposed of once the output is opened.
                            if (param is Tracking tracking)
                            {
                                OpenOutputFile(tracking);
                                return;
                            }
                            using (var ownTracking = _factory.Create("OpenOutputFile"))
                            {
                                OpenOutputFile(ownTracking);
                            }
                        },
                        param => Status == StatusType.Complete && (OpenAction != null || OutputFilePath != null || OutputResultViewModel?.OutputFilePath != null)));
                }
                return _openOutputFileCommandViewModel;
            }
        }

        public CommandViewModel OpenAtsJobCommandViewModel
        {
            get
            {
                if (_openAtsJobCommandViewModel == null)
                {
                    _openAtsJobCommandViewModel = new CommandViewModel(Properties.Resources.OpenAtsJob, new RelayCommand(
                        param => System.Diagnostics.Process.Start(_preference.CreateAtsJobUrl(FindAtsJobId().Value)),
                        param => AtsScenarioExecution != null && FindAtsJobId() != null));
                }
                return _openAtsJobCommandViewModel;
            }
        }

        #endregion
    }
}

/*
 * Runs the job scheduler's background side: it takes command-line requests from an IPC queue,
 * parses them, and either queues a job or applies a progress or termination update to the
 * translation list. Jobs are cad-to-cad translations, scripts, scenario runs and waits on an
 * external writer process. They go into `_actionList`, and one background executer runs them one
 * at a time, in the order they were queued. List updates are posted to the WPF dispatcher. Pairs
 * of named mutexes are held by pool tasks through `CancelTokenManager`, and each job releases them
 * as it starts and ends. At startup, `Initialize` rebuilds entries from the working directories in
 * the temporary folder and replays their results through `FinalizeJob` in restoring mode.
 * `App.ShuttingDown` stops every polling loop.
 */
using Solrevio;
using Solrevio.Model;
using CmdLine;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Model;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.ViewModel;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using Elysium.JobScheduler.Model;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Solrevio.Model.SolrevioConfigSetting;
using static Elysium.SolrevioLite.Model.SolrevioProcCommandLineParameter;
using static Elysium.SolrevioLite.ViewModel.TranslationViewModel;

namespace Elysium.JobScheduler.ViewModel {
    /// <summary>
    /// Workspace view model that owns the job queue and the translation list. It is the only place
    /// here where IPC commands turn into queued work.
    /// </summary>
    public class JobSchedulerViewModel : WorkspaceViewModel {

        #region Constructor, private fields

        private readonly UserInteraction _userInteraction;
        /// <summary>
        /// Assigned to the tracking object that the IPC polling task creates.
        /// `ProcessCommandLineArgument` and the reader and writer result handlers log their errors
        /// through it, so it stays unset until `StartTrackingIpcQueue` has started its task.
        /// </summary>
        private Tracking _defaultTracking;
        /// <summary>
        /// Builds `Tracking` objects under the "tracking" subfolder of the log directory. Each IPC
        /// command gets one, named after the command.
        /// </summary>
        private readonly Tracking.Factory _factory;
        private readonly ILog _logger;

        /// <summary>
        /// FIFO job queue. `SequentialExecute` appends to it and the executer task removes from its
        /// head. Every change takes a lock on the list itself.
        /// </summary>
        private readonly List<ActionWithCancel> _actionList;

        /// <summary>
        /// Configuration read once, shared by every instance, and passed to each cad-to-cad
        /// deserialization and restore.
        /// </summary>
        private static readonly ConfigSetting _configSetting = NgxConnector.ConfigSetting;

        /// <summary>
        /// Holds one token source for each mutex id. The sources let jobs end the threads that keep
        /// their mutex pairs owned.
        /// </summary>
        private CancelTokenManager cancelTokenManager = new CancelTokenManager();

        /// <summary>
        /// Maps a mutex id to the token source that keeps that id's MonitorMutex thread holding the
        /// mutex. Creating an id again replaces the entry without cancelling the old source. Cancel
        /// returns false for an unknown id, so cancelling twice is harmless. The holder tasks register
        /// on pool threads while the executer thread cancels, so every access takes the lock.
        /// </summary>
        private class CancelTokenManager {
            private Dictionary<string, CancellationTokenSource> tokenSourceDic = new Dictionary<string, CancellationTokenSource>();
            public CancellationToken CreateCancelToken(string id) {
                var tokenSource = new CancellationTokenSource();
                lock (tokenSourceDic) {
                    tokenSourceDic[id] = tokenSource;
                }
                return tokenSource.Token;
            }
            /// <summary>
            /// Cancelling and removing happen under one lock, so a concurrent second `Cancel` for
            /// the same id finds nothing and returns false.
            /// </summary>
            public bool Cancel(string id) {
                lock (tokenSourceDic) {
                    if (tokenSourceDic.TryGetValue(id, out var tokenSource)) {
                        tokenSource.Cancel();
                        tokenSourceDic.Remove(id);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Starts the executer before anything else is set up. This lets jobs be queued as soon as
        /// the first IPC command arrives.
        /// </summary>
        public JobSchedulerViewModel(
            UserInteraction userInteraction, ILog logger) {

            _userInteraction = userInteraction;
            _factory = new Tracking.Factory(Path.Combine(NgxConnector.LogDirectory, "tracking"));
            _logger = logger;

            _actionList = new List<ActionWithCancel>();
            // The executer reads `_actionList` at once, so this call must stay after the list is
            // created.
            StartSequentialExecuter();

            // `NotifyComplete` checks this delegate for null before calling it, so completion
            // callbacks are optional.
            this.JobCompleteAction = null;

            // The list view model gets the same tracking factory, so its entries log to the same
            // folder as the jobs.
            this.TranslationListViewModel = new TranslationListViewModel(userInteraction, _factory, NgxConnector.GetPreference(false));
        }

        public TranslationListViewModel TranslationListViewModel { get; set; }

        /// <summary>
        /// Read by the exit command's CanExecute. The ShowTranslationList command sets it from its
        /// EraseExitCommand flag.
        /// </summary>
        public bool IsExitCommandEnable { get; set; } = true;

        public override string DisplayName => NgxConnector.GetPreference(false).DialogTitle;

        /// <summary>
        /// Wraps one queued job. `Invoke(false)` runs the job on a pool task and blocks the
        /// executer thread until the job ends or the app shuts down. `Invoke(true)` does not run
        /// the job; it only fires the entry's cancel command.
        /// </summary>
        private class ActionWithCancel {
            private Action<bool> _action;
            public ActionWithCancel(TranslationViewModel translationViewModel, Action action) {
                // `translationViewModel` is null for on-memory writer jobs, so both branches check
                // it before sending a cancel.
                _action = (forceCancel) => {
                    if (forceCancel) {
                        if (translationViewModel != null) {
                            translationViewModel.CancelCommandViewModel.Command.Execute(null);
                        }
                    } else {
                        // A watchdog task polls `App.ShuttingDown` every 100 ms while the job
                        // runs. On shutdown it cancels the entry and the token, which ends the
                        // Wait below even if the job itself keeps running. `isEnded` stops the
                        // watchdog once the job finishes normally.
                        bool isEnded = false;
                        var tokenSource = new CancellationTokenSource();
                        var ct = tokenSource.Token;
                        Task.Factory.StartNew(() => {
                            while (!isEnded) {
                                if (App.ShuttingDown) {
                                    if (translationViewModel != null) {
                                        translationViewModel.CancelCommandViewModel.Command.Execute(null);
                                    }
                                    tokenSource.Cancel();
                                    return;
                                } else {
                                    Thread.Sleep(100);
                                }
                            }
                        });

                        try {
                            // The job runs on its own task so that the wait can be abandoned. A
                            // cancelled wait throws `OperationCanceledException`, and a failing
                            // job surfaces as an `AggregateException`. The empty catch swallows
                            // both, so the executer loop always continues.
                            Task.Factory.StartNew(() => {
                                action.Invoke();
                            }).Wait(ct);
                        } catch (Exception) {
                        } finally {
                            // Set in finally so the watchdog loop ends on success, on failure and
                            // on cancellation alike.
                            isEnded = true;
                        }
                    }
                };
            }
            public void Invoke(bool forceCancel) {
                _action(forceCancel);
            }
        }

        #endregion Constructor, private fields

        #region Property

        /// <summary>
        /// Called by `NotifyComplete` with the finished entry, after every completion notice for a
        /// job that was not restored at startup.
        /// </summary>
        public System.Action<TranslationViewModel> JobCompleteAction;

        #endregion Property

        #region Interactions

        /// <summary>
        /// Raised to ask the hosting window to show itself. The event args carry whether the window
        /// and the notify icon should be visible.
        /// </summary>
        public event RequestActivateEventHandler RequestActivate;
        public delegate void RequestActivateEventHandler(object sender, RequestActivateEventArgs e);

        /// <summary>
        /// With no arguments, both the window and the notify icon are shown.
        /// </summary>
        void OnRequestActivate() {
            OnRequestActivate(true, true);
        }
        void OnRequestActivate(bool windowVisible, bool notifyIcon) {

            RequestActivate?.Invoke(this, new RequestActivateEventArgs(windowVisible, notifyIcon));
        }

        /// <summary>
        /// Menu label for the local user setting. It uses the generic common-utility label when
        /// company and series are unmodified, and always ends with "..." because the command opens
        /// a dialog.
        /// </summary>
        private String LocalUserSettingDisplayName {
            get {
                String displayName = Elysium.ApplicationBase.Properties.Resources.LocalUserSetting;
                if (!NgxConnector.GetPreference(false).IsModifiedCompanyAndSeries()) {
                    displayName = Elysium.ApplicationBase.Properties.Resources.CommonUtilitySetting;
                }
                return displayName + "...";
            }
        }
        private CommandViewModel _localUserSettingCommandViewModel;
        /// <summary>
        /// Created on first access, so the label is fixed from the preference as it was then.
        /// CanExecute is queried live on every call.
        /// </summary>
        public CommandViewModel LocalUserSettingCommandViewModel {
            get {
                if (_localUserSettingCommandViewModel == null) {
                    _localUserSettingCommandViewModel
                    = new CommandViewModel(this.LocalUserSettingDisplayName,
                        new RelayCommand(
                            param => {
                                NgxConnector.GetPreference(false).ShowDialog(null, 2);
                            }, new Predicate<object>(param => {
                                return NgxConnector.GetPreference(false).ApplicationConfiguration.EnableLocalUserSetting;
                            })));
                }
                return _localUserSettingCommandViewModel;
            }
        }

        /// <summary>
        /// Same labelling rule as the local user setting, but starting from the user-common-setting
        /// resource.
        /// </summary>
        private String UserCommonSettingDisplayName {
            get {
                String displayName = Elysium.ApplicationBase.Properties.Resources.UserCommonSetting;
                if (!NgxConnector.GetPreference(false).IsModifiedCompanyAndSeries()) {
                    displayName = Elysium.ApplicationBase.Properties.Resources.CommonUtilitySetting;
                }
                return displayName + "...";
            }
        }
        private CommandViewModel _userCommonSettingCommandViewModel;
        public CommandViewModel UserCommonSettingCommandViewModel {
            get {
                if (_userCommonSettingCommandViewModel == null) {
                    _userCommonSettingCommandViewModel
                        = new CommandViewModel(this.UserCommonSettingDisplayName,
                        new RelayCommand(
                            param => {
                                NgxConnector.GetPreference(false).ShowDialog(null, 0);
                            }, new Predicate<object>(param => {
                                return NgxConnector.GetPreference(false).ApplicationConfiguration.EnableUserCommonSetting;
                            })));
                }
                return _userCommonSettingCommandViewModel;
            }
        }

        /// <summary>
        /// Mirrors the preference command's CanExecute, so the item is hidden exactly when it could
        /// not run.
        /// </summary>
        public Visibility PreferenceCommandVisibility {
            get {
                if (!NgxConnector.GetPreference(false).ApplicationConfiguration.DisableApplicationSetting) {
                    return Visibility.Visible;
                } else {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Formats the application-setting label with AppName, treating a null name as an empty
        /// string. The generic Preference label is used instead unless the product info was
        /// modified.
        /// </summary>
        private String PreferenceCommandDisplayName {
            get {
                String displayName = String.Format(Elysium.ApplicationBase.Properties.Resources.ApplicationSetting, NgxConnector.GetPreference(false).AppName ?? "");
                if (!NgxConnector.GetPreference(false).IsModifiedProductInfo()) {
                    displayName = Elysium.ApplicationBase.Properties.Resources.Preference;
                }
                return displayName + "...";

            }
        }
        private CommandViewModel _preferenceCommandViewModel;
        public CommandViewModel PreferenceCommandViewModel {
            get {
                if (_preferenceCommandViewModel == null) {
                    _preferenceCommandViewModel
                    = new CommandViewModel(this.PreferenceCommandDisplayName,
                        new RelayCommand(
                            param => {
                                // A new connector is created on each click only to show the
                                // preference dialog.
                                var solrevioLite = new NgxConnector();
                                solrevioLite.ShowPreference();
                            }, new Predicate<object>(param => {
                                return !NgxConnector.GetPreference(false).ApplicationConfiguration.DisableApplicationSetting;
                            })));
                }
                return _preferenceCommandViewModel;
            }
        }

        private CommandViewModel _exitCommandViewModel;
        /// <summary>
        /// The exit command sets `App.ShuttingDown` first, so the IPC loop, the executer and every
        /// job watchdog see it. It then cancels all connector commands and closes the workspace.
        /// </summary>
        public CommandViewModel ExitCommandViewModel {
            get {
                if (_exitCommandViewModel == null) {
                    _exitCommandViewModel
                    = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.Exit,
                        new RelayCommand(
                            param => {
                                App.ShuttingDown = true;
                                NgxConnector.CancelAllCommand();
                                OnRequestClose();
                            }, new Predicate<object>(param => {
                                return this.IsExitCommandEnable;
                            })));
                }
                return _exitCommandViewModel;
            }
        }
        #endregion Interactions

        #region IpcQueue

        /// <summary>
        /// Starts a long-lived pool task that polls `App.RemoteObject` for requests. Each non-null
        /// request is posted to the UI dispatcher, so `ProcessCommandLineArgument` runs on the UI
        /// thread when reached this way. An empty queue is polled again after 200 ms.
        /// </summary>
        internal void StartTrackingIpcQueue() {
            Task.Factory.StartNew(() => {
                // This tracking object lives as long as the loop and is published as the default
                // tracking for the command handlers.
                using (Tracking tracking = _factory.Create("StartTrackingIpcQueue")) {
                    _defaultTracking = tracking;
                    while (!App.ShuttingDown) {
                        try {

                            var request = App.RemoteObject.Dequeue();
                            if (request != null) {
                                Application.Current.Dispatcher.BeginInvoke((Action)(() => {
                                    ProcessCommandLineArgument(request.ToArray());
                                }));
                            } else {
                                System.Threading.Thread.Sleep(200);
                            }
                        } catch (Exception ex) {
                            _userInteraction.NotifyError("Error", ex.Message);
                            tracking.Error(ex);
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
            }).ContinueWith(t => {
                if (t.Exception != null) {
                    // The inner messages are joined with no separator; for example, "A" and "B"
                    // give "AB".
                    string errmsg = t.Exception.InnerExceptions.Aggregate("", (current, ex) => current + ex.Message);
                    _userInteraction.NotifyError("Error", errmsg);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Parses the arguments into `JobSchedulerOption` through the CmdLine static environment
        /// and dispatches on the Command string. An unknown command matches no case and does
        /// nothing. Any exception is logged to the default tracking and shown to the user.
        /// </summary>
        internal void ProcessCommandLineArgument(string[] args) {
            try {
                CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args);
                var option = CommandLine.Parse<JobSchedulerOption>();
                // A plain identification is registered through the connector. RunOnMemoryWriter
                // and RunScript are excluded because their identification is a comma-separated
                // mutex pair, which `CreateMutexAndWait` handles instead.
                if (option.Command != "RunOnMemoryWriter" && option.Command != "RunScript" && !string.IsNullOrEmpty(option.Identification)) {
                    NgxConnector.RegisterMutex(option.Identification, 1000);
                }
                // These three commands clear the connector's preference cache before their
                // handlers read preferences.
                if (option.Command == "RunScript" || option.Command == "RunAtsScenario" || option.Command == "SolrevioProcCommand") {
                    NgxConnector.ClearPreferenceCash();
                }
                switch (option.Command) {
                    case "CadToCad":
                        // The Run methods only prepare the entry and queue the work, so they
                        // return long before the job runs.
                        using (Tracking tracking = _factory.Create(option.Command)) {
                            RunCadToCadTranslationAsync(tracking, option.InputFilePath, false);
                        }
                        break;
                    case "CadToCadResume":
                        using (Tracking tracking = _factory.Create(option.Command)) {
                            // The input path's folder is the session working directory. That
                            // folder's name selects the existing entry, and the
                            // cad_to_cad_input.json file inside it is read again; for example,
                            // "temp\abc\x.json" resumes session "abc".
                            var sessionDir = Path.GetDirectoryName(option.InputFilePath);
                            var cadToCadJsonFilePath = Path.Combine(sessionDir, "cad_to_cad_input.json");
                            RunCadToCadTranslationAsync(tracking, cadToCadJsonFilePath, true, Path.GetFileName(sessionDir));
                        }
                        break;
                    case "RunOnMemoryWriter":
                        using (Tracking tracking = _factory.Create(option.Command)) {
                            RunOnMemoryWriterAsync(tracking, option.OutputDirPath, option.CadProcessId, option.Identification);
                        }
                        break;
                    case "RunScript":
                        using (Tracking tracking = _factory.Create(option.Command)) {
                            RunScriptAsync(tracking, option.InputFilePath, option.Identification);
                        }
                        break;
                    case "RunAtsScenario":
                        using (Tracking tracking = _factory.Create(option.Command)) {
                            RunAtsScenarioAsync(tracking, option.InputFilePath);
                        }
                        break;
                    case "ShowTranslationList":
                        // The Erase flags are inverted: EraseWindow false shows the window, and
                        // EraseExitCommand true disables Exit.
                        this.IsExitCommandEnable = !option.EraseExitCommand;
                        OnRequestActivate(!option.EraseWindow, !option.EraseNotifyIcon);
                        break;
                    case "UpdateProgress":
                        // UpdateProgress logs through the default tracking because no per-command
                        // tracking is created for progress messages.
                        UpdateTranslationProgress(option.InputFilePath, this._defaultTracking);
                        break;
                    case "UpdateOnMemoryWriterProgress":
                        // The flag selects the writer's or the reader's share of the progress bar
                        // in `UpdateOnMemoryTranslationProgress`.
                        UpdateOnMemoryTranslationProgress(option.InputFilePath, true);
                        break;
                    case "UpdateOnMemoryReaderProgress":
                        UpdateOnMemoryTranslationProgress(option.InputFilePath, false);
                        break;
                    case "NotifyOnMemoryReaderTermination":
                        UpdateFromOnMemoryReaderResult(option.InputFilePath);
                        break;
                    case "NotifyOnMemoryWriterTermination":
                        UpdateFromOnMemoryWriterResult(option.InputFilePath);
                        break;
                    case "Exit":
                        // Goes through the same command as the Exit menu item, so CanExecute is
                        // not consulted.
                        this.ExitCommandViewModel.Command.Execute(null);
                        break;
                    case "SolrevioProcCommand":
                        Model.SolrevioProcCommand.Execute(option);
                        break;
                }
            } catch (System.Exception ex) {
                this._defaultTracking.Error(ex);
                _userInteraction.NotifyError("Error", ex.Message);
            }
        }

        #endregion IpcQueue

        #region Private Methods


        /// <summary>
        /// Applies the on-memory reader's termination result. The JSON result is read on the
        /// calling thread, and list changes are posted to the dispatcher. For each entry whose
        /// working directory is the result file's folder, it takes the output file from the
        /// reader's XML log and marks the reader finished on the entry and in
        /// cad_to_cad_result.json. It then appends the reader log and sets the final status.
        /// </summary>
        private void UpdateFromOnMemoryReaderResult(string inputFilePath) {
            string workingDirectory = Path.GetDirectoryName(inputFilePath);
            // A missing result file makes the call a no-op, and the entry keeps its current
            // status.
            if (File.Exists(inputFilePath)) {
                try {
                    OnMemoryReaderResult onMemoryReaderResult = JsonConvert.DeserializeObject<OnMemoryReaderResult>(System.IO.File.ReadAllText(inputFilePath));
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        try {
                            if (workingDirectory != null) {
                                foreach (var translation in this.TranslationListViewModel.TranslationList) {
                                    if (translation.WorkingDirectory == workingDirectory) {
                                        // The reader sub-folder is "3_" plus the service id plus
                                        // "_on_memory"; for example, service id 7 gives
                                        // "<wd>\3_7_on_memory".
                                        string onMemoryReaderWorkingDirectory = Path.Combine(workingDirectory, $"3_{onMemoryReaderResult.ServiceId}_on_memory");
                                        string readerSolrevioLog = Path.Combine(onMemoryReaderWorkingDirectory, "elybatch_log.xml");
                                        if (File.Exists(readerSolrevioLog)) {
                                            var logList = SolrevioXmlLog.Load(readerSolrevioLog);
                                            if (logList != null && logList.ReaderSolrevioLog != null) {
                                                string outputFilePath = logList.ReaderSolrevioLog.ProcessInfo.OutputFile.FileName;
                                                translation.OutputFilePath = outputFilePath;
                                                translation.CadToCadTranslation.IsOnMemoryReaderFinished = true;
                                                // The flag and output are also saved to disk, so a
                                                // restart that restores this folder sees a finished
                                                // reader instead of replaying progress.
                                                var cadToCadResult = CadToCadTranslationResult.LoadResultFromWorkingDirectory(workingDirectory);
                                                if (cadToCadResult != null) {
                                                    cadToCadResult.IsOnMemoryReaderFinished = true;
                                                    cadToCadResult.Succeeded = onMemoryReaderResult.IsSucceeded;
                                                    cadToCadResult.OutputTopFilePath = outputFilePath;
                                                    cadToCadResult.Save(workingDirectory);
                                                }
                                            }
                                        }
                                        // Unify ElyBatch.log
                                        string onMemoryReaderLogFilePath = Path.Combine(onMemoryReaderWorkingDirectory, "elybatch.log");
                                        if (File.Exists(onMemoryReaderLogFilePath)) {
                                            // The session's log bytes come first and the reader's
                                            // log follows. The session log is rewritten as a
                                            // whole, and it is created if it did not exist.
                                            List<byte> combinedLog = new List<byte>();
                                            string originalLog = Path.Combine(workingDirectory, "elybatch.log");
                                            if (File.Exists(originalLog)) {
                                                combinedLog.AddRange(File.ReadAllBytes(originalLog));
                                            }
                                            combinedLog.AddRange(File.ReadAllBytes(onMemoryReaderLogFilePath));
                                            File.WriteAllBytes(originalLog, combinedLog.ToArray());
                                        }
                                        // The status follows the reported success even when no XML
                                        // log was found.
                                        translation.Status = onMemoryReaderResult.IsSucceeded ? TranslationViewModel.StatusType.Complete : TranslationViewModel.StatusType.Failed;
                                    }
                                }
                            }
                        } catch (System.Exception ex) {
                            this._defaultTracking.Error(ex);
                        }
                    }));
                } catch (System.Exception ex) {
                    this._defaultTracking.Error(ex);
                }
            }
        }

        /// <summary>
        /// Writer counterpart of the reader handler: it uses the "0_&lt;ServiceId&gt;_on_memory"
        /// sub-folder. Unlike the reader handler, it creates the result file when none exists and
        /// records the error message on failure.
        /// </summary>
        private void UpdateFromOnMemoryWriterResult(string inputFilePath) {
            string workingDirectory = Path.GetDirectoryName(inputFilePath);
            if (File.Exists(inputFilePath)) {
                try {
                    OnMemoryReaderResult onMemoryWriterResult = JsonConvert.DeserializeObject<OnMemoryReaderResult>(System.IO.File.ReadAllText(inputFilePath));
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        try {
                            if (workingDirectory != null) {
                                foreach (var translation in this.TranslationListViewModel.TranslationList) {
                                    if (translation.WorkingDirectory == workingDirectory) {
                                        string onMemoryWriterWorkingDirectory = Path.Combine(workingDirectory, $"0_{onMemoryWriterResult.ServiceId}_on_memory");
                                        string writerSolrevioLog = Path.Combine(onMemoryWriterWorkingDirectory, "elybatch_log.xml");
                                        if (File.Exists(writerSolrevioLog)) {
                                            var logList = SolrevioXmlLog.Load(writerSolrevioLog);
                                            if (logList != null && logList.WriterSolrevioLog != null) {
                                                string outputFilePath = logList.WriterSolrevioLog.ProcessInfo.OutputFile.FileName;
                                                translation.OutputFilePath = outputFilePath;
                                            }
                                        }

                                        // Update/write cad_to_cad_result.json 
                                        var cadToCadResult = CadToCadTranslationResult.LoadResultFromWorkingDirectory(workingDirectory);
                                        if (cadToCadResult == null) {
                                            cadToCadResult = new CadToCadTranslationResult();
                                        }
                                        cadToCadResult.Succeeded = onMemoryWriterResult.IsSucceeded;
                                        // Taken from the entry, which holds either the path just
                                        // read from the writer log or its earlier value.
                                        cadToCadResult.OutputTopFilePath = translation.OutputFilePath;
                                        if (!cadToCadResult.Succeeded) {
                                            cadToCadResult.ErrorReason = onMemoryWriterResult.Message;
                                            translation.ErrorReason = onMemoryWriterResult.Message;
                                        }
                                        cadToCadResult.Save(workingDirectory);

                                        // Unify ElyBatch.log
                                        string onMemoryWriterLogFilePath = Path.Combine(onMemoryWriterWorkingDirectory, "elybatch.log");
                                        if (File.Exists(onMemoryWriterLogFilePath)) {
                                            List<byte> combinedLog = new List<byte>();
                                            string originalLog = Path.Combine(workingDirectory, "elybatch.log");
                                            if (File.Exists(originalLog)) {
                                                combinedLog.AddRange(File.ReadAllBytes(originalLog));
                                            }
                                            combinedLog.AddRange(File.ReadAllBytes(onMemoryWriterLogFilePath));
                                            File.WriteAllBytes(originalLog, combinedLog.ToArray());

                                        }
                                        translation.Status = onMemoryWriterResult.IsSucceeded ? TranslationViewModel.StatusType.Complete : TranslationViewModel.StatusType.Failed;
                                    }
                                }
                            }
                        } catch (System.Exception ex) {
                            this._defaultTracking.Error(ex);
                        }
                    }));
                } catch (System.Exception ex) {
                    this._defaultTracking.Error(ex);
                }
            }
        }

        /// <summary>
        /// Opens the file with `FileShare.ReadWrite`, so a file that another process still has open
        /// for writing can be read. Any error returns null, and a null string makes the following
        /// `JsonConvert` call throw inside the caller's try.
        /// </summary>
        private static string ReadTextFileWithoutLock(string filePath) {
            string json = null;
            try {
                using (FileStream fs = new FileStream(filePath,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (StreamReader sr = new StreamReader(fs)) {
                        json = sr.ReadToEnd();
                    }
                }
            } catch (Exception) {
                return null;
            }
            return json;
        }

        /// <summary>
        /// Updates the bar for one on-memory phase. For an entry with no cad-to-cad data, the fresh
        /// value replaces its own service's entry in progress_info_list.json and every entry is
        /// integer-divided by the entry count. For example, entries 100, 50, 0 with a fresh 30 for
        /// the third give 33+16+10=59. Cad-to-cad entries with an on-memory phase instead map the
        /// value into a fixed part of the bar.
        /// </summary>
        private void UpdateOnMemoryTranslationProgress(string progressInfoPath, bool isWriter) {
            string workingDirectory = Path.GetDirectoryName(progressInfoPath);
            if (File.Exists(progressInfoPath)) {
                try {
                    var json = ReadTextFileWithoutLock(progressInfoPath);
                    var progressInfo = JsonConvert.DeserializeObject<ProgressInfo>(json);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        try {
                            foreach (var translation in this.TranslationListViewModel.TranslationList) {
                                if (translation.WorkingDirectory == workingDirectory) {
                                    // Without a list file, the single progress value is shown as
                                    // it is.
                                    if (translation.CadToCadTranslation == null) {
                                        int progress = 0;
                                        int componentNum;
                                        var progressInfoListPath = Path.Combine(Path.GetDirectoryName(progressInfoPath), "progress_info_list.json");
                                        if (File.Exists(progressInfoListPath)) {
                                            var listJson = ReadTextFileWithoutLock(progressInfoListPath);
                                            var progressInfoList = JsonConvert.DeserializeObject<ProgressInfoList>(listJson);
                                            componentNum = progressInfoList.List.Count;
                                            progressInfoList.List.ForEach(progressEach => {
                                                if (progressEach.ServiceId.Equals(progressInfo.ServiceId)) {
                                                    progress += progressInfo.Progress / componentNum;
                                                } else {
                                                    progress += progressEach.Progress / componentNum;
                                                }
                                            });
                                        } else {
                                            progress = progressInfo.Progress;
                                        }
                                        translation.Progress = progress;
                                        translation.CurrentProgressInfo = progressInfo;
                                    } else {
                                        if( translation.CadToCadTranslation.RunWriterOnMemory || translation.CadToCadTranslation.RunReaderOnMemory) {
                                            if (isWriter) {
                                                // The writer phase fills the first part of the bar.
                                                // With ratio 3, writer progress 60 shows as 20. With
                                                // ratio 2, for the DRAREZA_VPS product mode, 60 shows
                                                // as 30.
                                                var ratio = NgxConnector.GetPreference(false).ProductMode == "DRAREZA_VPS" ? 2 : 3;
                                                translation.Progress = progressInfo.Progress / ratio;
                                            } else {
                                                // The reader fills the last third of the bar:
                                                // progress 0 shows 66, 50 shows 83 and 100 shows
                                                // 100.
                                                translation.Progress = (200 + progressInfo.Progress) / 3;
                                            }
                                            // Only an entry that is still in progress becomes
                                            // Complete at exactly 100, so Failed or Cancelled is
                                            // never overwritten here.
                                            if (translation.Progress == 100 && translation.Status == StatusType.Inprogress) {
                                                translation.Status = StatusType.Complete;
                                            }
                                            translation.CurrentProgressInfo = progressInfo;
                                        }
                                    }
                                }
                            }
                        } catch (System.Exception ex) {
                            this._defaultTracking.Error(ex);
                        }
                    }));
                } catch (System.Exception ex) {
                    this._defaultTracking.Error(ex);
                }
            }
        }

        /// <summary>
        /// Sums the list's component progress, with each value integer-divided by the component
        /// count. Each on-memory phase adds one more component, and an on-memory writer's share
        /// counts as a full 100. For example, entries at 100 and 40 with both on-memory phases give
        /// a count of 4 and 100/4+100/4+40/4 = 60. The reader's share appears later through
        /// `UpdateOnMemoryTranslationProgress`.
        /// </summary>
        private void UpdateTranslationProgress(string progressInfoListPath, Tracking tracking) {
            string workingDirectory = Path.GetDirectoryName(progressInfoListPath);
            if (File.Exists(progressInfoListPath)) {
                try {
                    var json = ReadTextFileWithoutLock(progressInfoListPath);
                    var progressInfoList = JsonConvert.DeserializeObject<ProgressInfoList>(json);
                    int progress = 0;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        try {
                            foreach (var translation in this.TranslationListViewModel.TranslationList) {
                                if (translation.WorkingDirectory == workingDirectory) {
                                    int componentNum = progressInfoList.List.Count;
                                    var countWriterOnMemory = false;

                                    if (translation.CadToCadTranslation != null) {
                                        if (translation.CadToCadTranslation.RunWriterOnMemory) {
                                            countWriterOnMemory = true;
                                            componentNum += 1;
                                        }
                                        if (translation.CadToCadTranslation.RunReaderOnMemory) {
                                            componentNum += 1;
                                        }
                                    }
                                    if (countWriterOnMemory) {
                                        progress += 100 / componentNum;
                                    }
                                    progressInfoList.List.ForEach(progressInfo => {
                                        progress += progressInfo.Progress / componentNum;
                                    });
                                    translation.Progress = progress;
                                    translation.CurrentProgressInfo = progressInfoList.CurrentProgressInfo;
                                }
                            }
                        } catch (System.Exception ex) {
                            tracking.Error(ex);
                        }
                    }));
                } catch (System.Exception ex) {
                    tracking.Error(ex);
                }
            }
        }

        /// <summary>
        /// Reads the job JSON, fills in the executable paths and prepares the output viewer. A
        /// fresh run adds a new entry; a resume finds the existing entry by folder name and returns
        /// silently if there is none. The work is queued only when resuming or when the writer does
        /// not run on memory. Otherwise the entry waits until a later CadToCadResume command queues
        /// it.
        /// </summary>
        private void RunCadToCadTranslationAsync(Tracking tracking, string jobInputFilePath, bool resuming, string sessionUuid = null) {
            var preference = NgxConnector.GetPreference(true);

            var json = File.ReadAllText(jobInputFilePath);
            var cadToCadTranslation = CadToCadTranslation.Deserialize(json, _configSetting);
            cadToCadTranslation.JobSchedulerExePath = Preference.JobSchedulerExePath;
            cadToCadTranslation.SolrevioProcExePath = preference.GetSolrevioProcExePath();
            var outputCadViewModel = PrepareOutputCadViewModel(tracking, cadToCadTranslation, preference, this._logger);

            TranslationViewModel translationViewModel;
            if (resuming) {
                translationViewModel = this.TranslationListViewModel.TranslationList.FirstOrDefault(viewModel => Path.GetFileName(viewModel.WorkingDirectory) == sessionUuid);
                if (translationViewModel == null) {
                    return;
                }
            } else {
                translationViewModel = this.TranslationListViewModel.AddFromCadToCadTranslation(cadToCadTranslation, preference, outputCadViewModel, this._userInteraction, this._logger);
            }
            if (resuming || !cadToCadTranslation.RunWriterOnMemory) {
                var action = new ActionWithCancel(translationViewModel, () => {
                    try {
                        // The text log copy path is derived from the translation's output path,
                        // and it is null when copying is disabled.
                        cadToCadTranslation.Execute(CreateTextLogDestinationPath(preference, cadToCadTranslation.OutputFilePath));
                        // `FinalizeJob` reads the result files that the execution left in the
                        // working directory and sets the final status.
                        FinalizeJob(translationViewModel, cadToCadTranslation.WorkingDirectory, tracking);
                    } catch (Exception e) {
                        this._userInteraction.NotifyError("Error", e.Message);
                        tracking.Error(e);
                        translationViewModel.Status = StatusType.Failed;
                    } finally {
                        // A reader that still runs on memory keeps driving the bar from 66 upward,
                        // so 100 is forced only when there is no such reader.
                        if (!cadToCadTranslation.RunReaderOnMemory) {
                            translationViewModel.Progress = 100;
                        }
                    }
                });
                SequentialExecute(action);
            }
            // The preference is read at queuing time. The list is shown after the job is queued,
            // not after it finishes.
            if (NgxConnector.GetPreference(false).DisplayTranslationListOnStart) {
                this.OnRequestActivate();
            }
        }

        /// <summary>
        /// Creates and owns the named mutex on this thread until ct is cancelled, then releases it.
        /// ReleaseMutex must run on the thread that took ownership, which is why the whole lifetime
        /// stays inside one task. Errors on release, for example when the mutex already existed and
        /// was not owned, are ignored; the handle is closed either way.
        /// </summary>
        private static void MonitorMutex(string mutexId, CancellationToken ct) {
            bool newMutex;
            var mutex = new Mutex(true, mutexId, out newMutex);
            // The holder polls every 100 ms, so the mutex is released up to about 100 ms after
            // `Cancel`.
            while (!ct.IsCancellationRequested) { 
                Thread.Sleep(100);
            }
            try {
                mutex.ReleaseMutex();
            } catch (Exception) {
            }
            mutex.Close();
        }

        /// <summary>
        /// Starts a holder task for the mutex and waits until a mutex with that name can be opened.
        /// It checks every 100 ms, and timeout = 10*(1000/100) = 100 allows about 10 seconds. The
        /// hundred-and-first failed check drops timeout to -1 and returns false. The opened handle
        /// is closed at once because it only proves that the mutex exists.
        /// </summary>
        private bool CreateMutexAndWait(string mutexId) {
            int waitInterval = 100;
            int timeout = 10*(1000/waitInterval);
            Task.Factory.StartNew(() => {
                // The cancel token is registered inside the task, on a pool thread, which is why
                // `CancelTokenManager` locks.
                MonitorMutex(mutexId, this.cancelTokenManager.CreateCancelToken(mutexId));
            });
            Mutex mutex;
            while(!Mutex.TryOpenExisting(mutexId, out mutex)) {
                timeout--;
                if(timeout < 0) {
                    return false;
                }
                Thread.Sleep(waitInterval);
            }
            mutex.Close();
            return true;
        }

        /// <summary>
        /// Expects the identification as exactly two ids, "a,b". It creates the second mutex and
        /// then the first, and on any failure cancels both ids. Cancelling an id that was never
        /// registered returns false, so this cleanup works after a partial failure. The queued job
        /// itself holds the executer thread while it waits.
        /// </summary>
        private void RunOnMemoryWriterAsync(Tracking tracking, string workingDirectory, string processIdString, string mutexId) {
            string[] mutexIds = mutexId.Split(',');
            if (mutexIds.Length != 2) {
                _logger.Error("Number of Mutex must be 2," + mutexId);
                return;
            }
            for (int i = 1; i >= 0; i--) {
                if (!CreateMutexAndWait(mutexIds[i])) {
                    _logger.Error("Failed to Create Mutex for OnMemoryWriter");
                    cancelTokenManager.Cancel(mutexIds[1]);
                    cancelTokenManager.Cancel(mutexIds[0]);
                    return;
                }
            }
            // No entry is passed, so a shutdown cancel only abandons the wait. The `finally` still
            // releases the mutex pair when the wait loop ends.
            var action = new ActionWithCancel(null, () => {
                try {
                    // The first mutex is released as soon as the job starts and the second only
                    // when the wait ends. The pair's state therefore differs between queued,
                    // running and done.
                    cancelTokenManager.Cancel(mutexIds[0]);
                    var sessionId = Path.GetFileName(workingDirectory).ToLower();
                    // A process id that cannot be parsed skips the wait entirely, and both mutexes
                    // are released at once.
                    if (int.TryParse(processIdString, out int processId)) {
                        string progressInfoPath = Path.Combine(workingDirectory, "progress.json");
                        string onMemoryWriterErrorPath = Path.Combine(workingDirectory, "restart_cad_to_cad_input.json");
                        var cadProcess = System.Diagnostics.Process.GetProcessById(processId);
                        // The loop waits until the CAD process exits, the session's entry is
                        // finished, restart_cad_to_cad_input.json appears, or progress.json
                        // reports 100. `GetProcessById` throws for a process that has already
                        // gone, and the catch below reports that.
                        while (!cadProcess.WaitForExit(0)) {
                            TranslationViewModel translationViewModel;
                            // The session is matched by the working directory's folder name,
                            // compared case-insensitively. The list is read on the UI thread, which
                            // adds to it.
                            translationViewModel = Application.Current.Dispatcher.Invoke(() => this.TranslationListViewModel.TranslationList.FirstOrDefault(viewModel => Path.GetFileName(viewModel.WorkingDirectory).ToLower() == sessionId));
                            if ((translationViewModel != null && translationViewModel.IsFinished) || File.Exists(onMemoryWriterErrorPath)) {
                                break;
                            }
                            if (File.Exists(progressInfoPath)) {
                                try {
                                    var json = ReadTextFileWithoutLock(progressInfoPath);
                                    var progressInfo = JsonConvert.DeserializeObject<ProgressInfo>(json);
                                    if (progressInfo.Progress == 100) {
                                        break;
                                    }
                                } catch {
                                }
                            }
                            Thread.Sleep(100);
                        }
                    }
                } catch (System.Exception ex) {
                    this._userInteraction.NotifyError("Error", ex.Message);
                    tracking.Error(ex);
                } finally {
                    cancelTokenManager.Cancel(mutexIds[1]);
                    cancelTokenManager.Cancel(mutexIds[0]);
                }
            });
            SequentialExecute(action);
        }

        /// <summary>
        /// Returns null when ReaderCadId is empty, when no configuration list has that CAD id, when
        /// several configurations exist and none matches the reader version, or when the plugin is
        /// not supported. A single configuration is used whatever its version.
        /// </summary>
        private static Elysium.SolrevioLite.ViewModel.OutputResult.CadViewModel PrepareOutputCadViewModel(Tracking tracking, CadToCadTranslation cadToCadTranslation, Preference preference, ILog logger) {
            Elysium.SolrevioLite.ViewModel.OutputResult.CadViewModel outputCadViewModel = null;
            if (!string.IsNullOrEmpty(cadToCadTranslation.ReaderCadId)) {
                var readerCadId = cadToCadTranslation.ReaderCadId;
                tracking.Info("Preparing output CadViewModel for {0}", readerCadId);
                var cadConfigurationList = preference.CadConfigurationListList.FirstOrDefault(l => l.CadId == readerCadId);
                if (cadConfigurationList != null) {
                    Preference.ConfigurationCad configurationCad = null;
                    if (cadConfigurationList.ConfigurationList.Count == 1) {
                        configurationCad = cadConfigurationList.ConfigurationList[0];
                    } else {
                        var configurationCadFound = cadConfigurationList.ConfigurationList.FirstOrDefault(c => c.CadVersion == cadToCadTranslation.ReaderCadVersion);
                        if (configurationCadFound != null) {
                            configurationCad = configurationCadFound;
                        }
                    }
                    if (configurationCad != null) {
                        if (preference.IsCadPluginSupported(configurationCad.CadId, configurationCad.CadVersion)) {
                            outputCadViewModel = new Elysium.SolrevioLite.ViewModel.OutputResult.CadViewModel(cadConfigurationList, configurationCad, preference, logger, cadToCadTranslation.OutputFilePath);
                        }
                    }
                }
            }
            return outputCadViewModel;
        }

        /// <summary>
        /// Returns null unless the text log configuration asks for a copy next to the output. An
        /// empty extension setting falls back to ".log".
        /// </summary>
        private string CreateTextLogDestinationPath(Preference preference, string outputFilePath) {
            string textLogCopyDestinationPath = null;
            var textLogConfiguration = preference.ApplicationConfiguration.TextLogConfiguration;
            if (textLogConfiguration != null && textLogConfiguration.CopyToOutputDirectory) {
                string logExtension = string.IsNullOrEmpty(textLogConfiguration.Extension) ? ".log" : textLogConfiguration.Extension;
                textLogCopyDestinationPath = SolrevioConfiguration.ChangeExtension(outputFilePath, logExtension);
            }
            return textLogCopyDestinationPath;
        }

        /// <summary>
        /// Scenario counterpart of the cad-to-cad runner, with no mutexes and no resume. The entry
        /// is added immediately, and the queued job executes the scenario and finalizes it from its
        /// working directory.
        /// </summary>
        private void RunAtsScenarioAsync(Tracking tracking, string jobInputFilePath) {
            var preference = NgxConnector.GetPreference(true);

            var json = File.ReadAllText(jobInputFilePath);
            var atsScenarioExecution = AtsScenarioExecution.Deserialize(json);
            var translationViewModel = this.TranslationListViewModel.AddAtsScenarioExecution(atsScenarioExecution, preference, _userInteraction);

            var action = new ActionWithCancel(translationViewModel, () => {
                try {
                    // The log copy is named after the input file but placed in the scenario's
                    // output directory.
                    string textLogCopyDestinationPath = CreateTextLogDestinationPath(preference, Path.Combine(atsScenarioExecution.OutputDirectoryPath, Path.GetFileName(atsScenarioExecution.InputFilePath)));
                    atsScenarioExecution.Execute(textLogCopyDestinationPath);
                    FinalizeJob(translationViewModel, atsScenarioExecution.WorkingDirectory, tracking);
                } catch (Exception e) {
                    tracking.Error(e);
                    this._userInteraction.NotifyError("Error", e.Message);
                    translationViewModel.Status = StatusType.Failed;
                }
            });
            SequentialExecute(action);
            if (NgxConnector.GetPreference(false).DisplayTranslationListOnStart) {
                this.OnRequestActivate();
            }
        }

        /// <summary>
        /// Script runner with an optional mutex pair, which follows the same rules as the on-memory
        /// writer. A null identification skips the mutexes entirely. Preferences and the component
        /// list are read when the job is queued, not when it runs.
        /// </summary>
        private void RunScriptAsync(Tracking tracking, string jobInputFilePath, string mutexId) {
            string[] mutexIds = mutexId?.Split(',');
            if (mutexId != null) {
                if (mutexIds.Length != 2) {
                    _logger.Error("Number of Mutex must be 2," + mutexId);
                    return;
                }
                for (int i = 1; i >= 0; i--) {
                    if (!CreateMutexAndWait(mutexIds[i])) {
                        _logger.Error("Failed to Create Mutex for OnMemoryWriter");
                        cancelTokenManager.Cancel(mutexIds[1]);
                        cancelTokenManager.Cancel(mutexIds[0]);
                        return;
                    }
                }
            }
            var preference = NgxConnector.GetPreference(true);

            var json = File.ReadAllText(jobInputFilePath);
            var scriptExecution = ScriptExecution.Deserialize(json);
            scriptExecution.SolrevioComponentList = preference.CreateSolrevioComponentList(false);
            scriptExecution.JobSchedulerExePath = Preference.JobSchedulerExePath;
            scriptExecution.SolrevioProcExePath = preference.GetSolrevioProcExePath();

            var translationViewModel = this.TranslationListViewModel.AddScriptExecution(scriptExecution, preference, _userInteraction, _logger);
            tracking.Info("Starting scenario : {0}", scriptExecution.ScriptPath);

            var action = new ActionWithCancel(translationViewModel, () => {
                try {
                    // As with the on-memory writer, the first mutex is released when the job
                    // starts and both are released in finally.
                    if (mutexIds != null) {
                        cancelTokenManager.Cancel(mutexIds[0]);
                    }

                    string textLogCopyDestinationPath = CreateTextLogDestinationPath(preference, Path.Combine(scriptExecution.OutputDirectoryPath, Path.GetFileName(scriptExecution.InputFilePath)));
                    scriptExecution.Execute(textLogCopyDestinationPath);
                    FinalizeJob(translationViewModel, scriptExecution.WorkingDirectory, tracking);
                    // The result is loaded again after `FinalizeJob`, which may have marked it
                    // failed after a post-process failure. Every nonzero error code is checked
                    // against the CAD whose id is guessed from its service. A disabled primary
                    // version sets the error reason, and a later code overwrites an earlier one.
                    var result = ScriptExecutionResult.LoadResultFromWorkingDirectory(scriptExecution.WorkingDirectory);
                    if (!result.Succeeded) {
                        foreach (var errcode in result.ErrorCodeList) {
                            if (errcode.Rc != 0) {
                                // The CAD id guess is repeated for each configuration list
                                // examined.
                                var cadConfig = preference.CadConfigurationListList.Find(p => {
                                    var cadId = preference.SolrevioConfiguration.GuessCadIdByServiceId(errcode.Service);
                                    return p.CadId == cadId;
                                });
                                if (cadConfig != null && cadConfig.ConfigurationList != null) {
                                    foreach (var config in cadConfig.ConfigurationList) {
                                        if (config.CadVersion == cadConfig.PrimaryCadVersion) {
                                            if (!config.IsEnabled) {
                                                translationViewModel.ErrorReason = string.Format(Elysium.SolrevioLite.Properties.Resources.CadVersionForScenaioNotEnabled, config.CadWithVersionDisplayName);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    } else {
                        // Only a successful script gets an output result view model.
                        translationViewModel.OutputResultViewModel = TranslationViewModel.CreateScriptExecutionOutputResultViewModel(scriptExecution, preference, _logger);
                    }

                } catch (Exception e) {
                    tracking.Error(e);
                    this._userInteraction.NotifyError("Error", e.Message);
                    translationViewModel.Status = StatusType.Failed;
                } finally {
                    if (mutexIds != null) {
                        cancelTokenManager.Cancel(mutexIds[1]);
                        cancelTokenManager.Cancel(mutexIds[0]);
                    }
                }
            });
            SequentialExecute(action);
            if (NgxConnector.GetPreference(false).DisplayTranslationListOnStart) {
                this.OnRequestActivate();
            }
        }


        /// <summary>
        /// Does nothing for restored jobs. Complete gives an info notice with "&lt;type&gt;
        /// Complete"; any other status, including Cancelled, gives an error notice with
        /// "&lt;type&gt; Failed". The job-complete callback runs after either notice.
        /// </summary>
        private void NotifyComplete(
            bool isRestoring, TranslationViewModel translationViewModel, string processtype, string scenario_identification) {
            if (isRestoring) return;

            String title = scenario_identification;
            String message = $"{processtype} ";
            if (translationViewModel.Status == StatusType.Complete) {
                message += "Complete";
                this._userInteraction.NotifyInfo(title, message);
            } else {
                message += "Failed";
                this._userInteraction.NotifyError(title, message);
            }

            if (JobCompleteAction != null)
                JobCompleteAction(translationViewModel);
        }


        /// <summary>
        /// Reads up to three result files from the working directory, for a script, a scenario and
        /// a cad-to-cad translation, and handles them in that order, so a later result can
        /// overwrite an earlier status. In restoring mode, used by `Initialize`, it only restores
        /// status and output. It runs no post-processing, sends no notices and opens nothing.
        /// </summary>
        private void FinalizeJob(TranslationViewModel translationViewModel, string workingDirectory, Tracking tracking, bool isRestoring = false) {
            var scriptExecutionResult = ScriptExecutionResult.LoadResultFromWorkingDirectory(workingDirectory);
            if (scriptExecutionResult != null) {
                // The output is renamed and the post-process run only on a fresh successful run.
                if (!isRestoring && scriptExecutionResult.Succeeded) {
                    var scriptExecution = translationViewModel.ScriptExecution;
                    if (scriptExecution != null) {
                        if (!string.IsNullOrEmpty(scriptExecution.OutputFilePath)) {
                            scriptExecutionResult.RenameOutputFilePath(workingDirectory, scriptExecution.OutputFilePath);
                        }
                        var result = scriptExecution.RunPostProcessCommand();
                        // Any nonzero exit code fails the job. The file name of the command
                        // selects the message, and a name that contains "inspector", in any case,
                        // gets the inspector text. A null or empty command is named "PostProcess".
                        if (result != 0) {
                            translationViewModel.Status = StatusType.Failed;
                            scriptExecutionResult.Succeeded = false;
                            string processCommandName = Path.GetFileName(scriptExecution.PostProcessCommand ?? "");
                            if (string.IsNullOrEmpty(processCommandName)) {
                                processCommandName = "PostProcess";
                            }
                            if (processCommandName.ToLower().Contains("inspector")) {
                                scriptExecutionResult.ErrorReason = string.Format(Elysium.SolrevioLite.Properties.Resources.MessageFailToLaunchInspector, result);
                            } else {
                                scriptExecutionResult.ErrorReason = string.Format(Elysium.SolrevioLite.Properties.Resources.MessageFailToRunProcessCommand, processCommandName, result);
                            }
                            // Saved so that a restart shows the post-process failure instead of
                            // the earlier success.
                            scriptExecutionResult.Save(workingDirectory);
                        }
                    }
                }
                // This uses the final Succeeded value, so a post-process failure ends as Failed
                // here too.
                if (scriptExecutionResult.Succeeded) {
                    translationViewModel.Status = StatusType.Complete;
                    translationViewModel.OutputFilePath = scriptExecutionResult.LastOutputFilePath;
                } else {
                    translationViewModel.LoadErrorMessageFrom(scriptExecutionResult);
                    translationViewModel.Status = StatusType.Failed;
                }
                // For scripts, the notice reads the script's display name and then, on a new line,
                // the input file name. Other jobs get an empty title.
                string message = "";
                if (translationViewModel.ScriptExecution != null) {
                    message = translationViewModel.ScriptExecution.ScriptDisplayName + "\r\n";
                    message += Path.GetFileName(translationViewModel.ScriptExecution.InputFilePath);
                }

                NotifyComplete(isRestoring, translationViewModel, "Job", message);
            }

            var atsExecutionResult = AtsScenarioExecutionResult.LoadResultFromWorkingDirectory(workingDirectory);
            if (atsExecutionResult != null) {
                if (atsExecutionResult.Succeeded) {
                    translationViewModel.Status = StatusType.Complete;
                } else {
                    translationViewModel.Status = StatusType.Failed;
                }
                var optionFilePath = Path.Combine(workingDirectory, "open_with_cad_option.json");
                OpenWithCadOption option = null;
                // When CadId is set, the second option replaces the expdq one and does not carry
                // ToolType.
                if (atsExecutionResult.ToolType == "expdq") {
                    option = new OpenWithCadOption() {
                        FilePath = atsExecutionResult.ResultFilePath,
                        ToolType = atsExecutionResult.ToolType
                    };
                }
                if (atsExecutionResult.CadId != null) {
                    option = new OpenWithCadOption() {
                        FilePath = atsExecutionResult.ResultFilePath,
                        CadId = atsExecutionResult.CadId,
                        ElVersion = atsExecutionResult.ElVersion
                    };
                }
                if (option != null) {
                    // `OpenAction` is stored so that the result can be opened again later;
                    // restored entries get it without running it.
                    translationViewModel.OpenAction = () => {
                        System.IO.File.WriteAllText(optionFilePath, JsonConvert.SerializeObject(option));
                        // The option file is rewritten on each call, and the proc executable is
                        // started with the command and the quoted target path.
                        System.Diagnostics.Process.Start(Preference.SolrevioProcExePath, $"/Command:OpenWithCad /TargetPath:\"{optionFilePath}\"");
                    };
                    if (!isRestoring) {
                        translationViewModel.OpenAction();
                    }
                }
            }

            var cadToCadResult = CadToCadTranslationResult.LoadResultFromWorkingDirectory(workingDirectory);
            if (cadToCadResult != null) {
                // The output path is set before any branch, so failed and restored entries also
                // show it.
                translationViewModel.OutputFilePath = cadToCadResult.OutputTopFilePath;
                if (translationViewModel.CadToCadTranslation != null) {
                    string translationJobInputFileName = Path.GetFileName(translationViewModel.CadToCadTranslation.InputFilePath);

                    // With an on-memory reader, a fresh run hands off to the reader process. If
                    // the start fails, the entry and the result file are marked failed and
                    // finished, and `FinalizeJob` returns.
                    if (translationViewModel.CadToCadTranslation.RunReaderOnMemory) {
                        if (!isRestoring) {
                            if (cadToCadResult.Succeeded) {
                                string onMemoryReaderJsonPath = cadToCadResult.OnMemoryReaderInputFilePath;
                                string errMsg;
                                if (!translationViewModel.StartOnMemoryReader(tracking, onMemoryReaderJsonPath, out errMsg)) {
                                    translationViewModel.Status = StatusType.Failed;
                                    translationViewModel.Progress = 100;
                                    translationViewModel.ErrorReason = errMsg;
                                    cadToCadResult.IsOnMemoryReaderFinished = true;
                                    cadToCadResult.ErrorReason = errMsg;
                                    cadToCadResult.Succeeded = false;
                                    cadToCadResult.Save(workingDirectory);
                                    return;
                                }
                            } else {
                                string errMsg;
                                // For ReaderCadId "195", the reader is started even after a failed
                                // translation, with an empty input path. Other ids fail at once.
                                if (translationViewModel.CadToCadTranslation.ReaderCadId == "195") {
                                    if (!translationViewModel.StartOnMemoryReader(tracking, "", out errMsg)) {
                                        translationViewModel.Status = StatusType.Failed;
                                        translationViewModel.Progress = 100;
                                        translationViewModel.LoadErrorMessageFrom(cadToCadResult);
                                        cadToCadResult.IsOnMemoryReaderFinished = true;
                                        cadToCadResult.Succeeded = false;
                                        cadToCadResult.Save(workingDirectory);
                                        return;
                                    }
                                } else {
                                    translationViewModel.Status = StatusType.Failed;
                                    translationViewModel.Progress = 100;
                                    translationViewModel.LoadErrorMessageFrom(cadToCadResult);
                                    cadToCadResult.IsOnMemoryReaderFinished = true;
                                    cadToCadResult.Save(workingDirectory);
                                    return;
                                }
                            }
                        } else {
                            // On restore, a finished reader gives the final status. Otherwise the
                            // last progress.json is replayed through the reader's progress
                            // mapping.
                            if (cadToCadResult.IsOnMemoryReaderFinished) {
                                translationViewModel.Status = cadToCadResult.Succeeded ? StatusType.Complete : StatusType.Failed;
                                if (!cadToCadResult.Succeeded) {
                                    translationViewModel.LoadErrorMessageFrom(cadToCadResult);
                                }
                            } else {
                                string progressInfoListPath = Path.Combine(workingDirectory, "progress.json");
                                if (File.Exists(progressInfoListPath)) {
                                    UpdateOnMemoryTranslationProgress(progressInfoListPath,false);
                                }
                            }
                        }

                    } else {
                        // Without an on-memory reader, the result file's success decides the
                        // status directly.
                        translationViewModel.Status = cadToCadResult.Succeeded ? StatusType.Complete : StatusType.Failed;
                        if (!cadToCadResult.Succeeded) {
                            translationViewModel.LoadErrorMessageFrom(cadToCadResult);
                        }
                        if (!isRestoring) {
                            if (cadToCadResult.Succeeded) {
                                if (!string.IsNullOrEmpty(translationViewModel.CadToCadTranslation.PostProcessCommandArgs)) {
                                    // Every occurrence of the planned output path in the arguments
                                    // is replaced by the actual top file. For example, "-in
                                    // out.stp" becomes "-in out_top.stp".
                                    translationViewModel.CadToCadTranslation.PostProcessCommandArgs = translationViewModel.CadToCadTranslation.PostProcessCommandArgs.Replace(translationViewModel.CadToCadTranslation.OutputFilePath, cadToCadResult.OutputTopFilePath);
                                }
                                int result = translationViewModel.CadToCadTranslation.RunPostProcessCommand();
                                // A negative exit code fails the job, is saved and is logged. The
                                // message box opens on the job's pool thread and blocks it, and
                                // with it the queue, until it is dismissed.
                                if (result < 0) {
                                    translationViewModel.Status = StatusType.Failed;
                                    cadToCadResult.Succeeded = false;
                                    cadToCadResult.ErrorReason = "Failed in Post-processing";
                                    cadToCadResult.Save(workingDirectory);
                                    string message = string.Format(Elysium.SolrevioLite.Properties.Resources.Creo2VpsAfterExeFailed, result);
                                    translationViewModel.CadToCadTranslation.AppendElyBatchLogInPostProcess(message);
                                    MessageBox.Show(message);
                                } else if (result > 0) {
                                    string message = string.Format(Elysium.SolrevioLite.Properties.Resources.Creo2VpsAfterExeFailed, result);
                                    translationViewModel.CadToCadTranslation.AppendElyBatchLogInPostProcess(message);
                                }
                            } else {
                                this._logger.Error($"Translation Failed: {translationJobInputFileName}");
                            }

                            NotifyComplete(isRestoring, translationViewModel, "Translation", translationJobInputFileName);
                        }
                        // In import mode, a successful translation opens its output at once, with
                        // the tracking object passed as the command parameter.
                        if (!isRestoring && translationViewModel.CadToCadTranslation.ImportMode) {
                            if (cadToCadResult.Succeeded && translationViewModel.OutputFilePath != null) {
                                translationViewModel.OpenOutputFileCommandViewModel.Command.Execute(tracking);
                            }
                        }
                    }
                }
            }
        }
        #endregion


        #region Initialization

        /// <summary>
        /// Restores the list at startup from each subfolder of the temporary directory. Each
        /// subfolder is checked for cad-to-cad, script and scenario data in that order, and its
        /// stored progress is replayed. A "killprocess" marker file marks the entry Cancelled, and
        /// `FinalizeJob` then runs in restoring mode.
        /// </summary>
        public void Initialize() {
            using (Tracking tracking = _factory.Create("Initialize")) {
                var preference = NgxConnector.GetPreference(false);
                var temporaryDirectory = preference.GetTemporaryDirectory();
                if (Directory.Exists(temporaryDirectory)) {
                    foreach (string workingDirectory in Directory.GetDirectories(temporaryDirectory)) {
                        try {
                            TranslationViewModel translationViewModel = null;
                            var cadToCadTranslation = CadToCadTranslation.LoadFromWorkingDirectory(workingDirectory, _configSetting);
                            if (cadToCadTranslation != null) {
                                var outputCadViewModel = PrepareOutputCadViewModel(tracking, cadToCadTranslation, preference, this._logger);
                                translationViewModel = this.TranslationListViewModel.AddFromCadToCadTranslation(cadToCadTranslation, preference, outputCadViewModel, this._userInteraction, this._logger);
                            }
                            var scriptExecution = ScriptExecution.LoadFromWorkingDirectory(workingDirectory);
                            if (scriptExecution != null) {
                                translationViewModel = this.TranslationListViewModel.AddScriptExecution(scriptExecution, preference, _userInteraction, this._logger);
                            }
                            var atsScenarioExecution = AtsScenarioExecution.LoadFromWorkingDirectory(workingDirectory);
                            if (atsScenarioExecution != null) {
                                translationViewModel = this.TranslationListViewModel.AddAtsScenarioExecution(atsScenarioExecution, preference, _userInteraction);
                            }
                            var progressInfoListPath = Path.Combine(workingDirectory, "progress_info_list.json");
                            if (File.Exists(progressInfoListPath)) {
                                UpdateTranslationProgress(progressInfoListPath, tracking);
                            }
                            // The Cancelled status is set before `FinalizeJob`, which still
                            // overwrites it when a result file exists.
                            if (File.Exists(Path.Combine(workingDirectory, "killprocess")) && translationViewModel != null) {
                                translationViewModel.Status = StatusType.Cancelled;
                            }
                            if (translationViewModel != null) {
                                FinalizeJob(translationViewModel, workingDirectory, tracking, true);
                            }
                        } catch (Exception ex) {
                            // An error in one folder is logged with its stack trace, and the scan
                            // continues with the next folder.
                            tracking.Error(ex);
                            tracking.Info("StackTrace: {0}", ex.StackTrace);
                        }
                    }
                }
            }
        }
        #endregion Initialization

        #region TaskExecuter

        /// <summary>
        /// One pool task runs the queue. It takes the head under the lock and runs it outside the
        /// lock, so new jobs can be queued during a run. When the queue is empty it sleeps for 500
        /// ms, so a new job may wait up to half a second to start.
        /// </summary>
        private void StartSequentialExecuter() {
            Task.Factory.StartNew(() => {
                while (!App.ShuttingDown) {
                    if (_actionList.Any()) {
                        ActionWithCancel runFirstTask = null;
                        lock (_actionList) {
                            runFirstTask = _actionList.FirstOrDefault();
                            if (runFirstTask != null) {
                                _actionList.RemoveAt(0);
                            }
                        }
                        if (runFirstTask != null)
                            runFirstTask.Invoke(false); // Task registered to TaskExecuter assumes to not to throw the exception
                        runFirstTask = null;
                    } else {
                        System.Threading.Thread.Sleep(500);
                    }
                }
                // After shutdown, every job still queued gets Invoke(true), which only sends its
                // cancel command and does not run it. The list is walked under the lock, as an IPC
                // command may still add to it.
                if (App.ShuttingDown) {
                    lock (_actionList) {
                        _actionList.ForEach(action => {
                            action.Invoke(true);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Appends under the lock; jobs start in the order they were added.
        /// </summary>
        private void SequentialExecute(ActionWithCancel action) {
            lock (_actionList) {
                _actionList.Add(action);
            }
        }

        #endregion Task Executer
    }
}

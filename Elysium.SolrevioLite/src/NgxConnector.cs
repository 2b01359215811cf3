/*
 * Connects a CAD host plug-in to the translation engine. Host calls for conversion, export,
 * import, scenarios, progress and cancellation become save/open view models, JobScheduler jobs,
 * native file dialogs or helper processes. A cached Preference, a list of cancel commands and a
 * table of named mutexes are static, so every instance shares them; GetPreference loads the cache
 * lazily, and the force-reload variants replace it. ImportDialog and ExportDialog each write a
 * TranslationInterface JSON for one side of a translation, and ConvertFromJson reads that same
 * format to run the translation without dialogs. Mutexes registered with RegisterMutex under a
 * mutexId are released by MutexReleaser when the matching entry point ends; ExportImpl and
 * MonitorMutex use a second pair of named mutexes to follow an on-memory writer job.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Elysium.SolrevioLite.Model.Dfms;
using Elysium.SolrevioLite.View;
using Elysium.SolrevioLite.ViewModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Solrevio.Model;
using Solrevio.Model.SolrevioConfigSetting;
using Elysium.ComponentLib;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using InstallerHelper;

namespace Elysium.SolrevioLite
{
    /// <summary>
    /// CAD Plug-in Core 処理クラス
    /// </summary>
    public partial class NgxConnector : INgxConnector
    {
        #region フィールド
        /// <summary>
        /// Shared by every view model this class creates. The constructor fixes its
        /// DirectorySelectionFunc, and RunScenarioImpl sets its HeadlessMode, which stays set for
        /// later calls on the same instance.
        /// </summary>
        private readonly UserInteraction _userInteraction;
        /// <summary>
        /// Passed to each view model and also used directly to enqueue named jobs (on-memory
        /// writer, resume, progress, termination) keyed by a working directory.
        /// </summary>
        private readonly JobScheduler _jobScheduler;
        /// <summary>
        /// Read once from the cached preference at construction, so later reloads do not change it;
        /// it is the caption for ShowMessage and ShowMessageBox and the fallback title in
        /// ShowCommonFileDialog.
        /// </summary>
        private readonly string _dialogTitle;
        private readonly log4net.ILog _logger;
        /// <summary>
        /// The constructor sets this to false; ExportImpl combines it with IsV6XcadMode to choose
        /// the dialog-free path of InvokeSaveAsViewModelOkCommand.
        /// </summary>
        private readonly bool _uiLessMode;
        /// <summary>
        /// Passed as the module directory argument to Preference.Load in Export; the constructor
        /// leaves it null.
        /// </summary>
        private readonly string _testModuleDirectory;
        /// <summary>
        /// Set by ClearPreferenceCash and passed to the next Load in GetPreference, which resets
        /// it, so one clear forces exactly one reload.
        /// </summary>
        private static bool _bForceReload = false;
        /// <summary>
        /// Process-wide cache returned by GetPreference; null means the next GetPreference call
        /// loads it.
        /// </summary>
        private static Preference _preference;
        /// <summary>
        /// Both values stay null until SetApplicationNameAndVersion runs, and a preference loaded
        /// before that stays cached with the null values until the cache is cleared.
        /// </summary>
        private static string _appName;
        private static string _appVersion;
        #endregion
        /// <summary>
        /// When non-null, GetConfiguration reads from this instead of reloading the preference.
        /// </summary>
        private Preference _preferenceForTest = null;
        /// <summary>
        /// Cancel commands of the dialogs currently open, newest first; CancelCommandManager adds
        /// and removes entries, and CancelAllCommand drains the list.
        /// </summary>
        private static List<System.Windows.Input.ICommand> CancelCommandList = new List<System.Windows.Input.ICommand>();
        /// <summary>
        /// Scope guard around a modal dialog so that CancelAllCommand can reach its cancel command
        /// while the dialog is open. Inserting at index 0 keeps the newest entry first, so nested
        /// dialogs are cancelled from the innermost outward.
        /// </summary>
        public class CancelCommandManager : IDisposable
        {
            ICommand _command;
            public CancelCommandManager(ICommand command)
            {
                _command = command;
                CancelCommandList.Insert(0, command);
            }
            public void Dispose()
            {
                // List.Remove drops only the first matching reference, so a command registered
                // twice needs two disposals.
                CancelCommandList.Remove(_command);
            }
        }

        /// <summary>
        /// Lazily loads and caches the preference. With forceReload the cache is cleared first, so
        /// this one Load call receives _bForceReload as true; without it, a cached instance is
        /// returned as is.
        /// </summary>
        public static Preference GetPreference(bool forceReload = false)
        {
            if (forceReload)
                ClearPreferenceCash();
            if (_preference == null)
            {
                _preference = Preference.Load(ConfigSetting, null, null, null, _appName, _appVersion, _bForceReload);
                // Reset right after loading so that later cache misses load without forcing.
                _bForceReload = false;
            }
            return _preference;
        }
        /// <summary>
        /// Only drops the cached instance and raises the flag; nothing is loaded until the next
        /// GetPreference call.
        /// </summary>
        public static void ClearPreferenceCash()
        {
            _preference = null;
            _bForceReload = true;
        }
        public static void SetApplicationNameAndVersion(string appName, string appVersion)
        {
            _appName = appName;
            _appVersion = appVersion;
        }

        private static Dictionary<string, List<System.Threading.Mutex>> MutexForConvert = new Dictionary<string, List<System.Threading.Mutex>>();

        /// <summary>
        /// Creates and holds named mutexes for a comma-separated id string, e.g. "a,,b" creates "a"
        /// and "b" (empty pieces are skipped) and stores both under the whole key "a,,b". Each is
        /// created with initiallyOwned true, so the calling thread owns it unless that name already
        /// existed. A null id returns false, and an id already registered returns true without
        /// creating anything.
        /// </summary>
        public static bool RegisterMutex(string sId, int waitMilliseconds = 1000)
        {
            if (sId == null)
                return false;
            // A duplicate registration keeps the first set of mutexes, so a later MutexReleaser
            // for this id releases that first set.
            if (MutexForConvert.TryGetValue(sId, out var mutexes))
                return true;
            mutexes = new List<System.Threading.Mutex>();
            var ids = sId.Split(new char[] { ',' });
            foreach (var id in ids)
            {
                if (!string.IsNullOrEmpty(id))
                    mutexes.Add(new System.Threading.Mutex(true, id));
            }
            MutexForConvert.Add(sId, mutexes);
            return true;
        }
        /// <summary>
        /// Hands the mutex list to the caller and removes the entry, so each registered id can be
        /// checked out once; a second checkout returns false with mutexes null. A null sId would
        /// throw in TryGetValue, which is why MutexReleaser tests for null first.
        /// </summary>
        public static bool CheckoutMutex(string sId, out List<System.Threading.Mutex> mutexes)
        {
            if (!MutexForConvert.TryGetValue(sId, out mutexes))
                return false;
            // Even though the mutex may be in the signaled state, the existence of 
            // the object instance means that the mutex is still alive
            MutexForConvert.Remove(sId);
            // mutex will be released by MutexReleaser
            return true;
        }
        /// <summary>
        /// Wraps ConvertFromJson, ImportDialog, ExportDialog and ExecuteRunScenarioCommand so that
        /// mutexes registered under their mutexId are released when the call ends, including by
        /// exception. With a null or unknown id, _mutexes stays null and both methods do nothing.
        /// </summary>
        public class MutexReleaser : IDisposable
        {
            List<System.Threading.Mutex> _mutexes;
            public MutexReleaser(string sId)
            {
                if (sId == null)
                    return;
                if (CheckoutMutex(sId, out var mutexes))
                    _mutexes = mutexes;
            }
            #region IDisposable メンバ
            /// <summary>
            /// ReleaseMutex throws when the current thread does not own the mutex, for example if
            /// the name existed before RegisterMutex or if this runs on another thread. The empty
            /// catch keeps the loop going, and finally still closes every handle.
            /// </summary>
            public void Dispose()
            {
                if (_mutexes != null)
                {
                    foreach (var mutex in _mutexes)
                    {
                        try
                        {
                            mutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            mutex.Close();
                        }
                    }
                }
            }
            /// <summary>
            /// Releases ownership but keeps the handles open. A later Dispose tries to release
            /// again, which throws inside its catch and is ignored, and then closes them.
            /// </summary>
            public void Release()
            {
                if (_mutexes != null)
                {
                    foreach (var mutex in _mutexes)
                    {
                        try
                        {
                            mutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            #endregion IDisposable メンバ
        }

        /// <summary>
        /// Set after the first InitializeUICulture call whatever the language value, so the culture
        /// is applied at most once per process and only to the thread making that first call.
        /// </summary>
        private static bool _initializeUICulture = false;
        public static void InitializeUICulture()
        {
            // Preference.Language is read as a static member, not from the cached instance; an
            // empty value leaves the thread culture unchanged.
            if (!string.IsNullOrEmpty(Preference.Language) && !_initializeUICulture)
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Preference.Language);
            _initializeUICulture = true;
        }
        /// <summary>
        /// CAD Plug-in Core 処理クラスのコンストラクタ
        /// </summary>
        public NgxConnector()
        {
            // shell.dllのFileOpenDialogで使用するカルチャ情報
            InitializeUICulture();

            _logger = log4net.LogManager.GetLogger(typeof(NgxConnector));

            // DirectorySelectionFunc is null on systems below version 6.1, and UserInteraction
            // receives that null as is.
            _userInteraction = new UserInteraction()
            {
                DirectorySelectionFunc = DirectorySelectionFunc
            };
            // Preference.JobSchedulerExePath is static, so the scheduler is built before any
            // instance is loaded; the next statement triggers the first GetPreference load if the
            // cache is still empty.
            _jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            // ダイアログのタイトルを初期化する
            _dialogTitle = GetPreference().DialogTitle;
            // This constructor runs in dialog mode with no test module directory.
            _uiLessMode = false;
            _testModuleDirectory = null;
        }
        /// <summary>
        /// Executes each registered cancel command whose CanExecute(null) is true, newest first,
        /// and then empties the list, so managers disposed afterwards find nothing to remove.
        /// </summary>
        public static void CancelAllCommand()
        {
            foreach (var command in CancelCommandList)
                if (command != null && command.CanExecute(null))
                    command.Execute(null);
            CancelCommandList.Clear();
        }

        #region INgxConnector メンバ
        /// <summary>
        /// Each read builds a new folder-picker delegate, but only when the OS version is at least
        /// 6.1: 6.0 gives null, while 6.1 and 10.0 give the delegate. The delegate takes the
        /// current folder and the dialog title, and it sets IsOk and SelectedPath only when the
        /// user confirms.
        /// </summary>
        public static Func<string, string, UserInteraction.DirectorySelectionResult> DirectorySelectionFunc
        {
            get
            {
                var os = Environment.OSVersion.Version;
                // CommonOpenFileDialogが使用できるバージョンかを判別
                if (os.Major >= 6 && !(os.Major == 6 && os.Minor < 1))
                    return (currentSelection, message) =>
                    {
                        var result = new UserInteraction.DirectorySelectionResult();
                        var dlg = new CommonOpenFileDialog()
                        {
                            IsFolderPicker = true,
                            InitialDirectory = currentSelection,
                            Title = message
                        };
                        if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                        {
                            result.IsOk = true;
                            result.SelectedPath = dlg.FileName;
                        }
                        return result;
                    };
                else
                    return null;
            }
        }
        /// <summary>
        /// Picks a writer CAD ID for a file and runs the save-as flow. It guesses IDs from the
        /// file, keeps those with a writer service and an installed adapter, settles ties between
        /// formats that share a model file, and falls back to 3DEX detection. If no candidate
        /// remains it asks the user. It returns 0 on every path, aborts included, so the return
        /// value does not tell success from cancel.
        /// </summary>
        public int Convert(string inputFilePath)
        {
            _logger.InfoFormat("Input file path : {0}", inputFilePath);

            var preference = GetPreference();

            var guessedCadIdList = SolrevioConfiguration.GuessCadIdListByFile(inputFilePath);
            // A guessed list whose first entry is "100" skips the installation requirement and the
            // candidate choice below, and "100" is used as the writer directly.
            var isGuessedTopAsm = guessedCadIdList.Any() && guessedCadIdList[0] == "100";

            if (guessedCadIdList.Any())
                _logger.DebugFormat("Guessed CAD ID list : {0}", string.Join(",", guessedCadIdList));

            // Guessed IDs keep their guessing order, and the first one to survive the later
            // filters becomes the default writer.
            var cadIdListWithWriter = guessedCadIdList.Where(cadId => SolrevioConfiguration.FindWriterServiceByCadId(cadId) != null).ToList();

            if (cadIdListWithWriter.Any())
                _logger.DebugFormat("List in guessed CAD ID list with writer: {0}", string.Join(",", cadIdListWithWriter));

            // Installation is checked against preference.SolrevioModuleDirectory for every input
            // file type, not just the guessed ones; this list feeds both the intersection below
            // and the selection dialog.
            var installedFileTypeList = FileType.CreateInputFileTypeList(SolrevioConfiguration).FindAll(fileType =>
            {
                return SolrevioConfiguration.IsWriterAdapterComponentInstalled(preference.SolrevioModuleDirectory, fileType.CadId);
            });

            // Aborts with 0 only when nothing is installed and the first guess is not "100".
            if (installedFileTypeList.Any() || isGuessedTopAsm)
                _logger.DebugFormat("Installed writer CAD ID list : {0}", string.Join(",", installedFileTypeList.ConvertAll(fileType => fileType.CadId)));
            else
            {
                _logger.Error("InstalledFileTypeList is empty");
                return 0;
            }

            // Keeps the order of cadIdListWithWriter, e.g. guessed [104, 114, X] with only 104 and
            // 114 installed gives [104, 114].
            var installedAndRelatedCadIdList = cadIdListWithWriter.FindAll(cadId => installedFileTypeList.Any(fileType => fileType.CadId == cadId));

            // Computed once before both disambiguation checks, so the second check still runs when
            // the first one has already removed 104 and 171.
            var hasCreo = installedAndRelatedCadIdList.Any(cadId => cadId == "104" || cadId == "171");

            // The same model supports both Creo and NX.
            if (hasCreo && installedAndRelatedCadIdList.Any(cadId => cadId == "114" || cadId == "172"))
            {
                _logger.Info("Creo or NX");
                // If the file check throws, the exception is only logged and both ID groups
                // remain, so the first remaining ID decides the writer.
                try
                {
                    if (InstallerHelper.Nx.IsNxFile(inputFilePath))
                    {
                        _logger.Info("Input file is NX format");
                        installedAndRelatedCadIdList.RemoveAll(cadId => cadId == "104" || cadId == "171");
                    }
                    else
                    {
                        _logger.Info("Input file is NOT NX format");
                        installedAndRelatedCadIdList.RemoveAll(cadId => cadId == "114" || cadId == "172");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex);
                }
            }

            // The same model supports both Creo and SolidEdge
            if (hasCreo && installedAndRelatedCadIdList.Any(cadId => cadId == "164"))
            {
                _logger.Info("Creo or SolidEdge");
                // Same pattern with IsSolidEdgeFile deciding between the 104/171 group and 164; a
                // throw again leaves the list unchanged.
                try
                {
                    if (InstallerHelper.SolidEdge.IsSolidEdgeFile(inputFilePath))
                    {
                        _logger.Info("Input file is SolidEdge format");
                        installedAndRelatedCadIdList.RemoveAll(cadId => cadId == "104" || cadId == "171");
                    }
                    else
                    {
                        _logger.Info("Input file is NOT SolidEdge format");
                        installedAndRelatedCadIdList.RemoveAll(cadId => cadId == "164");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex);
                }
            }

            if (!isGuessedTopAsm)   // 最上位クラスが選択されていると、guessedCadIdList, 最上位クラスが未選択でただのアセンブリを選択していると2件選択される
            {
                // The ".txt" comparison is case-sensitive because Path.GetExtension keeps the
                // original case, so a ".TXT" file that has installed writers skips the 3DEX check.
                // When Is3DEXFile is true, the list is replaced, even if it was non-empty, by
                // whichever of 195 and 179 are installed, in that order.
                if (!installedAndRelatedCadIdList.Any() || Path.GetExtension(inputFilePath) == ".txt")
                {
                    if (InstallerHelper.V6.Is3DEXFile(inputFilePath))
                    {
                        installedAndRelatedCadIdList = new List<string> { "195", "179" }.FindAll(cadId => installedFileTypeList.Any(fileType => fileType.CadId == cadId));
                    }
                }
            }

            string writerCadId;
            if (installedAndRelatedCadIdList.Any() || isGuessedTopAsm)
            {
                if (isGuessedTopAsm)
                    writerCadId = "100";
                else
                {
                    // The first candidate is the default writer; the loop below may override it.
                    writerCadId = installedAndRelatedCadIdList[0];

                    // stand-alone adaptor
                    // When both of standalone and conventional adaptor are found and the setting "use standalone adaptor" is on
                    // select standalone adaptor to convert
                    foreach (var checkCadId in installedAndRelatedCadIdList)
                    {
                        // Every candidate is checked and the loop never breaks, so when several
                        // candidates enable UseStandaloneAdapter and their standalone IDs are also
                        // candidates, the last one wins. The standalone ID must itself be an
                        // installed candidate; otherwise the conventional writer stays.
                        var cadConfigurationList = preference.FindCadConfigurationListByCadId(checkCadId);
                        if (cadConfigurationList is { UseStandaloneAdapter: true })
                        {
                            var standaloneCadId = preference.SolrevioConfiguration.FindStandaloneCadId(checkCadId);
                            if (installedAndRelatedCadIdList.Contains(standaloneCadId))
                            {
                                writerCadId = standaloneCadId;
                            }
                        }
                    }
                }
            }
            else
            {
                // 形式が違えば、お客様に選択させる。
                var vm = new SelectFileTypeViewModel(installedFileTypeList);
                // Shown only when no candidate survived. Closing the window without confirming
                // leaves vm.IsOk false, so the method returns 0 without translating.
                var fileTypeSelectWindow = new SelectCadWindow()
                {
                    DataContext = vm,
                };
                vm.RequestClose += (a, c) => fileTypeSelectWindow.Close();
                fileTypeSelectWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                fileTypeSelectWindow.ShowDialog();

                if (vm.IsOk)
                    writerCadId = vm.SelectedCad.CadId;
                else
                    return 0;
            }

            // Built with no configuration and no result path; RunWriterOnMemory is forced off
            // after construction, overriding whatever the view model set.
            var viewModel = new SaveAsViewModel(writerCadId, null, inputFilePath, preference, _userInteraction, _jobScheduler, false, null, true, true, true, null, null, false);
            viewModel.RunWriterOnMemory = false;

            // Checks the input side's CAD configuration; the output side is checked after the save
            // dialog inside InvokeSaveAsViewModelOkCommand.
            if (!ConfirmCadConfiguration(viewModel.InputFileAndFileTypeViewModel.SelectedFileType.CadId, preference))
                return 0;

            InvokeSaveAsViewModelOkCommand(viewModel, preference);
            return 0;
        }
        /// <summary>
        /// The MutexReleaser releases the mutexes registered under mutexId after
        /// ConvertFromJsonImpl returns or throws.
        /// </summary>
        public int ConvertFromJson(string inputJson, string mutexId = null)
        {
            using (new MutexReleaser(mutexId))
            {
                return ConvertFromJsonImpl(inputJson);
            }
        }

        /// <summary>
        /// Runs a CAD-to-CAD translation without dialogs from a TranslationInterface JSON file: the
        /// writer fields set the input side and the reader fields the output side. It returns 1 for
        /// an unreadable or null JSON and for a null or failed result, and 2 for a missing or
        /// invalid output path. It returns 0 on success, and also when no writer is installed or
        /// the input configuration is not confirmed.
        /// </summary>
        private int ConvertFromJsonImpl(string inputJson)
        {
            if (inputJson != null)
                _logger.InfoFormat("Input file path : {0}", inputJson);
            TranslationInterface transInfo = null;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing. A null or missing path throws here, and the catch turns that
                // into 1.
                using (FileStream fileStream = new FileStream(inputJson, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fileStream))
                    {
                        string jsonText = sr.ReadToEnd();
                        // Json.NET returns null for the text "null", which is treated as a
                        // failure.
                        transInfo = JsonConvert.DeserializeObject<TranslationInterface>(jsonText);
                        if (transInfo == null)
                            return 1;
                    }
                }
            }
            catch
            {
                return 1;
            }

            var inputFilePath = transInfo.InputFilePath;
            var componentModule = transInfo.ComponentModule;

            var preference = GetPreference();
            // A different ComponentModule loads a separate, uncached preference for this run, and
            // the cached one is left untouched.
            if (componentModule != GetPreference().SolrevioModuleDirectory)
                preference = Preference.Load(ConfigSetting, componentModule, null, null, _appName, _appVersion);

            var writerCadId = transInfo.WriterCadId;
            // As in Convert, "100" skips the installed-writer requirement below.
            var isGuessedTopAsm = writerCadId == "100";

            var installedFileTypeList = FileType.CreateInputFileTypeList(SolrevioConfiguration).FindAll(fileType =>
            {
                return SolrevioConfiguration.IsWriterAdapterComponentInstalled(preference.SolrevioModuleDirectory, fileType.CadId);
            });

            if (installedFileTypeList.Any() || isGuessedTopAsm)
                _logger.DebugFormat("Installed writer CAD ID list : {0}", string.Join(",", installedFileTypeList.ConvertAll(fileType => fileType.CadId)));
            else
            {
                _logger.Error("InstalledFileTypeList is empty");
                return 0;
            }

            TranslationConfiguration.Load(true);
            var outputFilePath = transInfo.OutputFilePath;
            if (outputFilePath == null)
            {
                _logger.Error("OutputFilePathForUILessMode is not specified in TranslationConfiguration. Abort Conversion.");
                return 2;
            }

            var outputResultPath = transInfo.ProgressFilePath != null ? Path.GetDirectoryName(transInfo.ProgressFilePath) : null;

            Preference.ConfigurationCad writerConfiguration = null;
            // An empty or "any" WriterCadVersion takes the first configuration. Any other value
            // must match CadVersion exactly; otherwise writerConfiguration stays null and the
            // writer component keeps its defaults.
            var writerConfigurationList = preference.CadConfigurationListList.FirstOrDefault(list => list.CadId == transInfo.WriterCadId);
            if (writerConfigurationList != null && writerConfigurationList.ConfigurationList.Any())
            {
                if (string.IsNullOrEmpty(transInfo.WriterCadVersion) || transInfo.WriterCadVersion == "any")
                    writerConfiguration = writerConfigurationList.ConfigurationList[0];
                else
                    writerConfiguration = writerConfigurationList.ConfigurationList.FirstOrDefault(config => config.CadVersion == transInfo.WriterCadVersion);
            }

            Preference.ConfigurationCad readerConfiguration = null;
            // Same selection for the output side, keyed by ReaderCadId and ReaderCadVersion.
            var readerConfigurationList = preference.CadConfigurationListList.FirstOrDefault(list => list.CadId == transInfo.ReaderCadId);
            if (readerConfigurationList != null && readerConfigurationList.ConfigurationList.Any())
            {
                if (string.IsNullOrEmpty(transInfo.ReaderCadVersion) || transInfo.ReaderCadVersion == "any")
                    readerConfiguration = readerConfigurationList.ConfigurationList[0];
                else
                    readerConfiguration = readerConfigurationList.ConfigurationList.FirstOrDefault(config => config.CadVersion == transInfo.ReaderCadVersion);
            }

            var viewModel = new SaveAsViewModel(writerCadId, writerConfiguration, inputFilePath, preference, _userInteraction, _jobScheduler, false, null, true, true, true, outputResultPath, null, false);
            viewModel.RunWriterOnMemory = false;

            if (!ConfirmCadConfiguration(viewModel.InputFileAndFileTypeViewModel.SelectedFileType.CadId, preference))
                return 0;

            var outputExtension = "";

            try
            {
                // Under .NET Framework, Path.GetExtension throws on illegal path characters, and
                // this catch reports that as code 2.
                outputExtension = Path.GetExtension(outputFilePath);
            }
            catch
            {
                _logger.Error("OutputFilePath contains invalid character(s) as a file path. Abort Conversion.");
                return 2;
            }

            if (!string.IsNullOrEmpty(outputExtension))
            {
                // The extension is passed without its dot, e.g. "out.step" gives "step"; a path
                // without an extension leaves an empty string.
                outputExtension = outputExtension.TrimStart('.');
            }

            viewModel.OutputFileAndFileTypeViewModel.GetFileTypeListForSelectionDialog(transInfo.ReaderCadId);
            viewModel.OutputFileAndFileTypeViewModel.SetFileTypeByCadId(transInfo.ReaderCadId, outputExtension);
            viewModel.OutputFileAndFileTypeViewModel.SelectedConfigurationCad = readerConfiguration;
            // FileName receives the full output path, and Directory receives its folder.
            viewModel.OutputFileAndFileTypeViewModel.FileName = outputFilePath;
            viewModel.OutputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(outputFilePath);

            viewModel.OptionViewModel.SetToFromCadId(transInfo.WriterCadId, transInfo.ReaderCadId);
            // Every later step in this method writes into the components of
            // viewModel.CadToCadTranslation, so they all come after this call.
            viewModel.PrepareCadToCadTranslation();

            // The option file has to be loaded before the parameters are pushed into the three
            // translation steps below, because SetSolrevioParameterTo copies the current option
            // state.
            viewModel.OptionViewModel.LoadOptionFile(transInfo.SolrevioParameterFile, true, preference.ApplicationConfiguration.DisableDisplayAllOptions);
            viewModel.OptionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.CAD2ENF, viewModel.CadToCadTranslation.WriterComponent);
            viewModel.OptionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.DEK, viewModel.CadToCadTranslation.DekComponent);
            viewModel.OptionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.ENF2CAD, viewModel.CadToCadTranslation.ReaderComponent);

            // A matched configuration overwrites the component's version, install folder and
            // ElybatchConfig (its "writer" section here, "reader" below); with no match the
            // component keeps its defaults.
            if (writerConfiguration != null)
            {
                viewModel.CadToCadTranslation.WriterComponent.CadConfiguration.CadVersion = writerConfiguration.CadVersion;
                viewModel.CadToCadTranslation.WriterComponent.CadConfiguration.CadInstallationDirectory = writerConfiguration.CadInstallDir;
                viewModel.CadToCadTranslation.WriterComponent.CadConfiguration.ElybatchConfig = writerConfiguration.GetElybatchConfig("writer");
            }
            if (readerConfiguration != null)
            {
                viewModel.CadToCadTranslation.ReaderComponent.CadConfiguration.CadVersion = readerConfiguration.CadVersion;
                viewModel.CadToCadTranslation.ReaderComponent.CadConfiguration.CadInstallationDirectory = readerConfiguration.CadInstallDir;
                viewModel.CadToCadTranslation.ReaderComponent.CadConfiguration.ElybatchConfig = readerConfiguration.GetElybatchConfig("reader");
            }

            // Without a progress file there is no result directory to create: the translation
            // then works in a working directory of its own.
            if (outputResultPath != null && !Directory.Exists(outputResultPath))
            {
                Directory.CreateDirectory(outputResultPath);
            }
            else
            {
                // An old result file is deleted only when the result directory already exists or
                // none is given. A freshly created directory cannot contain one.
                if (File.Exists(transInfo.OutputResultPath))
                {
                    // Reached only when File.Exists is true, which it never is for a null
                    // OutputResultPath.
                    File.Delete(transInfo.OutputResultPath);
                }
            }

            // Non-empty ELY_SEC_SERVER and ELY_SEC_PORT values override the translation's license
            // server and port; empty or unset ones leave them as they are.
            var licenseServer = Environment.GetEnvironmentVariable("ELY_SEC_SERVER");
            if (!string.IsNullOrEmpty(licenseServer))
                viewModel.CadToCadTranslation.LicenseServer = licenseServer;
            var licensePort = Environment.GetEnvironmentVariable("ELY_SEC_PORT");
            if (!string.IsNullOrEmpty(licensePort))
                viewModel.CadToCadTranslation.LicensePort = licensePort;
            // The JSON's variables go before the existing ones after a newline, e.g. "A=1" with
            // existing "\nB=2" gives "\nA=1\nB=2"; a null value adds only the newline.
            viewModel.CadToCadTranslation.EnvironmentVariables = "\n" + transInfo.EnvironmentVariables + viewModel.CadToCadTranslation.EnvironmentVariables;

            // StartedAt is stamped just before Execute. A null result or one without Succeeded
            // gives 1.
            viewModel.CadToCadTranslation.StartedAt = DateTime.Now;
            var result = viewModel.CadToCadTranslation.Execute();

            if (result == null)
                return 1;
            return result.Succeeded ? 0 : 1;
        }

        /// <summary>
        /// True only when the input side has a selected configuration whose CadId is "195"; any
        /// missing piece gives false.
        /// </summary>
        private bool IsV6XcadMode(SaveAsViewModel viewModel)
        {
            if (viewModel.InputFileAndFileTypeViewModel == null
                || viewModel.InputFileAndFileTypeViewModel.SelectedConfigurationCad == null)
                return false;
            return viewModel.InputFileAndFileTypeViewModel.SelectedConfigurationCad.CadId == "195";
        }

        /// <summary>
        /// Chooses the output location and starts the translation by executing the view model's OK
        /// command. In dialog mode a save dialog repeats until the user accepts a folder; in
        /// UI-less mode the output path and type come from TranslationConfiguration. With
        /// openInEditor, the editor found by GetEditorExePath becomes a post-process command that
        /// is not waited for. If no editor is found, dialog mode cancels the view model and UI-less
        /// mode returns quietly.
        /// </summary>
        private void InvokeSaveAsViewModelOkCommand(SaveAsViewModel viewModel, Preference preference, bool uiLessMode = false, bool openInEditor = false)
        {
            if (!uiLessMode)
            {
                CommonSaveFileDialog dialog;

                CommonFileDialogResult result;
                // The loop repeats only when the user declines to write into a non-empty
                // directory; every other branch returns.
                do
                {
                    dialog = PrepareSaveFileDialog(viewModel);
                    // A hidden top-most Form owns the dialog so that the dialog opens in front of
                    // other windows; DialogOpening clears TopMost once the dialog opens. A new
                    // form is created and disposed for each round.
                    using (Form form = new Form())
                    {
                        form.TopMost = true;
                        form.ShowIcon = false;
                        dialog.DialogOpening += (s, e) => { form.TopMost = false; };
                        try
                        {
                            // An exception while showing the dialog is displayed to the user and
                            // treated as Cancel, which then runs the cancel command below.
                            result = dialog.ShowDialog(form.Handle);
                        }
                        catch (Exception e)
                        {
                            System.Windows.MessageBox.Show(e.Message);
                            result = CommonFileDialogResult.Cancel;
                        }
                    }

                    if (result == CommonFileDialogResult.Ok)
                    {
                        viewModel.OutputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(dialog.FileName);
                        // The folder comes from FileName, while the file name comes from the shell
                        // item's Name.
                        viewModel.OutputFileAndFileTypeViewModel.FileName =
                            Path.GetFileName(dialog.FileAsShellObject.Name);
                        // Returns without cancelling when the chosen output type has no available
                        // configuration; ConfirmCadConfiguration may first open the configuration
                        // dialog.
                        if (!ConfirmCadConfiguration(viewModel.OutputFileAndFileTypeViewModel.SelectedFileType.CadId,
                            preference))
                            return;
                        var outputDirectory = viewModel.OutputFileAndFileTypeViewModel.Directory;
                        // Any file or subfolder makes the folder count as non-empty.
                        // ShowMessageDialogWithCheckBox returns Yes at once when the user
                        // suppressed this message earlier.
                        if (outputDirectory != null && Directory.Exists(outputDirectory) &&
                            (Directory.GetFiles(outputDirectory).Any() || Directory.GetDirectories(outputDirectory).Any()))
                        {
                            var confirmMessage = string.Format(
                                Properties.Resources.MessageConfirmExportingToNotEmptyDirectory, outputDirectory);
                            if (ShowMessageDialogWithCheckBox(MessageIdForSuppress
                                    .ConfirmExportingToNotEmptyDirectory, preference.ProductName, confirmMessage,
                                    MessageBoxButtons.YesNo, System.Windows.Forms.DialogResult.Yes) !=
                                System.Windows.Forms.DialogResult.Yes)
                                continue;
                        }

                        if (openInEditor)
                        {
                            if (GetEditorExePath(out var editorExePath))
                            {
                                viewModel.CadToCadTranslation.PostProcessCommand = editorExePath;
                                // The output path is quoted so that a path with spaces stays one
                                // argument, e.g. C:\out dir\a.x becomes "C:\out dir\a.x".
                                viewModel.CadToCadTranslation.PostProcessCommandArgs =
                                    $"\"{viewModel.OutputFileAndFileTypeViewModel.FilePath}\"";
                                viewModel.CadToCadTranslation.WaitForPostProcessCommand = false;
                            }
                            else
                            {
                                viewModel.CancelCommandViewModel.Command.Execute(null);
                                return;
                            }
                        }

                        viewModel.OkCommandViewModel.Command.Execute(null);
                        return;
                    }
                    else
                    {
                        // Only Cancel runs the cancel command; any other non-Ok result returns
                        // with the view model untouched.
                        if (result == CommonFileDialogResult.Cancel)
                            viewModel.CancelCommandViewModel.Command.Execute(null);
                        return;
                    }
                } while (true);
            }
            else
            {
                // A null OutputFilePathForUILessMode aborts with only a log entry, and nothing is
                // cancelled.
                var translationConfig = TranslationConfiguration.Load(true);

                var outputFilePath = translationConfig.OutputFilePathForUILessMode;
                if (outputFilePath == null)
                {
                    _logger.Error("OutputFilePathForUILessMode is not specified in TranslationConfiguration. Abort Conversion.");
                    return;
                }
                var outputExtension = Path.GetExtension(outputFilePath);
                if (!string.IsNullOrEmpty(outputExtension))
                {
                    outputExtension = outputExtension.TrimStart('.');
                }

                // The output type comes from OutputFileCadIdForUILessMode plus the path's
                // extension without its dot; SelectConfigurationCad then picks a configuration for
                // that type.
                viewModel.OutputFileAndFileTypeViewModel.SetFileTypeByCadId(translationConfig.OutputFileCadIdForUILessMode, outputExtension);
                viewModel.OutputFileAndFileTypeViewModel.SelectConfigurationCad();

                viewModel.OutputFileAndFileTypeViewModel.FileName = outputFilePath;
                viewModel.OutputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(outputFilePath);

                if (!ConfirmCadConfiguration(viewModel.OutputFileAndFileTypeViewModel.SelectedFileType.CadId, preference))
                    return;

                if (openInEditor)
                {
                    if (GetEditorExePath(out var editorExePath))
                    {
                        viewModel.CadToCadTranslation.PostProcessCommand = editorExePath;
                        viewModel.CadToCadTranslation.PostProcessCommandArgs = $"\"{outputFilePath}\"";
                        viewModel.CadToCadTranslation.WaitForPostProcessCommand = false;
                    }
                    else
                        return;
                }

                viewModel.OkCommandViewModel.Command.Execute(null);
            }
        }

        /// <summary>
        /// Reports whether writing to filePath would overwrite an existing file. For "104",
        /// filePath is replaced by the latest revision file from FindLatestProeFile, but only when
        /// a revision above 0 exists on disk; otherwise the result is false without checking the
        /// plain path. Other IDs just test File.Exists.
        /// </summary>
        public bool IsOverwritingFile(string cadId, ref string filePath)
        {
            // Pro/ENGINEER OutputFilePathを正しいパスに置き換える
            if (cadId == "104")  //Pro/ENGINEER
            {
                int newRevisionNumber;
                var latestFilePath = Component.FindLatestProeFile(filePath, out newRevisionNumber);
                if (latestFilePath != null && newRevisionNumber > 0 && File.Exists(latestFilePath))
                {
                    filePath = latestFilePath;
                    return true;
                }
                return false;
            }
            return File.Exists(filePath);
        }

        /// <summary>
        /// MCXドキュメントをエクスポートする
        /// </summary>
        /// <param name="mcxFilePath">MCXドキュメントのフルパス</param>
        /// <param name="systemNameWithVersion">ソースシステム名とバージョン番号</param>
        /// <param name="solrevioParameterFilePath">アセンブリレベルエクスポートでは空文字列を格納する</param>
        public int Export(string mcxFilePath, string systemNameWithVersion, bool openInEditor, out string solrevioParameterFilePath, out string sessionUuid, out bool isOnMemoryMode, out string serviceId, out string onMemoryWorkingDirectory, out string onMemoryXmlLogPath, out string onMemoryTextLogPath, out string outputCadId)
        {
            // The preference is loaded fresh with force reload and is not stored in the cache; the
            // system name supplies the writer CAD ID and configuration.
            var mcxDocument = LoadMcx(mcxFilePath);
            var preference = Preference.Load(ConfigSetting, _testModuleDirectory, null, null, _appName, _appVersion, true);
            var option = ParseSystemName(systemNameWithVersion, true, preference);

            string topFilePath = mcxDocument.TopComponentFilePath;
            // An empty TopComponentFilePath falls back to the top component's name.
            if (string.IsNullOrEmpty(topFilePath))
                topFilePath = mcxDocument.TopComponent.ComponentName;

            try
            {
                // For "104" the path becomes the latest revision file, and a "114" path starting
                // with "%UGMGR" is replaced by the component name. Any exception, such as a null
                // path reaching StartsWith, is logged and the component name is used.
                if (option.CadId == "104")  //Pro/ENGINEER
                    topFilePath = FindLatestCreoFile(topFilePath);
                else if (option.CadId == "114" && topFilePath.StartsWith("%UGMGR"))
                {
                    topFilePath = mcxDocument.TopComponent.ComponentName;
                }
                var fileName = Path.GetFileName(topFilePath);
            }
            catch (Exception exception)
            {
                _logger.DebugFormat("Exception in handling topFilePath: {0}", topFilePath);
                _logger.Warn(exception.Message);
                topFilePath = mcxDocument.TopComponent.ComponentName;
            }

            // isPart is true when the top component's Type is ElPart.
            return ExportImpl(option.CadId, topFilePath, option.ConfigurationCad, mcxDocument.TopComponent.Type == Component.ComponentType.ElPart, preference, openInEditor, out solrevioParameterFilePath, out sessionUuid, out isOnMemoryMode, out serviceId, out onMemoryWorkingDirectory, out onMemoryXmlLogPath, out onMemoryTextLogPath, out outputCadId);
        }

        /// <summary>
        /// Returns false when the CAD ID has a configuration list in which no entry is available;
        /// All is true on an empty list, so an empty list also blocks. Before returning false, the
        /// user may choose to open the configuration dialog. IDs without a list pass.
        /// </summary>
        public bool ConfirmCadConfiguration(string cadId, Preference preference)
        {
            var cadConfigurationList = preference.FindCadConfigurationListByCadId(cadId);
            if (cadConfigurationList != null)
            {
                if (cadConfigurationList.ConfigurationList.All(configuration => !configuration.IsAvailable))
                {
                    if (_userInteraction.Confirm(Properties.Resources.MessageRequestCadConfiguration, cadConfigurationList.Label))
                        ShowPreferenceCadConfiguration(preference, cadId);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when there is no scenario directory list or none of its paths exists (an
        /// empty list included), after optionally opening the preference tool.
        /// </summary>
        public bool ConfirmScenarioDirectoryExistence(Preference preference)
        {
            var scenarioDirectoryList = preference.ScenarioDirectoryList;
            if (scenarioDirectoryList == null || !scenarioDirectoryList.Any((item) => Directory.Exists(item.Path)))
            {
                if (_userInteraction.Confirm(Properties.Resources.MessageSpecifyScenarioDirectory, Properties.Resources.RunScenario))
                    ShowPreferenceSU();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pro/ENGINEERの場合に、最新リビジョンのファイルを探す
        /// </summary>
        private string FindLatestCreoFile(string topFilePathWithoutRevision)
        {
            int newRevisionNumber;
            return Component.FindLatestProeFile(topFilePathWithoutRevision, out newRevisionNumber);
        }

        /// <summary>
        /// Builds a save dialog from the output view model: initial folder, default name and
        /// extension, one filter per selectable output type, a translation option button, and a
        /// type-change handler that pushes the chosen type back into the view model.
        /// OverwritePrompt is off; the callers ask only about non-empty folders.
        /// </summary>
        private CommonSaveFileDialog PrepareSaveFileDialog(SaveAsViewModel viewModel)
        {
            FileAndFileTypeViewModel outputFileViewModel = viewModel.OutputFileAndFileTypeViewModel;

            var dialog = new CommonSaveFileDialog
            {
                InitialDirectory = outputFileViewModel.Directory,
                DefaultFileName = outputFileViewModel.FileNameWithExtension,
                OverwritePrompt = false,
                Title = viewModel.DisplayName,
            };
            // The default extension is stored without its dot, e.g. "a.step" gives "step"; a name
            // without an extension sets no default.
            string ext = Path.GetExtension(outputFileViewModel.FileNameWithExtension);
            if (ext != null && ext.StartsWith("."))
                dialog.DefaultExtension = ext.Remove(0, 1);

            var translationConfig = TranslationConfiguration.Load(true);
            // A previously used export type, when recorded, takes precedence over the configured
            // default when ordering the filter list.
            var defaultTranslationCadId =
                GetDefaultTranslationCadId(GetPreference(), translationConfig, false);
            var fileTypeList = outputFileViewModel.GetFileTypeListForSelectionDialog(defaultTranslationCadId);
            fileTypeList.ForEach(fileType =>
            {
                // Wildcards are stripped from each listed extension. A type with no list gets the
                // part or the assembly extension, matching the output. A type whose part and
                // assembly extensions differ drops entries matching the other kind's extension.
                var exts = fileType.ExtensionList.ConvertAll(ext => ext.Replace("*", ""));
                if (!exts.Any())
                {
                    exts.Add(outputFileViewModel.IsPart ? fileType.ExtensionForPart : fileType.ExtensionForAssembly);
                }
                else if (fileType.ExtensionForAssembly != fileType.ExtensionForPart)
                {
                    string extensionToRemove = outputFileViewModel.IsPart
                        ? fileType.ExtensionForAssembly
                        : fileType.ExtensionForPart;
                    extensionToRemove = extensionToRemove.Replace("*", "");
                    exts = exts.FindAll(ext => ("." + ext) != extensionToRemove);
                }

                dialog.Filters.Add(new CommonFileDialogFilter(fileType.DisplayName, string.Join(",", exts)));
            });
            // The title is refreshed after the options command so that it shows the view model's
            // DisplayName after any change.
            var optionButton = new Microsoft.WindowsAPICodePack.Dialogs.Controls.CommonFileDialogButton(Elysium.ApplicationBase.Properties.Resources.TranslationOption + "...");
            optionButton.Click += (s, e) =>
            {
                viewModel.OptionCommandViewModel.Command.Execute(null);
                dialog.Title = viewModel.DisplayName;
            };
            dialog.Controls.Add(optionButton);

            dialog.FileTypeChanged += (s, e) =>
            {
                // SelectedFileTypeIndex is 1-based, so subtracting 1 maps it back into
                // fileTypeList; this holds because the filters were added in fileTypeList order.
                FileType fileType = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                if (fileType != null)
                {
                    // The new type's first listed extension, or null for an empty list, goes to
                    // SetFileTypeByCadId.
                    outputFileViewModel.SetFileTypeByCadId(fileType.CadId, fileType.ExtensionList.FirstOrDefault());
                    dialog.Title = viewModel.DisplayName;
                }
            };

            return dialog;
        }

        /// <summary>
        /// Runs the save-as flow inside the host and then fills the out parameters. When the view
        /// model chose on-memory writing, it writes the parameter file into a dedicated folder,
        /// enqueues a RunOnMemoryWriter job and blocks in MonitorMutex for that job's handshake. It
        /// returns 1 only when that monitoring fails; cancel, a failed enqueue and success all
        /// return 0, and the out values tell them apart.
        /// </summary>
        public int ExportImpl(string writerCadId, string topFilePath,
            Preference.ConfigurationCad configurationCad, bool isPart, Preference preference, bool openInEditor, out string solrevioParameterFilePath, out string sessionUuid, out bool isOnMemoryMode, out string serviceId, out string onMemoryWorkingDirectory, out string onMemoryXmlLogPath, out string onMemoryTextLogPath, out string outputCadId)
        {
            var viewModel = new SaveAsViewModel(writerCadId, configurationCad, topFilePath, preference,
                _userInteraction, _jobScheduler, true, null, true, isPart, false, null, openInEditor ? "100" : null, false);
            viewModel.InputFileAndFileTypeViewModel.SelectedConfigurationCad = configurationCad;
            InvokeSaveAsViewModelOkCommand(viewModel, preference, (IsV6XcadMode(viewModel) || _uiLessMode), openInEditor);

            // Defaults that remain on cancel and in ordinary mode: empty parameter path and IDs,
            // and no on-memory paths.
            solrevioParameterFilePath = "";
            sessionUuid = viewModel.SessionUuid;
            isOnMemoryMode = false;
            onMemoryWorkingDirectory = null;
            onMemoryXmlLogPath = null;
            onMemoryTextLogPath = null;
            serviceId = "";
            outputCadId = "";
            if (viewModel.CadToCadTranslation.WriterComponent != null)
                serviceId = viewModel.CadToCadTranslation.WriterComponent.ServiceId;
            if (viewModel.IsOk)
            {
                var cadToCadTranslation = viewModel.CadToCadTranslation;
                if (viewModel.RunWriterOnMemory)
                {
                    // Layout example: WorkingDirectory W and serviceId S give the folder
                    // W\0_S_on_memory, holding elybatch.prm, elybatch_log.xml and elybatch.log.
                    onMemoryWorkingDirectory = Path.Combine(cadToCadTranslation.WorkingDirectory, $"0_{serviceId}_on_memory");
                    onMemoryXmlLogPath = Path.Combine(onMemoryWorkingDirectory, "elybatch_log.xml");
                    onMemoryTextLogPath = Path.Combine(onMemoryWorkingDirectory, "elybatch.log");
                    solrevioParameterFilePath = Path.Combine(onMemoryWorkingDirectory, "elybatch.prm");
                    Directory.CreateDirectory(onMemoryWorkingDirectory);
                    File.WriteAllText(solrevioParameterFilePath,
                        cadToCadTranslation.CreateSolrevioParameterText(SolrevioConfiguration, true), Encoding.Default);
                    // Two fresh GUID names, passed comma-joined as "Identification" in the same
                    // form that RegisterMutex splits. MonitorMutex waits on the first to be
                    // released and tests the second for cancel.
                    var mutexIds = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
                    var additionalEnvironmentVariables = new Dictionary<string, string>
                    {
                        { "OutputDirPath", cadToCadTranslation.WorkingDirectory},
                        { "Identification", mutexIds[0] + "," + mutexIds[1] },
                        { "CadProcessId", Process.GetCurrentProcess().Id.ToString() }
                    };
                    // If enqueueing fails, no monitoring takes place and the method still reports
                    // on-memory mode and returns 0.
                    if (_jobScheduler.EnqueueJob(cadToCadTranslation.WorkingDirectory, "RunOnMemoryWriter", null, additionalEnvironmentVariables))
                    {
                        if (!MonitorMutex(mutexIds[0], mutexIds[1], _logger))
                            return 1;
                    }
                }
                // Set only after the OK path; on cancel outputCadId stays empty and isOnMemoryMode
                // false.
                outputCadId = cadToCadTranslation.ReaderCadId;
                isOnMemoryMode = viewModel.RunWriterOnMemory;
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Follows the on-memory writer handshake. It polls every 100 ms for the start mutex, 100 *
        /// (1000 / 100) = 1000 tries or about 100 s, and then requires the end mutex to exist
        /// already. It blocks until the start mutex is released, then tries the end mutex without
        /// waiting: acquiring it means its owner let go, which is read as cancel and gives false.
        /// True means start was released while end is still held.
        /// </summary>
        public static bool MonitorMutex(string startMutexId, string endMutexId, log4net.ILog logger = null)
        {
            if (_skipCheckingMutexForTestOnly)
                return true;

            // Wait for 100s until start mutex present
            const int csTick = 100;
            int counterTimeout = 100 * (1000 / csTick);
            System.Threading.Mutex mutexStart = null;
            // counterTimeout-- is tested before TryOpenExisting, so once the count runs out no
            // further open is tried and mutexStart stays null.
            while ((counterTimeout-- > 0) && !System.Threading.Mutex.TryOpenExisting(startMutexId, out mutexStart))
            {
                Thread.Sleep(csTick);
            }
            if (mutexStart == null)
            {
                logger?.Error("Failed to find mutex for starting writer");
                return false;
            }
            // monitor cancel mutex presence
            if (!System.Threading.Mutex.TryOpenExisting(endMutexId, out var mutexEnd))
            {
                logger?.Error("Failed to find mutex for monitoring cancel");
                return false;
            }
            // WaitOne on the start mutex has no timeout; if its owner exits without releasing, an
            // AbandonedMutexException is thrown and the catch returns false.
            try
            {
                // wait for start mutex release
                if (mutexStart.WaitOne())
                    mutexStart.ReleaseMutex();

                // check cancel mutex present
                if (mutexEnd.WaitOne(0))
                {
                    // The end mutex was acquired only to test it, so it is released again before
                    // cancel is reported.
                    mutexEnd.ReleaseMutex();
                    logger?.Error("Can get mutex for monitoring cancel");
                    return false;
                }
            }
            catch (Exception e)
            {
                logger?.Error(e.Message);
                return false;
            }
            finally
            {
                // Each handle is disposed in its own try so that a failure on one does not skip
                // the other.
                try
                {
                    mutexStart.Dispose();
                }
                catch { }
                try
                {
                    mutexEnd.Dispose();
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Enqueues a CadToCadResume job whose payload is an indented OnMemoryWriterResult holding
        /// the ENF path. The working directory is recomputed from sessionUuid after a forced
        /// preference reload.
        /// </summary>
        public bool EnfToCad(string enfFilePath, string sessionUuid)
        {
            var workingDirectory = GetPreference(true).GenerateNewWorkingDirectoryPath(sessionUuid);
            var writerResult = new OnMemoryWriterResult()
            {
                OutputEnfPath = enfFilePath
            };
            return _jobScheduler.EnqueueJob(workingDirectory, "CadToCadResume", JsonConvert.SerializeObject(writerResult, Formatting.Indented));
        }

        /// <summary>
        /// バージョン番号の文字列を比較する。
        /// </summary>
        private int CompareVersionString(string valL, string valR)
        {
            // "null" is considered as minimum
            if (string.IsNullOrEmpty(valL) && string.IsNullOrEmpty(valR))
                return 0;
            // An empty value counts below any non-empty one, and two empty values are equal.
            if (string.IsNullOrEmpty(valL))
                return -1;
            if (string.IsNullOrEmpty(valR))
                return 1;

            // The shorter array is padded with nulls, and any part that does not parse as an
            // integer counts as 0. Example: "19.0.1" against "19.0" pads the right side to three
            // parts, its null becomes 0, and 1 > 0 gives 1; "19.a" equals "19.0".
            var normLeft = valL.Split('.');
            var normRight = valR.Split('.');
            if (normLeft.Length > normRight.Length)
                Array.Resize(ref normRight, normLeft.Length);
            else if (normRight.Length > normLeft.Length)
                Array.Resize(ref normLeft, normRight.Length);

            for (int i = 0; i < normLeft.Length; i++)
            {
                if (!int.TryParse(normLeft[i], out var l)) l = 0;
                if (!int.TryParse(normRight[i], out var r)) r = 0;
                if (l > r) return 1;
                else if (r > l) return -1;
            }
            return 0;
        }

        /// <summary>
        /// CADdoctor本体側の実行ファイルを取得する。
        /// </summary>
        private bool GetEditorExePath(out string exePath)
        {
            // The ELY_EDITOR_EXTERNAL_PATH variable wins without any existence check. Otherwise
            // each subkey under the Installations key in HKLM is read, and the entry with an
            // existing ExecutablePath and the highest Version, then ProductVersion, is kept. The
            // method returns false and logs an error when nothing is found.
            exePath = null;

            // get input file
            var editor = System.Environment.GetEnvironmentVariable("ELY_EDITOR_EXTERNAL_PATH");
            if (!string.IsNullOrEmpty(editor))
            {
                exePath = editor;
                return true;
            }

            // read from registry
            var sSubKey = $"SOFTWARE\\{GetPreference().Company}\\CADdoctor\\Installations";
            using (var regRoot = Registry.LocalMachine.OpenSubKey(sSubKey))
            {
                if (regRoot == null)
                    return false;

                string resVer = null, resProdVer = null;
                // 複数バージョンがInstallされているなら、比較して最新版を使用する。
                // 値がとれない時もダミーで0を入れているので比較してくれる
                foreach (var name in regRoot.GetSubKeyNames())
                {
                    using (var regInst = regRoot.OpenSubKey(name))
                    {
                        if (regInst == null)
                            continue;
                        if (!(regInst.GetValue("ExecutablePath") is string pathToFileApplicationExe)) continue;
                        if (!File.Exists(pathToFileApplicationExe))
                        {
                            _logger.Info(pathToFileApplicationExe + " is not found");
                            continue;
                        }
                        string curVer = null, curProdVer = null;
                        // 数値か数値+ドットのみで成り立っている想定
                        var regNumberWithDot = new Regex("(\\d+\\.?)+");
                        if (regInst.GetValue("Version") is string ver)
                        {
                            var mcc = regNumberWithDot.Matches(ver);
                            if (mcc.Count > 0)
                                curVer = mcc[0].Value;
                        }
                        if (regInst.GetValue("ProductVersion") is string prodver)
                        {
                            // ProductVersionは"19.0.0.0"とかが格納されている。
                            // ここから先頭の"19.0.0.0"の部分だけ取り出す。
                            var mcc = regNumberWithDot.Matches(prodver);
                            if (mcc.Count > 0)
                                curProdVer = mcc[0].Value;
                        }
                        // 取り出した値が数値か数値をドットでつないだもののみならcompareVersionStringに投げる
                        if (exePath == null)
                        {
                            // The first installation with an existing executable becomes the
                            // starting candidate.
                            exePath = pathToFileApplicationExe;
                            resVer = curVer;
                            resProdVer = curProdVer;
                            continue;
                        }
                        // A later installation replaces the candidate when its Version is higher,
                        // or equal with a higher ProductVersion; a full tie keeps the earlier one.
                        // E.g. 19.0 with 19.0.1 beats 19.0 with 19.0.0.
                        var cmpRes = CompareVersionString(curVer, resVer);
                        if (cmpRes < 0)
                            continue;
                        if (cmpRes > 0 || CompareVersionString(curProdVer, resProdVer) > 0)
                        {
                            exePath = pathToFileApplicationExe;
                            resVer = curVer;
                            resProdVer = curProdVer;
                        }
                    }
                }
            }
            if (exePath == null)
                _logger.Error("Failed to get Editor Path");
            return exePath != null;
        }

        /// <summary>
        /// Starts the editor with the ENF path as one quoted argument and does not wait for it.
        /// When no editor is found a message is shown; when the start fails, false is returned
        /// silently. Disposing the Process only releases its handle, so the editor keeps running.
        /// </summary>
        public bool OpenEnfInEditor(string enfFilePath)
        {
            if (!GetEditorExePath(out var editorExePath) || !File.Exists(editorExePath))
            {
                ShowMessage(GetMessage(NgxConnectorMessage.MessageFailedToFindEditor));
                return false;
            }

            _logger.InfoFormat("Editor file path : {0}", editorExePath);
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = editorExePath;
                    proc.StartInfo.Arguments = "\"" + enfFilePath + "\"";
                    proc.Start();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts either a service ID or a system name with version. When the string parses and
        /// maps to a CAD ID, the writer or reader service for that ID is returned, which may be
        /// null; otherwise the input is returned unchanged as a service ID.
        /// </summary>
        private string TrySystemNameWithVersionToServiceId(string serviceIdOrSystemNameWithVersion, bool isWriter)
        {
            var serviceId = serviceIdOrSystemNameWithVersion;
            var systemName = SourceSystemName.ParseSystemNameAndVersion(serviceIdOrSystemNameWithVersion);
            if (systemName != null)
            {
                var cadId = CadId.SystemNameToCadId(systemName);
                if (cadId != null)
                {
                    if (isWriter)
                        serviceId = SolrevioConfiguration.FindWriterServiceByCadId(cadId);
                    else
                        serviceId = SolrevioConfiguration.FindReaderServiceByCadId(cadId);
                }
            }
            return serviceId;
        }

        /// <summary>
        /// Enqueues a progress update in the session's working directory. The job name depends on
        /// isWriter, and the payload is the service ID and progress as JSON.
        /// </summary>
        public bool NotifyProgress(string sessionUuid, string serviceIdOrSystemNameWithVersion, int progress, bool isWriter)
        {
            var preference = GetPreference();
            var serviceId = TrySystemNameWithVersionToServiceId(serviceIdOrSystemNameWithVersion, isWriter);

            var progressInfo = new ProgressInfo
            {
                ServiceId = serviceId,
                Progress = progress
            };
            var workingDirectory = preference.GenerateNewWorkingDirectoryPath(sessionUuid);
            var jobName = isWriter ? "UpdateOnMemoryWriterProgress" : "UpdateOnMemoryReaderProgress";
            return _jobScheduler.EnqueueJob(workingDirectory, jobName, JsonConvert.SerializeObject(progressInfo));
        }

        /// <summary>
        /// Both directions serialize an OnMemoryReaderResult; IsSucceeded is the negation of
        /// isError, and the job name depends on isWriter.
        /// </summary>
        public bool NotifyTermination(string sessionUuid, string serviceId, bool isError, bool isWriter, string message)
        {
            var workingDirectory = GetPreference().GenerateNewWorkingDirectoryPath(sessionUuid);
            var readerResult = new OnMemoryReaderResult()
            {
                Message = message,
                IsSucceeded = !isError,
                ServiceId = serviceId
            };
            var jobName = isWriter ? "NotifyOnMemoryWriterTermination" : "NotifyOnMemoryReaderTermination";
            return _jobScheduler.EnqueueJob(workingDirectory, jobName, JsonConvert.SerializeObject(readerResult, Formatting.Indented));
        }

        /// <summary>
        /// Builds a size-rolling log4net appender for cad_plugin.log in the preference's log
        /// directory. The file rolls at 10 MB and keeps up to 10 backups, so at most 11 files of
        /// about 10 MB each exist. MinimalLock opens the file only for each write, so other
        /// processes can share it. log4net applies layout and appender properties only when
        /// ActivateOptions runs, so both calls follow the property setup.
        /// </summary>
        public IAppender GetLogAppender()
        {
            var layout = new PatternLayout
            {
                ConversionPattern = "%date [%-5level] %method - %message%newline",
            };
            layout.ActivateOptions();
            var rollingFileAppender = new RollingFileAppender
            {
                File = Path.Combine(LogDirectory, "cad_plugin.log"),
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 10,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock(),
                RollingStyle = RollingFileAppender.RollingMode.Size,
            };
            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        public Level GetLogLevel()
        {
            return GetPreference().LogLevel;
        }

        public static string LogDirectory
        {
            get { return GetPreference().LogDirectory; }
        }

        /// <summary>
        /// ファイルを取り込む(Import)。
        /// </summary>
        public bool Import(string systemNameWithVersion, bool ignoreOnMemory)
        {
            // Forces a reload so that the import uses current settings; the reader service and
            // configuration come from the system name.
            var preference = GetPreference(true);
            var option = ParseSystemName(systemNameWithVersion, false, preference);
            // The view model receives this delegate, which runs the file-system import through
            // ImportImpl; ImportImpl's out values are discarded here.
            var viewModel = new OpenTypeSelectionViewModel(() =>
            {
                Dictionary<string, string> elybatchConfig = null;
                preference.CadConfigurationListList.ForEach((list) =>
                {
                    // The loop never breaks, so when several configurations share the version the
                    // last one's reader settings win. Without a ConfigurationCad nothing matches
                    // and ElybatchConfig stays null.
                    if (list.CadId == option.CadId)
                    {
                        foreach (var config in list.ConfigurationList)
                        {
                            if (option.ConfigurationCad != null && config.CadVersion == option.ConfigurationCad.CadVersion)
                            {
                                elybatchConfig = config.GetElybatchConfig("reader");
                            }
                        }
                    }
                });
                string sessionUuid;
                string inputFilePath;
                bool isOnMemoryMode;
                string onMemoryOutputDirectory;
                return ImportImpl(option.ServiceId, new Solrevio.Model.CadConfiguration
                {
                    CadInstallationDirectory = option.ConfigurationCad != null ? option.ConfigurationCad.CadInstallDir : "",
                    CadVersion = option.ConfigurationCad != null ? option.ConfigurationCad.CadVersion : "",
                    ElybatchConfig = elybatchConfig,
                }, preference, ignoreOnMemory, out sessionUuid, out inputFilePath, out isOnMemoryMode, out onMemoryOutputDirectory);
            },
                new PreferenceViewModel(preference, false),
                option.CadId);

            // With the developer menu on, a type-selection window lets the user choose; otherwise
            // the file-system import command runs directly. Either way the result is the view
            // model's IsSucceeded.
            if (preference.IsDevMenuEnabled)
            {
                var window = new OpenTypeSelectionWindow() { DataContext = viewModel};
                viewModel.Window = window;
                viewModel.RequestClose += (a, c) => window.Close();
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                window.Topmost = true;
                _ = window.ShowDialog();
                window.Topmost = false;
            }
            else
            {
                viewModel.ImportFromFileSystemCommandViewModel.Command.Execute(null);
            }

            return viewModel.IsSucceeded;
        }

        /// <summary>
        /// A recorded previous CAD ID wins over the configured default; a null or empty previous
        /// value falls back, e.g. previous "" and default "X" give "X".
        /// </summary>
        private string GetDefaultTranslationCadId(Preference preference, TranslationConfiguration translationConfiguration, bool isImport)
        {
            var curCadId = isImport ? preference.ApplicationConfiguration.DefaultImportCadId : preference.ApplicationConfiguration.DefaultExportCadId;
            var preCadId = isImport ? translationConfiguration.PreviousImportCadId : translationConfiguration.PreviousExportCadId;

            return string.IsNullOrEmpty(preCadId) ? curCadId : preCadId;
        }

        /// <summary>
        /// Runs a reader import. When the service's guessed CAD ID is not "195", it shows an open
        /// dialog and then asks for an output folder. For "195" it reads the input type and path
        /// from TranslationConfiguration without any dialog. It returns false only when the chosen
        /// type has no available configuration; cancelling a dialog returns true.
        /// </summary>
        public bool ImportImpl(string serviceId, Solrevio.Model.CadConfiguration cadConfiguration, Preference preference, bool ignoreOnMemory,
            out string sessionUuid, out string inputFilePath, out bool onMemoryMode, out string onMemoryOutputDirectory)
        {
            inputFilePath = "";
            onMemoryMode = false;
            onMemoryOutputDirectory = "";

            var component = new SolrevioComponent(serviceId, preference.SolrevioConfiguration)
            {
                CadConfiguration = cadConfiguration
            };

            var viewModel = new OpenViewModel(component, preference, _userInteraction, _jobScheduler);
            // ignoreOnMemory turns RunReaderOnMemory off, whatever the view model chose.
            if (ignoreOnMemory)
                viewModel.RunReaderOnMemory = false;
            sessionUuid = viewModel.SessionUuid;

            var inputFileViewModel = viewModel.InputFileAndFileTypeViewModel;

            if(preference.SolrevioConfiguration.GuessCadIdByServiceId(serviceId) != "195")
            {
                var translationConfig = TranslationConfiguration.Load(false);
                // The last import destination becomes the default output folder; without one, the
                // input file's folder is used.
                viewModel.OutputDirectory = translationConfig.ImportDestinationDirectoryHistory.GetLast() ?? viewModel.InputFileAndFileTypeViewModel.Directory;

                CommonOpenFileDialog dialog = new CommonOpenFileDialog
                {
                    InitialDirectory = inputFileViewModel.Directory,
                    DefaultFileName = inputFileViewModel.FileName,
                    AddToMostRecentlyUsedList = true
                };

                var defaultTranslationCadId =
                    GetDefaultTranslationCadId(preference, translationConfig, true);
                var fileTypeList = inputFileViewModel.GetFileTypeListForSelectionDialog(defaultTranslationCadId);
                fileTypeList.ForEach(fileType => { dialog.Filters.Add(new CommonFileDialogFilter(fileType.DisplayName, string.Join(",", fileType.ExtensionList))); });

                var optionButton = new Microsoft.WindowsAPICodePack.Dialogs.Controls.CommonFileDialogButton(Elysium.ApplicationBase.Properties.Resources.TranslationOption + "...");
                optionButton.Click += (s, e) => { viewModel.OptionCommandViewModel.Command.Execute(null); };
                dialog.Controls.Add(optionButton);

                dialog.FileTypeChanged += (s, e) =>
                {
                    // 1-based index, matching the order in which the filters were added from
                    // fileTypeList.
                    FileType fileType = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                    if (fileType != null)
                    {
                        inputFileViewModel.SetFileTypeByCadId(fileType.CadId, null);
                    }
                };

                var result = dialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    viewModel.InputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(dialog.FileName);
                    viewModel.InputFileAndFileTypeViewModel.FileName = Path.GetFileName(dialog.FileName);
                    inputFilePath = dialog.FileName;
                    if (!ConfirmCadConfiguration(viewModel.InputFileAndFileTypeViewModel.SelectedFileType.CadId, preference))
                        return false;
                    onMemoryMode = viewModel.RunReaderOnMemory;
                    onMemoryOutputDirectory = "";
                    // Folder selection is skipped in on-memory mode, except for "109", which asks
                    // even then. When skipped, onMemoryOutputDirectory stays empty and
                    // OutputDirectory keeps its default.
                    if (!onMemoryMode || preference.SolrevioConfiguration.GuessCadIdByServiceId(serviceId) == "109")
                    {
                        while (true)
                        {
                            // Cancelling the folder dialog returns true with inputFilePath already
                            // set and nothing executed; declining a non-empty folder asks again.
                            if (!_userInteraction.SelectDirectory(viewModel.OutputDirectory, path =>
                            {
                                viewModel.OutputDirectory = path;
                            }, Properties.Resources.MessageSelectImportDirectory))
                                return true;

                            var outputDirectory = viewModel.OutputDirectory;
                            if (outputDirectory != null && Directory.Exists(outputDirectory) &&
                                (Directory.GetFiles(outputDirectory).Any() || Directory.GetDirectories(outputDirectory).Any()))
                            {
                                var confirmMessage = string.Format(Properties.Resources.MessageConfirmImportingToNotEmptyDirectory, outputDirectory);
                                if (!_userInteraction.Confirm(confirmMessage, preference.ProductName))
                                    continue;
                            }
                            onMemoryOutputDirectory = viewModel.OutputDirectory;
                            break;
                        }
                    }
                    // The configuration is reloaded right before Add and Save, so the history
                    // update starts from the stored state.
                    translationConfig = TranslationConfiguration.Load(false);
                    translationConfig.ImportDestinationDirectoryHistory.Add(viewModel.OutputDirectory);
                    translationConfig.Save(false);
                    viewModel.OkCommandViewModel.Command.Execute(null);
                }
                else
                {
                    if (result == CommonFileDialogResult.Cancel)
                        viewModel.CancelCommandViewModel.Command.Execute(null);
                }
            }
            else
            {
                // Dialog-free branch for "195": input type and path come from
                // TranslationConfiguration, the output folder is empty, and OK runs without
                // asking.
                var translationConfig = TranslationConfiguration.Load(true);
                inputFileViewModel.SetFileTypeByCadId(translationConfig.InputFileCadIdForUILessMode, null);
                inputFileViewModel.SelectConfigurationCad();

                inputFilePath = translationConfig.InputFilePathForUILessMode;
                inputFileViewModel.Directory = Path.GetDirectoryName(inputFilePath);
                inputFileViewModel.FileName = Path.GetFileName(inputFilePath);

                viewModel.OutputDirectory = "";

                if (!ConfirmCadConfiguration(viewModel.InputFileAndFileTypeViewModel.SelectedFileType.CadId,
                    preference))
                    return false;

                viewModel.OkCommandViewModel.Command.Execute(null);
                // Here onMemoryMode is read after OK runs, whereas the dialog branch reads it
                // before.
                onMemoryMode = viewModel.RunReaderOnMemory;
            }
            return true;
        }

        /// <summary>
        /// Opens the scenario flow for the MCX top component. The system name gives the CAD ID and
        /// version, and IsOnMemoryMode decides writer on-memory mode. A non-empty processName adds
        /// the serialized CadPluginInfo under "CadPluginInfo".
        /// </summary>
        public bool RunScenario(string mcxFilePath, string systemNameWithVersion, string additionalArgument, string processName, string processId)
        {
            var mcxDocument = LoadMcx(mcxFilePath);
            var systemName = SourceSystemName.ParseSystemNameAndVersion(systemNameWithVersion);
            var cadId = CadId.SystemNameToCadId(systemName);
            var version = systemName.ElVersion;

            var topFilePath = GetTopFilePath(mcxDocument.TopComponentFilePath, cadId, mcxDocument.TopComponent.ComponentName);
            var additionalParam = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(processName))
            {
                CadPluginInfo cadPluginInfo = new CadPluginInfo() { ProcessName = processName, ProcessId = processId };
                additionalParam.Add("CadPluginInfo", cadPluginInfo.Serialize());
            }
            RunScenarioOption runScenarioOption = new RunScenarioOption(topFilePath, null, null, null, null, additionalArgument, null, null, additionalParam, false, null, null, null);
            return RunScenarioImpl(runScenarioOption, false, IsOnMemoryMode(systemNameWithVersion, true), cadId, version, false);
        }

        /// <summary>
        /// The MutexReleaser releases the mutexes registered under mutexId once the scenario
        /// command returns or throws.
        /// </summary>
        public int ExecuteRunScenarioCommand(SolrevioProcOption option, string mutexId)
        {
            using (new MutexReleaser(mutexId))
            {
                return ExecuteRunScenarioCommandImpl(option);
            }
        }

        /// <summary>
        /// Maps command-line style options onto a RunScenarioOption and returns 0 when
        /// RunScenarioImpl returns true, else 1.
        /// </summary>
        private int ExecuteRunScenarioCommandImpl(SolrevioProcOption option)
        {
            string inputFile = null;
            if(!string.IsNullOrEmpty(option.TargetPathList) && File.Exists(option.TargetPathList))
            {
                var lines = File.ReadAllLines(option.TargetPathList);
                // Only the second line of the target list file is used; a file with fewer than two
                // lines leaves inputFile null.
                if(lines.Length > 1)
                {
                    inputFile = lines[1];
                }
            }
            var inputFilePath = option.InputPath;
            // InputPath takes priority over TargetPath. Surrounding double quotes are trimmed, so
            // "C:\m x.prt" written with quotes becomes C:\m x.prt.
            if (string.IsNullOrEmpty(inputFilePath)&& !string.IsNullOrEmpty(option.TargetPath))
            {
                inputFilePath = option.TargetPath;
            }
            if(!string.IsNullOrEmpty(inputFilePath))
            {
                inputFilePath = inputFilePath.Trim('\"');
            }

            Dictionary<string, string> additionalParam = new Dictionary<string, string>();
            // InspectorInfo is added when either value is given; a missing one becomes an empty
            // string, and quotes are trimmed from both.
            if (option.DsInspectCadView != null || option.DsInspectServer != null)
            {
                InspectorInfo inspectorInfo = new InspectorInfo { Cadview = (option.DsInspectCadView ?? "").Trim('"'), Server = (option.DsInspectServer ?? "").Trim('"')};
                additionalParam.Add("InspectorInfo", inspectorInfo.Serialize());
            }


            var runScenarioOption =
                new RunScenarioOption(inputFilePath, inputFile, option.ScenarioPath, option.ScenarioParameterSet,
                    option.ScenarioLabel, option.AdditionalArgs, option.OutputDirPath, option.OutputFilePath, additionalParam, option.HidePresetValues, option.WorkingDirectory,
                    option.InputFileCadId, option.OutputFileCadId);
            // A ParentProcessId that does not parse as an integer becomes -1.
            return RunScenarioImpl(runScenarioOption, option.UILessMode, false, null, null, true, option.DryRun, option.OutputArgumentFilePath,
                int.TryParse(option.ParentProcessId, out var parentProcessId) ? parentProcessId : -1) ? 0 : 1;
        }

        private string GetTopFilePath(string originalPath, string cadId, string topCompName)
        {
            var topFilePath = !string.IsNullOrEmpty(originalPath) ? originalPath : topCompName;
            try
            {
                if (cadId == "104")
                {
                    if(originalPath.Contains("wtws://"))
                        topFilePath = topFilePath.Substring(originalPath.LastIndexOf("/") + 1);
                    else if (Path.IsPathRooted(originalPath))
                        topFilePath = FindLatestCreoFile(originalPath);
                    else
                        topFilePath = Path.GetFileName(originalPath);
                }
                else if (cadId == "114" && originalPath.StartsWith("%UGMGR"))
                {
                    topFilePath = topCompName;
                }
                var fileName = Path.GetFileName(topFilePath);
            }
            catch (Exception exception)
            {
                _logger.DebugFormat("Exception in handling topFilePath: {0}", topFilePath);
                _logger.Warn(exception.Message);
                topFilePath = topCompName;
            }
            return topFilePath;
        }

        /// <summary>
        /// The MutexReleaser releases the mutexes registered under mutexId once the dialog flow
        /// returns or throws.
        /// </summary>
        public bool ImportDialog(string cadId, string componentModule, string outputJson, string inputFilePath, int fileTypeIndex, string initialDirPath, string mutexId = null)
        {
            using (new MutexReleaser(mutexId))
            {
                return ImportDialogImpl(cadId, componentModule, outputJson, inputFilePath, fileTypeIndex, initialDirPath);
            }
        }

        /// <summary>
        /// Shows the dialog with a hidden top-most owner form, as in
        /// InvokeSaveAsViewModelOkCommand; an exception is displayed and reported as Cancel, and
        /// the caller decides whether to retry.
        /// </summary>
        private CommonFileDialogResult ShowDialogWithTopMost(CommonFileDialog dialog)
        {
            using (Form form = new Form())
            {
                form.TopMost = true;
                form.ShowIcon = false;
                dialog.DialogOpening += (s, e) => { form.TopMost = false; };
                try
                {
                    return dialog.ShowDialog(form.Handle);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                    return CommonFileDialogResult.Cancel;
                }
            }
        }

        /// <summary>
        /// Lets the user pick input files, or takes inputFilePath without a dialog, and decides the
        /// writer CAD ID. It saves the translation options to a .prm beside outputJson and writes a
        /// TranslationInterface JSON for the input side. cadId may list allowed IDs separated by
        /// commas, and fileTypeIndex refers to the unfiltered type list.
        /// </summary>
        private bool ImportDialogImpl(string cadId, string componentModule, string outputJson, string inputFilePath, int fileTypeIndex, string initialDirPath)
        {
            // A null cadId means no restriction; "A,B" allows only those two IDs.
            string[] cadIds = cadId?.Split(new char[] { ',' });
            var preference = GetPreference();
            if (preference.SolrevioModuleDirectory != componentModule)
                preference = Preference.Load(ConfigSetting, componentModule, null, null, _appName, _appVersion);

            // The reader-side option comes from the system name "Enf"; its CAD ID and
            // configuration set up the component in the delegate below.
            var option = ParseSystemName("Enf", false, preference);

            var viewModel = new OpenTypeSelectionViewModel(() =>
            {
                Dictionary<string, string> elybatchConfig = null;
                preference.CadConfigurationListList.ForEach((list) =>
                {
                    if (list.CadId == option.CadId)
                    {
                        foreach (var config in list.ConfigurationList)
                        {
                            if (config.CadVersion == option.ConfigurationCad.CadVersion)
                            {
                                elybatchConfig = config.GetElybatchConfig("reader");
                            }
                        }
                    }
                });
                var component = new SolrevioComponent(option.ServiceId, preference.SolrevioConfiguration)
                {
                    CadConfiguration = new Solrevio.Model.CadConfiguration
                    {
                        CadInstallationDirectory = option.ConfigurationCad != null ? option.ConfigurationCad.CadInstallDir : "",
                        CadVersion = option.ConfigurationCad != null ? option.ConfigurationCad.CadVersion : "",
                        ElybatchConfig = elybatchConfig,
                    }
                };

                var vm = new OpenViewModel(component, preference, _userInteraction, _jobScheduler);

                var inputFileViewModel = vm.InputFileAndFileTypeViewModel;
                var translationConfig = Model.TranslationConfiguration.Load(false);
                vm.OutputDirectory = translationConfig.ImportDestinationDirectoryHistory.GetLast() ?? vm.InputFileAndFileTypeViewModel.Directory;

                CommonOpenFileDialog dialog = new CommonOpenFileDialog
                {
                    InitialDirectory = initialDirPath ?? inputFileViewModel.Directory,
                    DefaultFileName = inputFileViewModel.FileName,
                    AddToMostRecentlyUsedList = true,
                    EnsurePathExists = true,
                    Multiselect = true
                };

                var defaultTranslationCadId =
                    GetDefaultTranslationCadId(preference, translationConfig, true);
                var noFiltFileTypeList = inputFileViewModel.GetFileTypeListForSelectionDialog(null);
                var fileTypeList = inputFileViewModel.GetFileTypeListForSelectionDialog(defaultTranslationCadId);
                // Types not listed in cadIds are removed from the filter list.
                if (cadIds != null)
                    fileTypeList.RemoveAll(fileType => Array.FindIndex(cadIds, id => id == fileType.CadId) < 0);
                // fileTypeIndex points into the unfiltered list and moves that type to the front
                // if it survived filtering. Example: unfiltered [A, B, C] and filtered [C, A];
                // index 0 gives [A, C], while index 1 (B, filtered out) leaves [C, A].
                if (fileTypeIndex >= 0 && fileTypeIndex < noFiltFileTypeList.Count)
                {
                    var ft = noFiltFileTypeList[fileTypeIndex];
                    if (fileTypeList.Remove(ft))
                        fileTypeList.Insert(0, ft);
                }

                fileTypeList.ForEach(fileType => { dialog.Filters.Add(new CommonFileDialogFilter(fileType.DisplayName, string.Join(",", fileType.ExtensionList))); });

                var optionButton = new Microsoft.WindowsAPICodePack.Dialogs.Controls.CommonFileDialogButton(Elysium.ApplicationBase.Properties.Resources.TranslationOption + "...");
                optionButton.Click += (s, e) => { vm.OptionCommandViewModel.Command.Execute(null); };
                dialog.Controls.Add(optionButton);

                dialog.FileTypeChanged += (s, e) =>
                {
                    FileType fileType = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                    if (fileType != null)
                    {
                        inputFileViewModel.SetFileTypeByCadId(fileType.CadId, null);
                        // The option button is hidden for "100" and for IDs in
                        // DisableTranslationOptionCadIdList, and multi-select stays on only for
                        // MultipleSelectableCadIds.
                        optionButton.Visible = fileType.CadId != "100" && !preference.ApplicationConfiguration.DisableTranslationOptionCadIdList.Contains(fileType.CadId);
                        dialog.Multiselect = MultipleSelectableCadIds.Contains(fileType.CadId);

                        // リセットしなければ遅延で適用されない
                        dialog.ResetUserSelections();

                        // The file name box is emptied after the type change.
                        var accessor = new FileDialogSelectionAccessor(dialog);
                        accessor.SetFileName("");
                    }
                };

                dialog.SelectionChanged += (sender, e) =>
                {
                    // 選択が決められない
                    var accessor = new FileDialogSelectionAccessor(dialog);
                    var fileNames = accessor.GetFileNames();
                    // When more than one file is selected while multi-select is off, only the
                    // first stays selected.
                    if (fileNames.Length > 1 && !dialog.Multiselect)
                    {
                        accessor.SetFileName(fileNames.First());
                    }
                };

                // The temporary translation configuration file is removed before the dialog and
                // again when this block is left.
                using (new RemoveTempTranslationConfigFile())
                {
                    var result = CommonFileDialogResult.Ok;
                    if (inputFilePath == null)
                    {
                        // モデル選択ダイアログ表示
                        result = ShowDialogWithTopMost(dialog);
                    }

                    // With inputFilePath given, result stays Ok and no dialog appears.
                    if (result == CommonFileDialogResult.Ok)
                    {
                        // The parameter file sits beside outputJson with the extension .prm, e.g.
                        // C:\t\job.json gives C:\t\job.prm.
                        var outputFilePathForParam = Path.Combine(Path.GetDirectoryName(outputJson), Path.GetFileNameWithoutExtension(outputJson) + ".prm");

                        string writerCadId = "100";
                        FileType ft = null;
                        if (inputFilePath != null)
                        {
                            var guessedCadIdList = SolrevioConfiguration.GuessCadIdListByFile(inputFilePath);
                            // Unlike Convert, an ID also counts when the controller setting lists
                            // a writer service for it, and IDs in SkipInstallCheckCadIdList count
                            // as installed without the adapter check. Only the 104/171 versus
                            // 114/172 check applies here, not the 164 one.
                            var cadIdListWithWriter = guessedCadIdList.Where(id => SolrevioConfiguration.FindWriterServiceByCadId(id) != null
                            || SolrevioConfiguration.FindServiceInControllerSetting(true, id) != null).ToList();
                            var installedFileTypeList = FileType.CreateInputFileTypeList(SolrevioConfiguration).FindAll(fileType =>
                            {
                                return SolrevioConfiguration.IsWriterAdapterComponentInstalled(preference.SolrevioModuleDirectory, fileType.CadId)
                                    || preference.ApplicationConfiguration.SkipInstallCheckCadIdList.Contains(fileType.CadId);
                            });
                            var installedAndRelated = cadIdListWithWriter.FindAll(id => installedFileTypeList.Any(fileType => fileType.CadId == id));

                            // Creo vs NX
                            if (installedAndRelated.Any(id => id == "104" || id == "171")
                                && installedAndRelated.Any(id => id == "114" || id == "172"))
                            {
                                _logger.Info("Creo or NX");
                                try
                                {
                                    if (InstallerHelper.Nx.IsNxFile(inputFilePath))
                                    {
                                        _logger.Info("Input file is NX format");
                                        installedAndRelated.RemoveAll(id => id == "104" || id == "171");
                                    }
                                    else
                                    {
                                        _logger.Info("Input file is NOT NX format");
                                        installedAndRelated.RemoveAll(id => id == "114" || id == "172");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Warn(ex);
                                }
                            }

                            if (!installedAndRelated.Any() || Path.GetExtension(inputFilePath) == ".txt")
                            {
                                if (InstallerHelper.V6.Is3DEXFile(inputFilePath))
                                {
                                    installedAndRelated = new List<string>() { "195", "179" }.FindAll(id => installedFileTypeList.Any(fileType => fileType.CadId == id));
                                }
                            }

                            // Intersect yields IDs in cadIds order, so the caller's order decides
                            // the writer, e.g. cadIds [B, A] with candidates [A, B] gives [B, A].
                            if (cadIds != null)
                                installedAndRelated = cadIds.Intersect(installedAndRelated).ToList();

                            // "100" counts only when the caller's list allows it or there is no
                            // list.
                            var isGuessedTopAsm = guessedCadIdList.Any() && guessedCadIdList[0] == "100" && (cadIds == null || cadIds.Contains("100"));

                            if (installedAndRelated.Any() || isGuessedTopAsm)
                            {
                                if (isGuessedTopAsm)
                                    writerCadId = "100";
                                else
                                {
                                    writerCadId = installedAndRelated[0];

                                    // stand-alone adaptor
                                    // When both of standalone and conventional adaptor are found and the setting "use standalone adaptor" is on
                                    // select standalone adaptor to convert
                                    foreach (var checkCadId in installedAndRelated)
                                    {
                                        var cadConfigurationList = preference.FindCadConfigurationListByCadId(checkCadId);
                                        if (cadConfigurationList is { UseStandaloneAdapter: true })
                                        {
                                            var standaloneCadId = preference.SolrevioConfiguration.FindStandaloneCadId(checkCadId);
                                            if (installedAndRelated.Contains(standaloneCadId))
                                            {
                                                writerCadId = standaloneCadId;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a usable writer, false is returned and no JSON is
                                // written.
                                return false;
                            }
                        }
                        else
                        {
                            // Dialog path: the writer is the type of the selected filter (1-based
                            // index).
                            ft = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                            writerCadId = ft.CadId;
                        }

                        // Options are set for the writer to "100" and loaded before any
                        // internal-type parameters are added, then saved as a whole.
                        vm.OptionViewModel.SetToFromCadId(writerCadId, "100", vm.InputFileAndFileTypeViewModel);
                        vm.OptionViewModel.LoadOptionData(false, true);
                        // Multiple selections are joined with "|", e.g. a.x and b.x give
                        // "a.x|b.x".
                        var filePath = inputFilePath ?? string.Join("|", dialog.FileNames);
                        // Only "175" probes internal types; with a restriction, the IDs found are
                        // trimmed to cadIds.
                        if (GetInternalFileType(filePath, writerCadId, out var internalCadIds) && internalCadIds?.Count > 0)
                        {
                            if (cadIds != null)
                                internalCadIds.RemoveAll(id => !cadIds.Contains(id));
                            vm.OptionViewModel.SetConvertInternalComponentParameter(writerCadId, internalCadIds);
                            vm.OptionViewModel.UpdateParameterText();
                        }
                        vm.OptionViewModel.SaveOptionFile(outputFilePathForParam);

                        var translationInfo = new TranslationInterface
                        {
                            InputFilePath = filePath,
                            SolrevioParameterFile = outputFilePathForParam,
                            ComponentModule = componentModule,
                            WriterCadId = writerCadId,
                        };
                        // With a given input path, the version is "any" unless a configuration
                        // list exists for the writer, in which case its PrimaryCadVersion is used.
                        if (inputFilePath != null)
                        {
                            translationInfo.WriterCadVersion = "any";
                            var cadConfigurationList = preference.CadConfigurationListList.Find((list) =>
                            {
                                return list.CadId == writerCadId;
                            });
                            if (cadConfigurationList != null)
                                translationInfo.WriterCadVersion = cadConfigurationList.PrimaryCadVersion;
                        }
                        else
                        {
                            // Dialog path: the selected configuration's version, or "any" when
                            // nothing is selected or it is a single dummy version.
                            translationInfo.WriterCadVersion = vm.InputFileAndFileTypeViewModel.SelectedConfigurationCad == null || vm.InputFileAndFileTypeViewModel.SelectedConfigurationCad.IsSingleDummyCadVersion ? "any" : vm.InputFileAndFileTypeViewModel.SelectedConfigurationCad.CadVersion;
                        }

                        // Stored as an index into the unfiltered list, the same meaning as the
                        // fileTypeIndex parameter, so it can be passed back in.
                        if (ft != null)
                            translationInfo.FileTypeIndex = noFiltFileTypeList.IndexOf(ft);

                        // A fresh session ID gives a new working directory for the result and
                        // progress files; ConvertFromJson later takes its result directory from
                        // ProgressFilePath.
                        var workingDirectory = preference.GenerateNewWorkingDirectoryPath(Job.GenerateSessionId());
                        translationInfo.OutputResultPath = Path.Combine(workingDirectory, "cad_to_cad_result.json");
                        translationInfo.ProgressFilePath = Path.Combine(workingDirectory, "progress_info_list.json");

                        var json = JsonConvert.SerializeObject(translationInfo, Formatting.Indented);
                        try
                        {
                            // FileMode.Create truncates an existing file, and FileShare.None keeps
                            // other openers out while writing; any error returns false.
                            using (FileStream fileStream = new FileStream(outputJson, FileMode.Create,
                                FileAccess.Write, FileShare.None))
                            {
                                using (StreamWriter sw = new StreamWriter(fileStream))
                                {
                                    sw.WriteLine(json);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            return false;
                        }
                        return true;
                    }
                    return false;
                }
            },
                    new PreferenceViewModel(preference, false),
                    option.CadId);

            // リリース版ではこの分岐を使わないようにする
            if (preference.IsDevMenuEnabled)    // Dev         
            {
                var window = new OpenTypeSelectionWindow(){DataContext = viewModel};
                viewModel.Window = window;
                viewModel.RequestClose += (a, c) => window.Close();
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                window.Topmost = true;
                _ = window.ShowDialog();
                window.Topmost = false;
            }
            else    //Release         
            {
                viewModel.ImportFromFileSystemCommandViewModel.Command.Execute(null);
            }

            return viewModel.IsSucceeded;
        }

        /// <summary>
        /// Maps three CAD IDs to adapter executables relative to the module directory; any other ID
        /// returns false with a null path.
        /// </summary>
        private static bool GetAdapterModuleRelativePath(string cadId, out string relativePath)
        {
            relativePath = null;
            switch (cadId)
            {
                case "194":
                    relativePath = "Adapter\\Batch\\Plmxml.x64\\px2fbt.exe";
                    return true;
                case "175":
                    relativePath = "Adapter\\Batch\\Stepbom.x64\\stepbom2fbt.exe";
                    return true;
                case "169":
                    relativePath = "Adapter\\Batch\\Xpdmxml.x64\\xpdmxml2fbt.exe";
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// The folder tools\win\dek under the module directory, which GetStepXmlInternalFileType
        /// puts in front of PATH for the adapter.
        /// </summary>
        private static string GetDekDirectory()
        {
            return Path.Combine(GetPreference().SolrevioModuleDirectory, "tools\\win\\dek");
        }

        /// <summary>
        /// True only when the ID is mapped and the executable exists; modulePath is still set when
        /// the file is missing.
        /// </summary>
        private static bool GetAdapterModulePath(string cadId, out string modulePath)
        {
            modulePath = null;
            if (GetAdapterModuleRelativePath(cadId, out var relativePath))
            {
                modulePath = Path.Combine(GetPreference().SolrevioModuleDirectory, relativePath);
                return File.Exists(modulePath);
            }
            return false;
        }

        /// <summary>
        /// No space follows the switches, e.g. input a.xml and list L give -i"a.xml" -E"L".
        /// </summary>
        private static string GetArgumentsToGetStepXmlInternalFileType(string inputFileName, string listFilePath)
        {
            return $"-i\"{inputFileName}\" -E\"{listFilePath}\"";
        }

        /// <summary>
        /// Runs the "175" adapter in a temporary GUID folder to list internal file types, one per
        /// line of internal_file_list.txt. The folder is deleted afterwards, errors are swallowed,
        /// and the result is true only when at least one line came back.
        /// </summary>
        private static bool GetStepXmlInternalFileType(string topFilePath, out List<string> internalCadIds)
        {
            internalCadIds = null;
            if (!GetAdapterModulePath("175", out var adapterPath))
                return false;

            var tempDirectoryPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(tempDirectoryPath);
                var internalCadIdFilePath = Path.Combine(tempDirectoryPath, "internal_file_list.txt");
                var startInfo = new ProcessStartInfo()
                {
                    FileName = adapterPath,
                    Arguments = GetArgumentsToGetStepXmlInternalFileType(topFilePath, internalCadIdFilePath),
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // the adapter needs to find "suncli.exe" and corresponding dlls.
                startInfo.EnvironmentVariables["PATH"] = GetDekDirectory() + ";" + startInfo.EnvironmentVariables["PATH"];
                // WaitForExit has no timeout, so this blocks until the adapter ends.
                var process = Process.Start(startInfo);
                process.WaitForExit();
                process.Close();
                if (!File.Exists(internalCadIdFilePath))
                {
                    return false;
                }

                // An empty file leaves internalCadIds null, so the method returns false.
                var result = File.ReadAllLines(internalCadIdFilePath);
                if (result != null && result.Length > 0)
                {
                    internalCadIds = result.ToList();
                }
            }
            catch
            {
            }
            finally
            {
                if (Directory.Exists(tempDirectoryPath))
                {
                    try
                    {
                        Directory.Delete(tempDirectoryPath, true);
                    }
                    catch
                    {

                    }
                }
            }

            return internalCadIds?.Count > 0;
        }

        /// <summary>
        /// reader側でアセンブリを取得する設定にしたい場合に利用する。対象から除くものは除る。
        /// </summary>
        private static bool GetInternalFileType(string filePath, string cadId, out List<string> internalCadIds)
        {
            // Only "175" triggers the external probe; every other ID returns false with null.
            internalCadIds = null;
            switch (cadId)
            {
                case "194":
                    // PDXはcadPartIdMapにストアされているのでここに来ることはない。
                    return false;
                case "175":
                    return GetStepXmlInternalFileType(filePath, out internalCadIds);
                case "169":
                    // XPDMXMLはcadPartIdMapかcadPartFilePathMapにストアされているのでここに来ることはない。
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// IDs for which ImportDialogImpl keeps multi-select on after a file type change.
        /// </summary>
        private static readonly List<string> MultipleSelectableCadIds = new List<string>()
            { "181", "180", "182", "151", "154" };

        /// <summary>
        /// The MutexReleaser releases the mutexes registered under mutexId once the dialog flow
        /// returns or throws.
        /// </summary>
        public int ExportDialog(string inputFilePath, string cadId, string componentModule, string outputJson,
            string outputFilePath, int fileTypeIndex, string initialDirPath, string mutexId = null)
        {
            using (new MutexReleaser(mutexId))
            {
                return ExportDialogImpl(inputFilePath, cadId, componentModule, outputJson, outputFilePath, fileTypeIndex, initialDirPath);
            }
        }

        /// <param name="outputFilePath">NULL if showing Save As Dialog</param>
        public int ExportDialogImpl(string inputFilePath, string cadId, string componentModule, string outputJson, string outputFilePath, int fileTypeIndex, string initialDirPath)
        {
            // Output-side counterpart of ImportDialogImpl: it picks the reader CAD ID and output
            // path, by dialog or from outputFilePath, saves the options beside outputJson and
            // writes the TranslationInterface JSON. It returns -1 on abort or cancel, 1 when the
            // JSON cannot be written, and 0 on success.
            string[] cadIds = cadId?.Split(new char[] { ',' });

            int exportDialogResult = -1;
            var preference = Preference.Load(ConfigSetting, componentModule, null, null, _appName, _appVersion);

            var writerId = "100";
            var viewModel = new SaveAsViewModel(writerId, null, inputFilePath ?? "output.enf_asl", preference, _userInteraction, _jobScheduler, false, null, true, true, true, null, null, true);    // OutputFileName dummy
            viewModel.RunWriterOnMemory = false;
            if (!ConfirmCadConfiguration(viewModel.InputFileAndFileTypeViewModel.SelectedFileType.CadId, preference))
                return exportDialogResult;

            var translationConfig = TranslationConfiguration.Load(false);
            var defaultTranslationCadId = GetDefaultTranslationCadId(preference, translationConfig, false);
            var noFiltFileTypeList = viewModel.OutputFileAndFileTypeViewModel.GetFileTypeListForSelectionDialog(null);
            var fileTypeList = viewModel.OutputFileAndFileTypeViewModel.GetFileTypeListForSelectionDialog(defaultTranslationCadId);
            if (cadIds != null)
                fileTypeList.RemoveAll(fileType => Array.FindIndex(cadIds, id => id == fileType.CadId) < 0);
            // No selectable type after filtering returns -1 before any dialog appears.
            if (fileTypeList.Count == 0)
                return exportDialogResult;
            if (fileTypeIndex >= 0 && fileTypeIndex < noFiltFileTypeList.Count)
            {
                var ft = noFiltFileTypeList[fileTypeIndex];
                if (fileTypeList.Remove(ft))
                    fileTypeList.Insert(0, ft);
            }

            // The front type, possibly moved there by fileTypeIndex, becomes the initial output
            // type.
            viewModel.OutputFileAndFileTypeViewModel.SelectedFileType = fileTypeList[0];

            // The loop repeats only through continue, when the user declines a non-empty folder;
            // leaving the using block then removes the temp file before the next round. Every
            // other path breaks or returns.
            while (true)
            {
                FileAndFileTypeViewModel outputFileViewModel = viewModel.OutputFileAndFileTypeViewModel;
                var dialog = new CommonSaveFileDialog
                {
                    InitialDirectory = initialDirPath ?? outputFileViewModel.Directory,
                    DefaultFileName = outputFileViewModel.FileNameWithExtension,
                    OverwritePrompt = false,
                    Title = "",
                };
                var ext = Path.GetExtension(outputFileViewModel.FileNameWithExtension);
                if (ext != null && ext.StartsWith("."))
                    dialog.DefaultExtension = ext.Remove(0, 1);

                fileTypeList.ForEach(fileType =>
                {
                    var exts = fileType.ExtensionList.ConvertAll(ext => ext.Replace("*", ""));
                    if (!exts.Any())
                    {
                        exts.Add(outputFileViewModel.IsPart ? fileType.ExtensionForPart : fileType.ExtensionForAssembly);
                    }
                    else if (fileType.ExtensionForAssembly != fileType.ExtensionForPart)
                    {
                        string extensionToRemove = outputFileViewModel.IsPart
                            ? fileType.ExtensionForAssembly
                            : fileType.ExtensionForPart;
                        extensionToRemove = extensionToRemove.Replace("*", "");
                        exts = exts.FindAll(ext => ("." + ext) != extensionToRemove);
                    }

                    dialog.Filters.Add(new CommonFileDialogFilter(fileType.DisplayName, string.Join(",", exts)));
                });
                var optionButton = new Microsoft.WindowsAPICodePack.Dialogs.Controls.CommonFileDialogButton(Elysium.ApplicationBase.Properties.Resources.TranslationOption + "...");
                optionButton.Click += (s, e) => { viewModel.OptionCommandViewModel.Command.Execute(null); };
                dialog.Controls.Add(optionButton);

                dialog.FileTypeChanged += (s, e) =>
                {
                    FileType fileType = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                    if (fileType != null)
                    {
                        outputFileViewModel.SetFileTypeByCadId(fileType.CadId, fileType.ExtensionList.FirstOrDefault());
                        // DefaultExtension switches to the new type's part extension.
                        dialog.DefaultExtension = fileType.ExtensionForPart;
                        optionButton.Visible = fileType.CadId != "100" && !preference.ApplicationConfiguration.DisableTranslationOptionCadIdList.Contains(fileType.CadId);
                    }
                };

                using (new RemoveTempTranslationConfigFile())
                {
                    var result = CommonFileDialogResult.Ok;
                    // ShowDialogWithTopMostでモーダルする。
                    if (outputFilePath == null)
                    {
                        result = ShowDialogWithTopMost(dialog);
                    }

                    if (result == CommonFileDialogResult.Ok)
                    {
                        string readerCadId = null;
                        FileType fileType = null;
                        // Dialog path: the output location comes from the dialog, and the reader
                        // is the selected filter's type.
                        if (outputFilePath == null)
                        {
                            viewModel.OutputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(dialog.FileName);
                            viewModel.OutputFileAndFileTypeViewModel.FileName =
                                Path.GetFileName(dialog.FileAsShellObject.Name);

                            if (!ConfirmCadConfiguration(viewModel.OutputFileAndFileTypeViewModel.SelectedFileType.CadId,
                                preference))
                                return exportDialogResult;

                            var outputDirectory = viewModel.OutputFileAndFileTypeViewModel.Directory;
                            if (outputDirectory != null && Directory.Exists(outputDirectory) &&
                                (Directory.GetFiles(outputDirectory).Any() || Directory.GetDirectories(outputDirectory).Any()))
                            {
                                var confirmMessage = string.Format(
                                    Properties.Resources.MessageConfirmExportingToNotEmptyDirectory, outputDirectory);
                                if (ShowMessageDialogWithCheckBox(MessageIdForSuppress
                                        .ConfirmExportingToNotEmptyDirectory, preference.ProductName, confirmMessage,
                                        MessageBoxButtons.YesNo, System.Windows.Forms.DialogResult.Yes) !=
                                    System.Windows.Forms.DialogResult.Yes)
                                    continue;
                            }

                            fileType = fileTypeList[dialog.SelectedFileTypeIndex - 1];
                            readerCadId = fileType.CadId;
                        }
                        else
                        {
                            // With a given outputFilePath, candidates are the IDs guessed from
                            // that path that have a reader service or a controller entry and an
                            // installed or check-exempt reader adapter.
                            var guessedCadIdList = SolrevioConfiguration.GuessCadIdListByFile(outputFilePath);
                            var cadIdListWithReader = guessedCadIdList.Where(id => SolrevioConfiguration.FindReaderServiceByCadId(id) != null || SolrevioConfiguration.FindServiceInControllerSetting(false, id) != null).ToList();
                            var installedFileTypeList = FileType.CreateInputFileTypeList(SolrevioConfiguration).FindAll(fileType =>
                            {
                                return SolrevioConfiguration.IsReaderAdapterComponentInstalled(preference.SolrevioModuleDirectory, fileType.CadId)
                                    || preference.ApplicationConfiguration.SkipInstallCheckCadIdList.Contains(fileType.CadId);
                            });
                            var installedAndRelated = cadIdListWithReader.FindAll(id => installedFileTypeList.Any(fileType => fileType.CadId == id));
                            // With cadIds, the first candidate also in cadIds wins; if none is,
                            // cadIds[0] is used even though it was not found installed. Example:
                            // candidates [A, B] with cadIds [B] give B, and cadIds [C] give C.
                            if (cadIds != null)
                            {
                                foreach (var id in installedAndRelated)
                                {
                                    if (cadIds.Contains(id))
                                    {
                                        readerCadId = id;
                                        break;
                                    }
                                }
                                if (readerCadId == null)
                                    readerCadId = cadIds[0];
                            }
                            else
                            {
                                // Without a restriction the first candidate wins, and no candidate
                                // gives -1.
                                if (installedAndRelated.Count == 0)
                                    return exportDialogResult;
                                readerCadId = installedAndRelated[0];
                            }
                            if (readerCadId == null)
                                return exportDialogResult;
                        }

                        var outputFilePathForParam = Path.Combine(Path.GetDirectoryName(outputJson), Path.GetFileNameWithoutExtension(outputJson) + ".prm");
                        // Options run from "100" to the reader and are loaded and saved with no
                        // internal-type parameters.
                        viewModel.OptionViewModel.SetToFromCadId(writerId, readerCadId, viewModel.OutputFileAndFileTypeViewModel);
                        viewModel.OptionViewModel.LoadOptionData(false, true);
                        viewModel.OptionViewModel.SaveOptionFile(outputFilePathForParam);

                        // OutputFilePath is the given path or, on the dialog path, the view
                        // model's full output path.
                        var translationInfo = new TranslationInterface
                        {
                            OutputFilePath = outputFilePath ?? viewModel.OutputFileAndFileTypeViewModel.FilePath,
                            SolrevioParameterFile = outputFilePathForParam,
                            ReaderCadId = readerCadId,
                        };

                        if (outputFilePath == null)
                        {
                            translationInfo.ReaderCadVersion = viewModel.OutputFileAndFileTypeViewModel.SelectedConfigurationCad == null || viewModel.OutputFileAndFileTypeViewModel.SelectedConfigurationCad.IsSingleDummyCadVersion ? "any" : viewModel.OutputFileAndFileTypeViewModel.SelectedConfigurationCad.CadVersion;
                        } 
                        else
                        {
                            translationInfo.ReaderCadVersion = "any";
                            var cadConfigurationList = preference.CadConfigurationListList.Find((list) =>
                            {
                                return list.CadId == readerCadId;
                            });
                            if (cadConfigurationList != null)
                                translationInfo.ReaderCadVersion = cadConfigurationList.PrimaryCadVersion;
                        }

                        if (fileType != null)
                            translationInfo.FileTypeIndex = noFiltFileTypeList.IndexOf(fileType);

                        // Unlike ImportDialogImpl, ComponentModule comes from the loaded
                        // preference rather than from the parameter.
                        translationInfo.ComponentModule = preference.SolrevioModuleDirectory;
                        var workingDirectory = preference.GenerateNewWorkingDirectoryPath(Job.GenerateSessionId());
                        translationInfo.OutputResultPath = Path.Combine(workingDirectory, "cad_to_cad_result.json");
                        translationInfo.ProgressFilePath = Path.Combine(workingDirectory, "progress_info_list.json");

                        var json = JsonConvert.SerializeObject(translationInfo, Formatting.Indented);
                        try
                        {
                            // append false overwrites outputJson; any error returns 1.
                            using (StreamWriter sw = new StreamWriter(outputJson, false))
                            {
                                sw.WriteLine(json);
                            }
                        }
                        catch (Exception e)
                        {
                            return 1;
                        }

                        exportDialogResult = 0;
                        break;
                    }

                    // result is cancel or continue
                    if (result == CommonFileDialogResult.Cancel)
                    {
                        viewModel.CancelCommandViewModel.Command.Execute(null);
                    }
                }
                break;
            }

            return exportDialogResult;
        }

        /// <summary>
        /// When application settings are disabled, only the PreferenceSU tool is opened.
        /// </summary>
        public bool ShowPreference()
        {
            if (GetPreference().ApplicationConfiguration.DisableApplicationSetting)
                return ShowPreferenceSU();
            return RunSolrevioProc("Preference");
        }

        public bool ShowPreferenceSU()
        {
            return RunSolrevioProc("PreferenceSU");
        }

        /// <summary>
        /// Starts the preference process with /Command:&lt;command&gt; and waits for it to exit. It
        /// returns true whenever Start succeeds; exceptions from Start propagate.
        /// </summary>
        private bool RunSolrevioProc(string command)
        {
            var preference = GetPreference();

            Process proc = new Process
            {
                StartInfo =
                {
                    FileName = preference.GetSolrevioProcExePath(),
                    Arguments = " /Command:" + command,
                }
            };
            proc.Start();
            proc.WaitForExit();
            proc.Close();

            return true;
        }

        /// <summary>
        /// Opens the CAD configuration dialog for the LocalAppData user type, preselecting
        /// selectedCadId when one is given.
        /// </summary>
        public bool ShowPreferenceCadConfiguration(Preference preference, string selectedCadId = null)
        {
            return preference.ShowDialog(selectedCadId, (int)PreferenceSUDataManager.UserType.LocalAppData);
        }

        private static string GetFullPathWithoutException(string filePath)
        {
            try
            {
                return Path.GetFullPath(filePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves to a full path, trims trailing separators and resolves again, e.g. C:\a\b\
        /// becomes C:\a\b. Null or empty input is returned unchanged, and an invalid path gives
        /// null.
        /// </summary>
        public static string NormalizePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return filePath;
            return GetFullPathWithoutException(GetFullPathWithoutException(filePath)?.TrimEnd(Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Compares normalized paths case-insensitively. Two paths that both fail to normalize
        /// compare as null with null, which counts as equal.
        /// </summary>
        public static bool IsEqualPath(string filePath1, string filePath2)
        {
            return string.Compare(NormalizePath(filePath1), NormalizePath(filePath2), true) == 0;
        }

        /// <summary>
        /// Creates the scenario view model and runs it either headless or in a modal window. In
        /// UI-less mode, a given scenario path must match the selected scenario's script path (full
        /// paths, case-insensitive), and a given parameter set must match the selected one's
        /// DisplayName; a mismatch returns false. A missing scenario directory returns true without
        /// running.
        /// </summary>
        public bool RunScenarioImpl(RunScenarioOption option, bool uiLessMode, bool writerOnMemory, string cadId, string cadVersion, bool enableInputFile = true, bool dryRun = false, string argumentFilePath = null, int parentProcessId = -1)
        {
            // HeadlessMode stays set on the shared UserInteraction after this call returns.
            _userInteraction.HeadlessMode = uiLessMode;
            var viewModel = new RunScenarioViewModel(option, _userInteraction, _jobScheduler, writerOnMemory, uiLessMode, cadId, cadVersion, enableInputFile, dryRun, argumentFilePath, parentProcessId);

            if (uiLessMode && !string.IsNullOrEmpty(option.ScenarioPath))
            {
                if (Path.GetFullPath(viewModel.SelectedCanvasScenario.ScriptPath).ToLower() != Path.GetFullPath(option.ScenarioPath).ToLower())
                {
                    _logger.Error("Given scenario path \"" + option.ScenarioPath + "\" is not found.");
                    return false;
                }
                if (!string.IsNullOrEmpty(option.ScenarioParameterSet))
                {
                    if (viewModel.SelectedScenarioParamset?.DisplayName != option.ScenarioParameterSet)
                    {
                        _logger.Error("Given scenario parameter set \"" + option.ScenarioParameterSet + "\" is not found in the scenario file.");
                        return false;
                    }
                }
            }


            var preference = GetPreference();
            if (!ConfirmScenarioDirectoryExistence(preference))
            {
                return true;
            }
            if (uiLessMode)
            {
                viewModel.OkCommandViewModel.Command.Execute(null);
            }
            else
            {
                var window = new RunScenarioWindow() { DataContext = viewModel, Topmost = true };
                viewModel.RequestClose += (a, c) => window.Close();
                // Registering the cancel command lets CancelAllCommand cancel this window while it
                // is open.
                using (new CancelCommandManager(viewModel.CancelCommandViewModel.Command))
                {
                    window.ShowDialog();
                }
            }

            return true;
        }
        #endregion
        /// <summary>
        /// Returns false when Json.NET throws, null input included; the text "null" gives true with
        /// a null dictionary.
        /// </summary>
        public static bool ParseArgumentJson(string jsonString, out Dictionary<string, string> argumentKeyValues)
        {
            argumentKeyValues = null;
            try
            {
                argumentKeyValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonString);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Serialization errors give null; a null dictionary serializes to the text "null".
        /// </summary>
        public static string StringifyArgument(Dictionary<string, string> argumentKeyValues)
        {
            try
            {
                return JsonConvert.SerializeObject(argumentKeyValues);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the CAD for an exact version match through a start batch file. The common
        /// environment is written first, and the batch is created only if missing, so an existing
        /// one is reused as is. When CadPluginIdEnvKey is configured, it passes the CAD ID to the
        /// process. The method does not wait; false means no configuration matched.
        /// </summary>
        public bool LaunchCad(string cadId, string cadVersion)
        {
            var preference = GetPreference();

            var cadConfigurationList = preference.FindCadConfigurationListByCadId(cadId);
            if (cadConfigurationList != null)
            {
                foreach (var configuration in cadConfigurationList.ConfigurationList)
                {
                    if (configuration.CadVersion == cadVersion)
                    {
                        preference.WriteCommonEnvironment();

                        var startCadBatchPath = InstallerHelper.Common.GetStartCadBatchPath(cadId,
                            preference.GetPathInProductPublicDocument(""), cadVersion);
                        if (!File.Exists(startCadBatchPath))
                        {
                            InstallerHelper.Common.CreateStartCadBatch(cadId, configuration.CadInstallDir, cadVersion,
                                preference.GetPathInProductPublicDocument(""), preference.CadPluginDir, configuration.ConfigurationParameterDictionary);
                        }

                        var startInfo = new ProcessStartInfo()
                        {
                            FileName = startCadBatchPath,
                            UseShellExecute = false
                        };
                        if (!string.IsNullOrEmpty(preference.ApplicationConfiguration.CadPluginIdEnvKey))
                            startInfo.EnvironmentVariables[preference.ApplicationConfiguration.CadPluginIdEnvKey] = cadId;
                        Process.Start(startInfo);
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ShowTranslationList(string systemNameWithVersion)
        {
            return _jobScheduler.InvokeJobScheduler("ShowTranslationList");
        }

        public string GetTemporaryDirectory()
        {
            return GetPreference().GetTemporaryDirectory();
        }

        /// <summary>
        /// Answers host configuration queries by key, reloading the preference on each call unless
        /// a test preference is set; unknown keys throw KeyNotFoundException.
        /// </summary>
        public string GetConfiguration(string key)
        {
            var preference = _preferenceForTest ?? GetPreference(true);
            switch (key)
            {
                case "ElySecServer":
                    // Empty whenever OemLicenseDllPath is configured.
                    return string.IsNullOrEmpty(preference.ApplicationConfiguration.OemLicenseDllPath) ? preference.LicenseServer : "";
                case "ElySecPort":
                    return preference.LicensePort;
                case "Location":
                    return preference.Location;
                case "ProductMode":
                    return preference.ProductMode;
                case "ProductName":
                    return preference.ProductName;
                case "ProductVersion":
                    return preference.ProductVersion;
                case "ProgramMenuDirectoryName":
                    return preference.ProgramMenuDirectoryName;
                case "RootMenuName":
                    return preference.RootMenuName;
                case "UseImportFeature":
                    return preference.UseImportFeature ? "1" : "0";
                case "UseSolrevioFeature":
                    // "1" only when the feature is on and ProductMode is none of "VPS",
                    // "DRAREZA_VPS" or "XVL".
                    return preference.UseSolrevioFeature && preference.ProductMode != "VPS" && preference.ProductMode != "DRAREZA_VPS" && preference.ProductMode != "XVL" ? "1" : "0";
                case "IsEnableOpenInEditor":
                    return IsEnableOpenInEditor() ? "1" : "0";
                case "IsEnableDFX":
                    return preference.EnableDfx ? "1" : "0";
                case "ComponentModuleDirectory":
                    return preference.SolrevioModuleDirectory;
            }
            throw new KeyNotFoundException(key);
        }

        public bool ShowMessage(string message)
        {
            System.Windows.MessageBox.Show(message, _dialogTitle);
            return true;
        }

        public string GetMessage(NgxConnectorMessage message)
        {
            switch (message)
            {
                case NgxConnectorMessage.MessageErrorOccurred:
                    return Properties.Resources.MessageErrorOccurred;
                case NgxConnectorMessage.MessageNeedOpenCadModel:
                    return Properties.Resources.MessageNeedOpenCadModel;
                case NgxConnectorMessage.MessageNeedSaveCadModel:
                    return Properties.Resources.MessageNeedSaveCadModel;
                case NgxConnectorMessage.MessageFailedToAquireLicense:
                    // Calling GetPreference() here also ensures _preference is loaded before the
                    // false branch reads it directly.
                    return GetPreference().IsModifiedProductInfo()
                        ? Properties.Resources.MessageFailedToAquireLicense
                        : _preference.SolrevioConfiguration.ControllerSetting.GetErrorMessageFromElybatchRc(-1);
                case NgxConnectorMessage.MessageConfirmTranslatePastModel:
                    return Properties.Resources.MessageConfirmTranslatePastModel;
                case NgxConnectorMessage.MessageFailedToFindEditor:
                    return Properties.Resources.MessageFailedToFindEditor;
                // Any other message gives an empty string.
                default:
                    return "";
            }
        }

        public MessageBoxResult ShowMessageBox(NgxConnectorMessage messageId, MessageBoxButton button)
        {
            return System.Windows.MessageBox.Show(GetMessage(messageId), _dialogTitle, button);
        }

        /// <summary>
        /// XmlDocument load errors propagate to the caller.
        /// </summary>
        private McxDocument LoadMcx(string filePath)
        {
            var fileDoc = new System.Xml.XmlDocument();
            fileDoc.Load(filePath);
            return McxDocument.LoadMcx(fileDoc, "", "", "", false);
        }

        /// <summary>
        /// Result of ParseSystemName: the CAD ID, the matching service and the chosen
        /// configuration; ServiceId and ConfigurationCad may be null.
        /// </summary>
        private class Option
        {
            public string ServiceId { get; set; }
            public string CadId { get; set; }
            public Preference.ConfigurationCad ConfigurationCad { get; set; }
        }

        /// <summary>
        /// Without a version in the system name, the first configuration is taken; otherwise the
        /// exact CadVersion match or null.
        /// </summary>
        private Option ParseSystemName(string systemNameWithVersion, bool isWriter, Preference preference)
        {
            var systemName = SourceSystemName.ParseSystemNameAndVersion(systemNameWithVersion);
            var result = new Option
            {
                CadId = CadId.SystemNameToCadId(systemName),
            };
            if (isWriter)
                result.ServiceId = SolrevioConfiguration.FindWriterServiceByCadId(result.CadId);
            else
                result.ServiceId = SolrevioConfiguration.FindReaderServiceByCadId(result.CadId);

            var cadConfigurationList = preference.CadConfigurationListList.FirstOrDefault(list =>
            {
                return list.CadId == result.CadId;
            });
            if (cadConfigurationList != null && cadConfigurationList.ConfigurationList.Any())
            {
                if (string.IsNullOrEmpty(systemName.ElVersion))
                    result.ConfigurationCad = cadConfigurationList.ConfigurationList[0];
                else
                    result.ConfigurationCad = cadConfigurationList.ConfigurationList.FirstOrDefault(config => config.CadVersion == systemName.ElVersion);
            }

            return result;
        }

        /// <summary>
        /// True when the CAD's configuration list enables on-memory mode, or for writers when
        /// IsWriterOnMemoryMode is set; a CAD without a list gives false.
        /// </summary>
        public bool IsOnMemoryMode(string systemNameWithVersion, bool isWriter)
        {
            var preference = GetPreference(true);
            var option = ParseSystemName(systemNameWithVersion, isWriter, preference);
            Preference.CadConfigurationList cadConfigurationList = preference.CadConfigurationListList.FirstOrDefault((list) => list.CadId == option.CadId);
            return cadConfigurationList != null && (cadConfigurationList.IsOnMemoryMode || (isWriter && cadConfigurationList.IsWriterOnMemoryMode));
        }

        /// <summary>
        /// Checked in order, each step running only if the previous one passed: preference flag,
        /// editor found, executable exists.
        /// </summary>
        public bool IsEnableOpenInEditor()
        {
            return GetPreference().EnableOpenInEditor && GetEditorExePath(out var editorExePath) && File.Exists(editorExePath);
        }

        /// <summary>
        /// Applies only non-empty arguments, so null or empty ones keep the dialog's defaults, and
        /// the title falls back to _dialogTitle. sFilePath is set only on Ok.
        /// </summary>
        private CommonFileDialogResult ShowCommonFileDialog(CommonFileDialog dialog, string filterDisplayName, string filterExtensions, string initialDirectory, string defaultExtension, string defaultFileName, string dialogTitle, out string sFilePath)
        {
            sFilePath = "";

            if (!string.IsNullOrEmpty(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            if (!string.IsNullOrEmpty(filterDisplayName) && !string.IsNullOrEmpty(filterExtensions))
            {
                dialog.Filters.Add(new CommonFileDialogFilter(filterDisplayName, filterExtensions));
            }

            if (!string.IsNullOrEmpty(defaultExtension))
            {
                dialog.DefaultExtension = defaultExtension;
            }

            if (!string.IsNullOrEmpty(defaultFileName))
            {
                dialog.DefaultFileName = defaultFileName;
            }

            dialog.Title = string.IsNullOrEmpty(dialogTitle) ? _dialogTitle : dialogTitle;

            CommonFileDialogResult result = dialog.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                sFilePath = dialog.FileName;
            }

            return result;
        }

        /// <summary>
        /// Returns the CommonFileDialogResult as its integer value; this save dialog prompts before
        /// overwriting and restores the previous directory.
        /// </summary>
        public int ShowSaveFileDialog(string filterDisplayName, string filterExtensions, string initialDirectory, string defaultExtension, string defaultFileName, string dialogTitle,out string sFilePath)
        {
            sFilePath = "";
            var dialog = new CommonSaveFileDialog { OverwritePrompt = true, RestoreDirectory = true };

            return (int)ShowCommonFileDialog(dialog, filterDisplayName, filterExtensions, initialDirectory, defaultExtension, defaultFileName, dialogTitle, out sFilePath);
        }

        public int ShowOpenFileDialog(string filterDisplayName, string filterExtensions, string initialDirectory, string dialogTitle, out string sFilePath)
        {
            sFilePath = "";
            var dialog = new CommonOpenFileDialog { RestoreDirectory = true };

            return (int)ShowCommonFileDialog(dialog, filterDisplayName, filterExtensions, initialDirectory, null, null, dialogTitle, out sFilePath);
        }

        /// <summary>
        /// Only "dfms_inspector.json" is supported, and a rooted path is reduced to its file name
        /// first, so C:\cfg\dfms_inspector.json matches. exitCode is 1 when the inspector fails to
        /// initialize and 2 for any other name; otherwise it is the inspector's own code. The same
        /// value is returned.
        /// </summary>
        public int LaunchApplication(string appConfigJsonFileNameOrPath, string inputFilePath, string cadProcessName, string cadProcessId, string addtionalArgs, out int exitCode)
        {
            exitCode = 0;
            var preference = GetPreference();

            var appInfoPath = appConfigJsonFileNameOrPath;
            if (Path.IsPathRooted(appConfigJsonFileNameOrPath))
            {
                appInfoPath = Path.GetFileName(appConfigJsonFileNameOrPath);
            }
            else
            {
                Path.Combine(preference.GetConfigDirectory(), appInfoPath);
            }

            if (appInfoPath == "dfms_inspector.json")
            {
                var inspector = new InspectorUtil(preference, _logger);
                if (inspector.Initialize())
                {
                    // inputInfo becomes "processName/processId", e.g. "cad/1234"; addtionalArgs
                    // reaches RunInspector separately.
                    var inputInfo = string.Format("{0}/{1}", cadProcessName, cadProcessId, addtionalArgs);
                    exitCode = inspector.RunInspector(inputFilePath, inputInfo, inspector.Server,addtionalArgs);
                }
                else
                {
                    exitCode = 1;
                }
            }
            else
            {
                _logger.Error(string.Format("Not supported application type: {0}", appInfoPath));
                exitCode = 2;
            }
            return exitCode;
        }

        public string GetCustomComponentDirectory()
        {
            return GetPreference().CustomComponentDirectory;
        }

        public Icon GetIcon()
        {
            return GetPreference().GetIcon();
        }

        public static double CalcLengthUnitCoefficient(string quantity, bool isNegative)
        {
            return GetPreference().CalcLengthUnitCoefficient(quantity, isNegative);
        }

        /// <summary>
        /// A suppressed message ID returns expectedResult without showing anything. Ticking the
        /// checkbox adds the ID to the suppressed set, whichever button was pressed.
        /// </summary>
        public static DialogResult ShowMessageDialogWithCheckBox(MessageIdForSuppress messageId, string title, string message,
            MessageBoxButtons buttons, DialogResult expectedResult)
        {
            if (GetPreference().ContainsSuppressedMessageId(messageId))
                return expectedResult;
            var result = MessageDialogWithCheckBoxViewModel.ShowMessageBox(title, message,
                Properties.Resources.DonotDisplayThisDialogAgain, false, buttons, out bool isChecked);
            if (isChecked)
                GetPreference().AddSuppressedMessageId(messageId);
            return result;
        }

        /// <summary>
        /// An existing InputFilePath is read as TranslationInterface JSON, and the folder of its
        /// ProgressFilePath is returned. Otherwise an existing WorkingDirectory is used. Parse
        /// errors and missing paths are logged and give null.
        /// </summary>
        private string GetWorkingDirectoryFromCancelArguments(SolrevioProcOption option)
        {
            if (!string.IsNullOrEmpty(option.InputFilePath) && File.Exists(option.InputFilePath))
            {
                TranslationInterface transInfo = null;
                try
                {
                    using (FileStream fileStream = new FileStream(option.InputFilePath, FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fileStream))
                        {
                            string jsonText = sr.ReadToEnd();
                            transInfo = JsonConvert.DeserializeObject<TranslationInterface>(jsonText);
                            if (transInfo == null)
                            {
                                _logger.Error("invalid file format.");
                                return null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error occurred during parsing file.");
                    _logger.Error(ex.Message);
                    return null;
                }

                return Path.GetDirectoryName(transInfo?.ProgressFilePath ?? "");
            }

            if (!string.IsNullOrEmpty(option.WorkingDirectory) && Directory.Exists(option.WorkingDirectory))
                return option.WorkingDirectory;
            _logger.Error("Given file or directory does not exist.");
            return null;
        }

        public int Cancel(SolrevioProcOption option)
        {
            return ExecuteCancel(GetWorkingDirectoryFromCancelArguments(option));
        }

        /// <summary>
        /// Requests cancellation by writing an empty killprocess file into the working directory.
        /// It returns 1 for a null or empty directory, and a missing directory makes WriteAllText
        /// throw.
        /// </summary>
        public static int ExecuteCancel(string workingDirectory)
        {
            if (string.IsNullOrEmpty(workingDirectory))
                return 1;

            var killProcessFile = Path.Combine(workingDirectory, "killprocess");
            File.WriteAllText(killProcessFile, "");
            return 0;
        }

        /// <summary>
        /// Removes the temporary translation configuration file on construction and again on
        /// Dispose.
        /// </summary>
        private class RemoveTempTranslationConfigFile : IDisposable
        {
            public RemoveTempTranslationConfigFile()
            {
                TranslationConfiguration.RemoveTempFile();
            }
            public void Dispose()
            {
                TranslationConfiguration.RemoveTempFile();
            }
        }

        /// <summary>
        /// Test switch: when true, MonitorMutex returns true without waiting.
        /// </summary>
        private static bool _skipCheckingMutexForTestOnly = false;
    }
}

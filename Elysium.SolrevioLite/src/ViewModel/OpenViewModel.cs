/*
 * Builds one conversion job from this dialog. The constructor uses a new session id and the reader
 * component to fill in the reader side of a single translation object, and it narrows the list of
 * input file types on offer. PrepareCadToCadTranslation then adds the writer component, the option
 * and configuration parameters, and an optional DEK component, all taken from the user's current
 * choices. The OK command runs that step, asks the shared option model to confirm, queues the
 * serialized translation, records the directory and CAD id that were used, and closes. The option
 * command opens a modal window on the same option model and attaches its event handlers only while
 * that window is open.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.View;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Solrevio.Model;
using Elysium.SolrevioLite.Model.DataStore;

namespace Elysium.SolrevioLite.ViewModel
{
    /// <summary>
    /// Dialog model for picking an input file and target format and queuing one conversion job. The
    /// single CadToCadTranslation built here is filled in again on every OK, and it
    /// is what gets serialized into the job.
    /// </summary>
    public sealed class OpenViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// Stays null unless the constructor receives a non-empty name, so DisplayName falls back
        /// to the Open resource text.
        /// </summary>
        readonly private String _displayName;
        /// <summary>
        /// Created once for each dialog and changed in place by every PrepareCadToCadTranslation
        /// call. A value set by one OK attempt stays until something overwrites it, which is why
        /// DekComponent is reset to null before it is chosen again.
        /// </summary>
        readonly private CadToCadTranslation _cadToCadTranslation;
        readonly private SolrevioConfiguration _solrevioConfiguration;
        /// <summary>
        /// Shared by this dialog and every option window that OptionCommandViewModel opens. The
        /// window edits it, and PrepareCadToCadTranslation later reads the parameter sets from it.
        /// </summary>
        readonly private OptionViewModel _optionViewModel;
        readonly private JobScheduler _jobScheduler;
        readonly private Preference _preference;

        private bool _runReaderOnMemory;

        /// <summary>
        /// readerComponent and its CadConfiguration are dereferenced without checks, so neither can
        /// be null. The preference must also carry a SolrevioConfiguration and an
        /// ApplicationConfiguration.
        /// </summary>
        public OpenViewModel(SolrevioComponent readerComponent, Preference preference, UserInteraction userInteraction, JobScheduler jobScheduler, String displayName = null)
        {
            _preference = preference;
            _solrevioConfiguration = preference.SolrevioConfiguration;
            // A null reader CAD id marks PGX-to-CAD mode. It turns ImportMode off and selects the
            // PgxToCad option mode below.
            String readerCadId = _solrevioConfiguration.GuessCadIdByServiceId(readerComponent.ServiceId);
            // With a null reader id (PGX-to-CAD mode), this matches only a configuration list
            // whose CadId is also null.
            Preference.CadConfigurationList readerCadConfigurationList = preference.CadConfigurationListList.FirstOrDefault(list => list.CadId == readerCadId);
            // On-memory reading starts on only when this reader has a configuration list with
            // IsOnMemoryMode set. The property can be changed later, and
            // PrepareCadToCadTranslation reads its value at OK time.
            if (readerCadConfigurationList != null && readerCadConfigurationList.IsOnMemoryMode)
                RunReaderOnMemory = true;
            else
                RunReaderOnMemory = false;

            IsOk = false;
            // The session id has to exist before the translation object is built, because the
            // working directory path is generated from it.
            SessionUuid = Job.GenerateSessionId();

            _cadToCadTranslation = new CadToCadTranslation()
            {
                ReaderComponent = readerComponent,
                EnvironmentVariables = preference.GetEnvironmentVariable(),
                SolrevioConfigSettingXmlPath = _solrevioConfiguration.SolrevioConfigSettingXmlPath,
                ModuleDirectory = preference.SolrevioModuleDirectory,
                WorkingDirectory = preference.GenerateNewWorkingDirectoryPath(SessionUuid),
                SolrevioComponentTimeout = preference.ComponentTimeout.ToString(),
                ReaderCadId = readerCadId,
                ReaderCadVersion = readerComponent.CadConfiguration.CadVersion,
                ImportMode = readerCadId != null,
            };

            // License server and port are copied only while license configuration is enabled.
            // Otherwise the translation keeps whatever defaults CadToCadTranslation has.
            if (!_preference.ApplicationConfiguration.IsElysiumLicenseConfigurationDisabled)
            {
                _cadToCadTranslation.LicenseServer = preference.LicenseServer;
                _cadToCadTranslation.LicensePort = preference.LicensePort;
            }

            _jobScheduler = jobScheduler;

            // The rules are checked in order. Type "100" is always kept. Type "109" is dropped
            // when the reader is also "109". Any other type is kept if a writer service exists for
            // its CAD id, or if the controller's cad2enf component lists that id. For example,
            // with reader "109", a "109" type is removed even when a writer exists for it, because
            // that test comes before the writer check.
            List<FileType> fileTypes = Model.FileType.CreateInputFileTypeList(_solrevioConfiguration).FindAll(fileType =>
            {
                if (fileType.CadId == "100")
                    return true;

                if (readerCadId == "109" && fileType.CadId == "109")
                    return false;

                if (preference.SolrevioConfiguration.FindWriterServiceByCadId(fileType.CadId) != null)
                    return true;

                return preference.SolrevioConfiguration.ControllerSetting.ComponentList.Components.Any(
                    item => item.Key == "cad2enf"
                    && item.TypeList.Types.Any(type => type.Key == fileType.CadId)
                    );
            });

            // The same loaded configuration is given to the file view model and supplies the
            // starting directory. That is the last import directory, or the desktop when the
            // history returns null.
            TranslationConfiguration translationConfiguration = TranslationConfiguration.Load(true);
            InputFileAndFileTypeViewModel = new FileAndFileTypeViewModel(preference.CadConfigurationListList, fileTypes, userInteraction, false, _solrevioConfiguration,
                preference.SolrevioModuleDirectory, null, true, 
                null, true,
                translationConfiguration,
                preference.ApplicationConfiguration.SkipInstallCheckCadIdList)
            { Directory = translationConfiguration.ImportDirectoryHistory.GetLast() ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            if (!string.IsNullOrEmpty(displayName))
            {
                _displayName = displayName;
            }

            OptionViewModel.Modes optionMode = (readerCadId == null) ? OptionViewModel.Modes.PgxToCad : OptionViewModel.Modes.CadToCad;
            _optionViewModel = new OptionViewModel(userInteraction, preference, optionMode);
        }

        /// <summary>
        /// Returns the Open resource text when the constructor got no non-empty name.
        /// </summary>
        public override String DisplayName
        {
            get { return string.IsNullOrEmpty(_displayName) ? Properties.Resources.Open : _displayName; }
            protected set { base.DisplayName = value; }
        }

        public FileAndFileTypeViewModel InputFileAndFileTypeViewModel { get; private set; }

        public OptionViewModel OptionViewModel
        {
            get { return _optionViewModel; }
        }

        public String SessionUuid { get; private set; }

        /// <summary>
        /// Set to true only after the OK command has queued a job.
        /// </summary>
        public bool IsOk { get; set; }

        /// <summary>
        /// Change notification fires only when the value actually differs. A user toggle after
        /// construction therefore replaces the default taken from the preference.
        /// </summary>
        public bool RunReaderOnMemory
        {
            get { return _runReaderOnMemory; }
            set
            {
                if (_runReaderOnMemory != value)
                {
                    _runReaderOnMemory = value;
                    OnPropertyChanged(nameof(RunReaderOnMemory));
                }
            }
        }

        /// <summary>
        /// Returns null when no writer service exists for the selected output type; the OK command
        /// uses that null to disable itself. SelectedFileType is dereferenced directly, so a
        /// selection must exist.
        /// </summary>
        String FindSelectedWriterServiceId()
        {
            return _solrevioConfiguration.FindWriterServiceByCadId(this.InputFileAndFileTypeViewModel.SelectedFileType.CadId);
        }

        public TranslationViewModel TranslationViewModel { get; private set; }

        public string OutputDirectory { get; set; }

        /// <summary>
        /// Copies the dialog's current choices into the shared translation and returns that same
        /// object. Order matters here. A new writer component is built first. Option parameters are
        /// then applied to both components, and only after that do the fixed configuration
        /// parameters overwrite individual keys.
        /// </summary>
        private CadToCadTranslation PrepareCadToCadTranslation()
        {
            _cadToCadTranslation.RunReaderOnMemory = RunReaderOnMemory;

            String writerServiceId = FindSelectedWriterServiceId();
            if (this.RunReaderOnMemory)
                _cadToCadTranslation.OnMemoryReaderInputDirectory = Path.Combine(_cadToCadTranslation.WorkingDirectory, "3_input");
            // OutputDirectory must be set before OK. Path.Combine throws on a null argument, and
            // the output file is named from the input file's name.
            _cadToCadTranslation.OutputFilePath = Path.Combine(OutputDirectory, SolrevioConfiguration.GetFileNameWithoutExtension(InputFileAndFileTypeViewModel.FileName));
            _cadToCadTranslation.OutputDirectory = OutputDirectory;

            // When no configured CAD is selected, the writer gets an empty CadConfiguration rather
            // than null.
            CadConfiguration writerCadConfiguration = new CadConfiguration();
            Preference.ConfigurationCad selectedConfigurationCad = InputFileAndFileTypeViewModel.SelectedConfigurationCad;
            if (selectedConfigurationCad != null)
            {
                writerCadConfiguration.CadInstallationDirectory = selectedConfigurationCad.CadInstallDir;
                writerCadConfiguration.CadVersion = selectedConfigurationCad.CadVersion;
                writerCadConfiguration.ElybatchConfig = selectedConfigurationCad.GetElybatchConfig("writer");
            }
            // A new writer component is created on every call. Its internal component list
            // therefore starts empty each time and does not grow over repeated OK attempts.
            _cadToCadTranslation.WriterComponent = new SolrevioComponent(writerServiceId, _solrevioConfiguration) { CadConfiguration = writerCadConfiguration };
            var internalServiceList = _preference.SolrevioConfiguration.GetInternalServiceList(writerServiceId);
            if (internalServiceList != null)
            {
                foreach (var internalService in internalServiceList.Items)
                {
                    // An internal service whose component cannot be created (a null return) is
                    // skipped rather than added.
                    SolrevioComponent internalComponent = _preference.CreateSolrevioComponent(internalService.Id, false);
                    if (internalComponent != null)
                        _cadToCadTranslation.WriterComponent.InternalComponentList.Add(internalComponent);
                }
            }
            _cadToCadTranslation.InputFilePath = InputFileAndFileTypeViewModel.FilePath;


            // toCadId is the selected output type. A null reader id is treated as "100" for the
            // option and parameter lookups below, just as the option window does.
            String toCadId = InputFileAndFileTypeViewModel.SelectedFileType.CadId;
            String fromCadId = _solrevioConfiguration.GuessCadIdByServiceId(_cadToCadTranslation.ReaderComponent.ServiceId);
            if (fromCadId == null)
                fromCadId = "100";
            _optionViewModel.SetToFromCadId(toCadId, fromCadId, InputFileAndFileTypeViewModel, null);

            // load dek parameter and dek component
            _optionViewModel.LoadOptionData(false, true);
            // Pushes the option model's step parameter sets into the components: CAD2ENF goes to
            // the writer and ENF2CAD to the reader.
            _optionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.CAD2ENF, _cadToCadTranslation.WriterComponent);
            _optionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.ENF2CAD, _cadToCadTranslation.ReaderComponent);
            // For a "177" reader, the DEK parameters go into the reader's additional text instead
            // of a separate component. They are written as a [DEK] section of key=value lines,
            // followed by the DEK set's own additional text. For example, parameters a=1 and b=2
            // give "[DEK]\na=1\nb=2\n".
            if (fromCadId == "177")
            {
                SolrevioParameterSet dekParameterSet = _optionViewModel.GetSolrevioParameterSet(OptionViewModel.Steps.DEK, "dek");

                string dekSection = "[DEK]\n";
                foreach (SolrevioParameter p in dekParameterSet.ParameterList)
                {
                    dekSection += p.Key + "=" + p.Value + "\n";
                }

                // 既存のパラメータを上書きする（追加ではない）ので、必ずパラメータファイルのほうを先に、additionalRuntimeParameter を後に記述する。
                _cadToCadTranslation.ReaderComponent.ParameterSet.AdditionalText += dekSection;
                _cadToCadTranslation.ReaderComponent.ParameterSet.AdditionalText += dekParameterSet.AdditionalText;
            }

            // コンフィギュレーション指定のパラメータ
            ApplicationConfiguration applicationConfiguration = _preference.ApplicationConfiguration;
            // Only non-editable configuration parameters are forced here, and OverwriteParameter
            // replaces each key's value. A writer parameter applies when its TargetCadId is null
            // or equals the reader id. A reader parameter applies when its SourceCadId is null or
            // equals the output id.
            if (applicationConfiguration != null)
            {
                if (applicationConfiguration.WriterCadIdToParameterList.ContainsKey(toCadId))
                {
                    foreach (var parameter in applicationConfiguration.WriterCadIdToParameterList[toCadId])
                    {
                        if (!parameter.IsEditable)
                        {
                            if (parameter.TargetCadId == null || parameter.TargetCadId == fromCadId)
                                _cadToCadTranslation.WriterComponent.OverwriteParameter(parameter.KeyName, parameter.Value);
                        }
                    }
                }
                // For example, reading "177" and writing "100": a reader parameter whose
                // SourceCadId is "100" is applied, and one whose SourceCadId is "130" is skipped.
                if (applicationConfiguration.ReaderCadIdToParameterList.ContainsKey(fromCadId))
                {
                    foreach (var parameter in applicationConfiguration.ReaderCadIdToParameterList[fromCadId])
                    {
                        if (!parameter.IsEditable)
                        {
                            if (parameter.SourceCadId == null || parameter.SourceCadId == toCadId)
                                _cadToCadTranslation.ReaderComponent.OverwriteParameter(parameter.KeyName, parameter.Value);
                        }
                    }
                }
            }

            // && binds tighter than ||. A DEK component is skipped for a healed ENF input written
            // to "100", and for any "177" or "130" reader; every other pair gets one. One from an
            // earlier OK is dropped first.
            _cadToCadTranslation.DekComponent = null;
            // IsHealedEnf is called only when the output is "100" and a file name is set. With no
            // file name, output "100" still gets a DEK component unless the reader rules out one.
            if (!(toCadId == "100" && InputFileAndFileTypeViewModel.FileName != null && OptionViewModel.IsHealedEnf(InputFileAndFileTypeViewModel.FilePath)
                || fromCadId == "177" || fromCadId == "130"))
            {
                // The DEK component is built against NgxConnector's configuration rather than the
                // preference's, using the option model's current DEK parameter set.
                _cadToCadTranslation.DekComponent = new SolrevioComponent("dek", NgxConnector.SolrevioConfiguration)
                { ParameterSet = _optionViewModel.GetSolrevioParameterSet(OptionViewModel.Steps.DEK, "dek") };
            }

            return _cadToCadTranslation;
        }

        #region ICommand

        #region OkCommand

        #region OkCommandViewModel

        CommandViewModel _okCommandViewModel;

        /// <summary>
        /// Built on first access and reused. Its can-execute check calls
        /// FindSelectedWriterServiceId each time it is queried.
        /// </summary>
        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    _okCommandViewModel = new CommandViewModel(
                        ApplicationBase.Properties.Resources.Ok,
                        new RelayCommand(param =>
                        {
                            // Preparation runs before confirmation, so the option model already
                            // holds the current to/from ids. If confirmation fails, nothing is
                            // queued and the dialog stays open, although the translation has
                            // already been updated.
                            PrepareCadToCadTranslation();
                            if (! _optionViewModel.ConfirmInternalCadConfiguration())
                                return;

                            // Stamped just before serialization, so the start time goes into the
                            // queued job data.
                            _cadToCadTranslation.StartedAt = DateTime.Now;
                            _jobScheduler.EnqueueJob(_cadToCadTranslation.WorkingDirectory, JobSchedulerOption.CommandType.CadToCad, _cadToCadTranslation.Serialize(), null);

                            // Set only after the job is queued, so a failed confirmation leaves
                            // IsOk false.
                            IsOk = true;

                            // History is recorded only after a job is queued: the import
                            // directory, the output CAD id, and, when a configured CAD is
                            // selected, its version under that id.
                            TranslationConfiguration.RemoveTempFile();
                            TranslationConfiguration translationConfiguration = TranslationConfiguration.Load(true);
                            translationConfiguration.ImportDirectoryHistory.Add(InputFileAndFileTypeViewModel.Directory);
                            String toCadId = InputFileAndFileTypeViewModel.SelectedFileType.CadId;
                            translationConfiguration.PreviousImportCadId = toCadId;
                            if (InputFileAndFileTypeViewModel.SelectedConfigurationCad != null)
                            {
                                translationConfiguration.PreviousImportCadIdToElVersion[toCadId]
                                    = InputFileAndFileTypeViewModel.SelectedConfigurationCad.CadVersion;
                            }
                            translationConfiguration.Save(false);

                            OnRequestClose();
                        },
                        param => FindSelectedWriterServiceId() != null));
                }
                return _okCommandViewModel;
            }
        }

        #endregion OkCommandViewModel
        #endregion OkCommand

        #region CancelCommand

        CommandViewModel _cancelCommandViewModel;

        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (_cancelCommandViewModel == null)
                {
                    _cancelCommandViewModel = new CommandViewModel(
                        ApplicationBase.Properties.Resources.Cancel,
                        new RelayCommand(param =>
                        {
                            // Cancel queues nothing and leaves IsOk false. It only removes the
                            // temporary translation configuration file and closes.
                            TranslationConfiguration.RemoveTempFile();
                            OnRequestClose();
                        }));
                }
                return _cancelCommandViewModel;
            }
        }

        #endregion CancelCommand
        #region OptionCommand

        CommandViewModel _optionCommandViewModel;

        /// <summary>
        /// Returns the option command.
        /// </summary>
        public CommandViewModel OptionCommandViewModel
        {
            get
            {
                if (_optionCommandViewModel == null)
                {
                    // Each run creates a new window on the shared option model. The handlers below
                    // belong to that one window and are removed again once it closes.
                    _optionCommandViewModel = new CommandViewModel(
                        ApplicationBase.Properties.Resources.TranslationOption + "...",
                        new RelayCommand(param =>
                        {
                            OptionWindow window = new OptionWindow()
                            {
                                DataContext = _optionViewModel
                            };

                            string writerCadId = null;
                            string readerCadId = null;

                            // Rebuilds the window's basic options whenever the option model raises
                            // UpdateViewBasic.
                            EventHandler<EventArgs> updateViewBasic = (sender, e) =>
                            {
                                window.GenerateBasicOptions();
                            };

                            // A close request from the option model removes the rebuild handler
                            // and closes the window. This handler itself is removed once
                            // ShowDialog returns.
                            EventHandler requestClose = (a, c) =>
                            {
                                _optionViewModel.UpdateViewBasic -= updateViewBasic;
                                window.Close();
                            };
                            _optionViewModel.RequestClose += requestClose;

                            _optionViewModel.UpdateViewBasic += updateViewBasic;

                            // The ids are set and the options loaded on Loaded, inside a try
                            // block. A failure there closes the window and shows the message
                            // instead of escaping the command. The ids captured here are reused
                            // when the options are saved.
                            window.Loaded += (s, e) =>
                            {
                                try
                                {
                                    writerCadId = this.InputFileAndFileTypeViewModel.SelectedFileType.CadId;
                                    readerCadId = _solrevioConfiguration.GuessCadIdByServiceId(_cadToCadTranslation.ReaderComponent.ServiceId) ?? "100";
                                    _optionViewModel.SetToFromCadId(writerCadId, readerCadId, this.InputFileAndFileTypeViewModel, null);
                                    _optionViewModel.LoadOptionData(false, true);
                                    _optionViewModel.CadListItems = null;
                                }
                                catch (Exception exception)
                                {
                                    window.Close();
                                    MessageBox.Show(exception.Message);
                                }
                            };

                            // Blocks until the window closes, whether through the model's request,
                            // the failure path or the user.
                            window.ShowDialog();
                            // However the window closed, its handlers leave the shared view model.
                            _optionViewModel.RequestClose -= requestClose;
                            _optionViewModel.UpdateViewBasic -= updateViewBasic;

                            // Saves only when the option model reports OK, under the writer and
                            // reader ids captured when the window loaded.
                            if (_optionViewModel.IsOk)
                            {
                                _optionViewModel.SaveTranslationConfigurationFile(writerCadId, readerCadId);
                            }
                        }));
                }
                return _optionCommandViewModel;
            }
        }

        #endregion OptionCommand

        #endregion ICommand
    }
}

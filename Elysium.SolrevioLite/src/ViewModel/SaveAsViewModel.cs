/*
 * A WPF dialog view model collects an input file with its CAD type and an output CAD type with its
 * location, then builds a CAD-to-CAD translation job and queues it on the JobScheduler. The
 * constructor creates one CadToCadTranslation from the Preference settings and two
 * FileAndFileTypeViewModel instances. The input model is tied to the writer CAD ID. The output
 * model is filtered to the CAD types that can be produced and is preselected from the last saved
 * translation configuration. The OK command calls PrepareCadToCadTranslation, which fills the
 * writer, reader and optional DEK components from the current selections and the shared
 * OptionViewModel, then serializes and enqueues the result and records the output choices for next
 * time. The option command opens an OptionWindow on that same OptionViewModel, so settings changed
 * there feed the next preparation.
 */
using System;
using System.ComponentModel;
using Elysium.SolrevioLite.Model;
using Elysium.ApplicationBase;
using Solrevio.Model;
using Elysium.ComponentLib;
using System.Windows.Input;
using System.Windows;
using Elysium.SolrevioLite.Properties;
using System.IO;
using System.Linq;
using Elysium.SolrevioLite.Model.Vps;
using Solrevio.Model.SolrevioConfigSetting;
using Solrevio.Model.AdcSetting;
using Elysium.SolrevioLite.Model.DataStore;
using System.Windows.Controls;
using Elysium.SolrevioLite.View;

namespace Elysium.SolrevioLite.ViewModel
{
    /// <summary>
    /// The dialog closes through base.OnRequestClose from both OK and Cancel. IsOk is what tells
    /// the caller whether a job was actually enqueued before the close.
    /// </summary>
    public sealed class SaveAsViewModel : WorkspaceViewModel
    {

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(SaveAsViewModel));

        /// <summary>
        /// Holds a caller-supplied title. It stays null unless the constructor gets a non-empty
        /// displayName, and DisplayName uses it only outside CAD-to-CAD mode.
        /// </summary>
        private readonly string _displayName;

        /// <summary>
        /// Starts from the writer CAD's on-memory flags in the constructor.
        /// PrepareCadToCadTranslation also uses it to decide whether the reader may run on memory.
        /// </summary>
        private bool _runWriterOnMemory;

        public FileAndFileTypeViewModel InputFileAndFileTypeViewModel { get; private set; }

        public FileAndFileTypeViewModel OutputFileAndFileTypeViewModel { get; private set; }

        /// <summary>
        /// One translation object lives as long as the dialog. PrepareCadToCadTranslation mutates
        /// it on every call and OK serializes it. Fields that a call only sets conditionally, such
        /// as OutputFilePath, ReaderCadVersion, DekComponent and RunReaderOnMemory, keep values
        /// from an earlier call unless they are overwritten.
        /// </summary>
        private readonly CadToCadTranslation _cadToCadTranslation;
        public OptionViewModel OptionViewModel { get { return _optionViewModel; } }

        /// <summary>
        /// Generated once per dialog. When no workingDirectory is passed, it names the new working
        /// directory.
        /// </summary>
        public string SessionUuid { get; private set; }

        private readonly SolrevioConfiguration _solrevioConfiguration;
        /// <summary>
        /// Shared by the option window and PrepareCadToCadTranslation. Options edited in the window
        /// are therefore what the next preparation applies.
        /// </summary>
        private readonly OptionViewModel _optionViewModel;

        private readonly JobScheduler _jobScheduler;

        private readonly Preference _preference;
        /// <summary>
        /// In plugin mode the input settings are collapsed and the input label switches to the
        /// save-target text.
        /// </summary>
        private readonly bool _isCadPluginMode;

        private readonly bool _isCadToCadMode;

        public CadToCadTranslation CadToCadTranslation { get { return _cadToCadTranslation; } }

        /// <summary>
        /// Stays false until the OK command has enqueued the job.
        /// </summary>
        public bool IsOk { get; set; }

        /// <summary>
        /// writerCadId is the CAD on the input side, and the input view model is locked to it.
        /// readerCadId, when given, limits the output types to that one CAD ID. enableEnfToEnf lets
        /// output CAD "100" stay available even when the writer is also "100".
        /// </summary>
        public SaveAsViewModel(
                string writerCadId,
                Preference.ConfigurationCad configurationCad,
                string inputFilePath,
                Preference preference,
                UserInteraction userInteraction,
                JobScheduler jobScheduler,
                bool isCadPluginMode,
                string displayName = null,
                bool onlyInstalledComponent = true,
                bool isPart = true,
                bool isCadToCadMode = false,
                string workingDirectory = null,
                string readerCadId = null,
                bool enableEnfToEnf = false)
        {
            _preference = preference;
            var writerCadConfigurationList = preference.FindCadConfigurationListByCadId(writerCadId);
            // A missing configuration list, or one with neither on-memory flag, gives false.
            // Either flag alone is enough to turn writer on-memory mode on.
            if (writerCadConfigurationList != null && (writerCadConfigurationList.IsOnMemoryMode || writerCadConfigurationList.IsWriterOnMemoryMode))
            {
                RunWriterOnMemory = true;
            }
            else
            {
                RunWriterOnMemory = false;
            }
            IsOk = false;
            // The session ID must exist before the translation object is built, because the
            // default working directory path is generated from it.
            SessionUuid = Job.GenerateSessionId();
            _isCadToCadMode = isCadToCadMode;
            {
                _solrevioConfiguration = preference.SolrevioConfiguration;
                // The component timeout is stored as text, and an explicit workingDirectory takes
                // precedence over the generated per-session path.
                _cadToCadTranslation = new CadToCadTranslation
                {
                    EnvironmentVariables = preference.GetEnvironmentVariable(),
                    SolrevioConfigSettingXmlPath = _solrevioConfiguration.SolrevioConfigSettingXmlPath,
                    ModuleDirectory = preference.SolrevioModuleDirectory,
                    WorkingDirectory = workingDirectory ?? preference.GenerateNewWorkingDirectoryPath(SessionUuid),
                    SolrevioComponentTimeout = preference.ComponentTimeout.ToString(),
                    InputFilePath = inputFilePath,
                };
                // When the license configuration is disabled, the license server and port are left
                // unset on the translation.
                if (!_preference.ApplicationConfiguration.IsElysiumLicenseConfigurationDisabled)
                {
                    _cadToCadTranslation.LicenseServer = preference.LicenseServer;
                    _cadToCadTranslation.LicensePort = preference.LicensePort;
                }
                if (!string.IsNullOrEmpty(preference.ApplicationConfiguration.CadPluginIdEnvKey))
                {
                    // Appends a shell-style assignment to the environment text. For example, a key
                    // KEY with writer "100" adds "\nset KEY=100\n" after whatever
                    // GetEnvironmentVariable returned.
                    _cadToCadTranslation.EnvironmentVariables +=
                        "\nset " + preference.ApplicationConfiguration.CadPluginIdEnvKey + "=" + writerCadId + "\n";
                }
            }

            _jobScheduler = jobScheduler;
            _isCadPluginMode = isCadPluginMode;

            // The same input type list is used again later to find the writer's file type when
            // deriving the output file name.
            var inputFileTypeList = FileType.CreateInputFileTypeList(_solrevioConfiguration);
            // Both view models share this one loaded profile configuration. It also supplies the
            // export directory history and the previously used export CAD ID and extension.
            var localProfileTranslationConfiguration = TranslationConfiguration.Load(true);

            // The input model gets writerCadId in the position where the output model gets null.
            // The output model gets writerCadId further along instead.
            InputFileAndFileTypeViewModel = new FileAndFileTypeViewModel(
                preference.CadConfigurationListList,
                inputFileTypeList,
                userInteraction,
                false,
                _solrevioConfiguration,
                preference.SolrevioModuleDirectory,
                writerCadId,
                onlyInstalledComponent,
                null,
                true,
                localProfileTranslationConfiguration,
                _preference.ApplicationConfiguration.SkipInstallCheckCadIdList);
            // Path.GetFileName and Path.GetDirectoryName can throw on malformed paths. A failure
            // is only logged. If the second call throws, FileName is already set but Directory is
            // not.
            try
            {
                InputFileAndFileTypeViewModel.FileName = Path.GetFileName(inputFilePath);
                InputFileAndFileTypeViewModel.Directory = Path.GetDirectoryName(inputFilePath);
            }
            catch
            {
                _logger.WarnFormat("Failed to get dir and filename from: {0}", inputFilePath);
            }

            // set CAD ID will trigger following updates
            //   if previous CAD version does not exist, select latest.
            //   filter filetype list by selected CAD.
            //   update CAD version combobox
            _logger.DebugFormat("Set writer CAD ID : {0}", writerCadId);
            // The version match below depends on this call having already filled
            // SelectedConfigurationCadList for the writer CAD.
            InputFileAndFileTypeViewModel.SetFileTypeByCadId(writerCadId);

            // Picks the installed version whose CadVersion equals the requested one. The loop does
            // not break, so the last match wins. With no match, or a null configurationCad, the
            // choice made by SetFileTypeByCadId stands.
            if (InputFileAndFileTypeViewModel.SelectedConfigurationCadList != null)
            {
                foreach (var selectedConfiguration in InputFileAndFileTypeViewModel.SelectedConfigurationCadList)
                {
                    if (configurationCad != null && selectedConfiguration.CadVersion == configurationCad.CadVersion)
                    {
                        InputFileAndFileTypeViewModel.SelectedConfigurationCad = selectedConfiguration;
                    }
                }
            }

            // The checks run in order, and the first one that decides returns. An empty
            // ReaderEnabledCadIdList means no whitelist. readerCadId narrows the list to one type.
            // "100" passes unless both sides would be "100" without enableEnfToEnf. Healing-only
            // types pass only through an AdditionalHealingList rule for this writer. Anything else
            // needs a reader service or an enf2cad component listing its CAD ID.
            var availableOutputFileTypeList = FileType.CreateOutputFileTypeList(_solrevioConfiguration).FindAll(fileType =>
            {
                if (preference.ApplicationConfiguration.ReaderEnabledCadIdList.Any() &&
                    !preference.ApplicationConfiguration.ReaderEnabledCadIdList.Contains(fileType.CadId))
                {
                    return false;
                }

                if (preference.ProductMode == "DRAREZA_VPS" && fileType.CadId == "177")
                {
                    // RemoveAll edits the ExtensionList of the FileType object itself. The output
                    // view model therefore receives the type without these two extensions.
                    fileType.ExtensionList.RemoveAll(ext => ext == "dmu");
                    fileType.ExtensionList.RemoveAll(ext => ext == "dmz");
                    // If removing the two extensions leaves none, the type is dropped entirely
                    // instead of being offered with no extension.
                    if (fileType.ExtensionList.Count == 0)
                    {
                        return false;
                    }
                }

                if (readerCadId != null && readerCadId != fileType.CadId)
                {
                    return false;
                }

                // When "100" does not return true here, it falls through to the later checks
                // rather than being rejected. For example, writer "100" with enableEnfToEnf false
                // still reaches the reader-service and enf2cad tests.
                if (fileType.CadId == "100")
                {
                    if (enableEnfToEnf || writerCadId != "100")
                    {
                        return true;
                    }
                }

                // A healing-only type with no matching rule is not rejected here. It continues to
                // the reader-service check.
                if (CadId.IsHealingOnly(fileType.CadId))
                {
                    foreach (var additionalHealing in preference.ApplicationConfiguration.AdditionalHealingList)
                    {
                        if (additionalHealing.ReaderCadId == fileType.CadId &&
                            additionalHealing.WriterCadIdList.Contains(writerCadId))
                        {
                            return true;
                        }
                    }
                }

                if (preference.SolrevioConfiguration.FindReaderServiceByCadId(fileType.CadId) != null)
                {
                    return true;
                }

                // ENF files can be converted if ADC setting has enf->cad
                return preference.SolrevioConfiguration.ControllerSetting.ComponentList.Components.Any(item =>
                    item.Key == "enf2cad"
                    && item.TypeList.Types.Any(type => type.Key == fileType.CadId)
                );
            });
            // Logs the surviving CAD IDs as a comma-separated list, for example "100,109".
            _logger.DebugFormat("Available output CAD ID list : {0}", string.Join(",", availableOutputFileTypeList.ConvertAll(fileType =>
            {
                return fileType.CadId;
            })));
            // The initial output directory is the newest export history entry. Without one it is
            // the input file's directory, and without an input path it is an empty string.
            OutputFileAndFileTypeViewModel = new FileAndFileTypeViewModel(
                preference.CadConfigurationListList,
                availableOutputFileTypeList,
                userInteraction,
                true,
                _solrevioConfiguration,
                preference.SolrevioModuleDirectory,
                null,
                onlyInstalledComponent,
                writerCadId,
                isPart,
                localProfileTranslationConfiguration,
                _preference.ApplicationConfiguration.SkipInstallCheckCadIdList)
            {
                Directory = localProfileTranslationConfiguration.ExportDirectoryHistory.GetLast() ?? (!string.IsNullOrEmpty(inputFilePath) ? Path.GetDirectoryName(inputFilePath) : "")
            };

            // Find returns null when the input type list has no entry for writerCadId, and that
            // null is what SetOutputFileNameFromInputFile then receives.
            OutputFileAndFileTypeViewModel.SetOutputFileNameFromInputFile(inputFilePath, inputFileTypeList.Find(item => item.CadId == writerCadId));

            // Without a previously used export CAD ID, the output type stays at whatever the view
            // model selected by default.
            if (!string.IsNullOrEmpty(localProfileTranslationConfiguration.PreviousExportCadId))
            {
                _logger.DebugFormat("Set initial output CAD ID by previsouly used {0}", localProfileTranslationConfiguration.PreviousExportCadId);
                OutputFileAndFileTypeViewModel.SetFileTypeByCadId(
                    localProfileTranslationConfiguration.PreviousExportCadId,
                    localProfileTranslationConfiguration.PreviousExportExtension
                );
            }

            if (!string.IsNullOrEmpty(displayName) )
            {
                _displayName = displayName;
            }

            // The option view model's mode follows isCadToCadMode.
            _optionViewModel = new OptionViewModel(userInteraction, preference, isCadToCadMode ? OptionViewModel.Modes.CadToCad : OptionViewModel.Modes.Basic);
            // The FileName null check runs first, so FilePath is only used once a file name
            // exists. A writer "100" input that is already healed skips the DEK step.
            if (writerCadId == "100"
                && InputFileAndFileTypeViewModel.FileName != null
                && OptionViewModel.IsHealedEnf(InputFileAndFileTypeViewModel.FilePath)
            )
            {
                _optionViewModel.IsSkipDek = true;
            }
        }

        /// <summary>
        /// PropertyChanged is raised only when the value actually changes, so repeated assignments
        /// of the same value stay silent.
        /// </summary>
        public bool RunWriterOnMemory
        {
            get { return _runWriterOnMemory; }
            set
            {
                if (_runWriterOnMemory != value)
                {
                    _runWriterOnMemory = value;
                    OnPropertyChanged("RunWriterOnMemory");
                }
            }
        }

        public Visibility InputSettingVisibility
        {
            get
            {
                if (_isCadPluginMode)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The title is recomputed on every read. The selected versioned CAD name is preferred over
        /// the file type name, and "*" is used before the output model exists. In CAD-to-CAD mode
        /// the caller's title is ignored.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                string outputCadName = "*";
                if (OutputFileAndFileTypeViewModel != null)
                {
                    outputCadName =
                        OutputFileAndFileTypeViewModel.SelectedConfigurationCad == null
                        ? OutputFileAndFileTypeViewModel.SelectedFileType.DisplayName
                        : OutputFileAndFileTypeViewModel.SelectedConfigurationCad.CadWithVersionDisplayName;
                }
                if (_isCadToCadMode)
                {
                    var inputCadName =
                        InputFileAndFileTypeViewModel.SelectedConfigurationCad == null
                        ? InputFileAndFileTypeViewModel.SelectedFileType.DisplayName
                        : InputFileAndFileTypeViewModel.SelectedConfigurationCad.CadWithVersionDisplayName;
                    // TitleConvertFrom receives the input name first and the output name second.
                    return string.Format(Resources.TitleConvertFrom, inputCadName, outputCadName);

                }
                if (!string.IsNullOrEmpty(_displayName))
                {
                    return _displayName;
                }
                return string.Format(Resources.TitleSaveAs, outputCadName);
            }
            // The setter only stores the value in the base class. The getter above never reads it
            // back.
            protected set
            {
                base.DisplayName = value;
            }
        }

        public string InputLabel
        {
            get
            {
                // The input label shows the plain input text unless the dialog runs in plugin
                // mode.
                return _isCadPluginMode == false ? Resources.Input : Resources.TargetToSave;
            }
        }

        /// <summary>
        /// Builds the writer, reader and optional DEK components from the current dialog state,
        /// applies option and config parameters, and picks a post-process. It mutates and returns
        /// the single translation object created in the constructor, with new writer and reader
        /// components on each call.
        /// </summary>
        public CadToCadTranslation PrepareCadToCadTranslation()
        {
            // When the input CAD is not installed, this configuration stays empty. It has no
            // install directory, version or elybatch entry.
            var writerCadConfiguration = new CadConfiguration();

            var inputConfigurationCad = InputFileAndFileTypeViewModel.SelectedConfigurationCad;
            // 入力CADがインストールされている場合
            if (inputConfigurationCad != null)
            {
                writerCadConfiguration.CadInstallationDirectory = inputConfigurationCad.CadInstallDir;
                writerCadConfiguration.CadVersion = inputConfigurationCad.CadVersion;
                // The input side uses the "writer" elybatch entry and the output side uses the
                // "reader" entry, matching the WriterComponent and ReaderComponent roles.
                writerCadConfiguration.ElybatchConfig = inputConfigurationCad.GetElybatchConfig("writer");
            }

            // ここで入力CADの「初期変換プロセス(e.g. SOLREVIO_LDM)」を設定している
            var inputServiceId = InputFileAndFileTypeViewModel.FindSelectedServiceId();
            // Every call builds a new writer component, replacing any internal components and
            // parameters that an earlier call attached.
            _cadToCadTranslation.WriterComponent = new SolrevioComponent(inputServiceId, _solrevioConfiguration)
            {
                CadConfiguration = writerCadConfiguration
            };

            // 入力CADに「追加の初期変換プロセス(DRAREZA VPSの場合のPrecacheとVpsConfig)」がある場合、「初期変換プロセス」と併せて設定している
            var internalServiceList = _preference.SolrevioConfiguration.GetInternalServiceList(inputServiceId);
            // Internal services are added in list order. A service for which
            // CreateSolrevioComponent returns null is skipped without notice.
            if (internalServiceList != null)
            {
                foreach (var internalService in internalServiceList.Items)
                {
                    var internalComponent = _preference.CreateSolrevioComponent(internalService.Id);
                    if (internalComponent != null)
                    {
                        _cadToCadTranslation.WriterComponent.InternalComponentList.Add(internalComponent);
                    }
                }
            }

            var outputServiceId = OutputFileAndFileTypeViewModel.FindSelectedServiceId();
            // OutputFilePath is set only when both directory and file name are non-empty. It may
            // stay null, and the DRAREZA_VPS post-process checks for that.
            if (!string.IsNullOrEmpty(OutputFileAndFileTypeViewModel.Directory)
                && !string.IsNullOrEmpty(OutputFileAndFileTypeViewModel.FileName))
            {
                _cadToCadTranslation.OutputFilePath = OutputFileAndFileTypeViewModel.FilePath;
            }
            // OutputDirectory is always overwritten, even with an empty string, unlike
            // OutputFilePath above.
            _cadToCadTranslation.OutputDirectory = OutputFileAndFileTypeViewModel.Directory;
            var readerCadConfiguration = new CadConfiguration();
            var outputConfigurationCad = OutputFileAndFileTypeViewModel.SelectedConfigurationCad;

            // 出力CADがインストールされている場合
            if (outputConfigurationCad != null)
            {
                readerCadConfiguration.CadInstallationDirectory = outputConfigurationCad.CadInstallDir;
                readerCadConfiguration.CadVersion = outputConfigurationCad.CadVersion;
                readerCadConfiguration.ElybatchConfig = outputConfigurationCad.GetElybatchConfig("reader");

                // ReaderCadVersion is set only for an installed output CAD. Otherwise it keeps any
                // earlier value.
                _cadToCadTranslation.ReaderCadVersion = outputConfigurationCad.CadVersion;
            }

            // ここで出力CADの「終了変換プロセス(e.g. LDM_SOLREVIO)」を設定している
            _cadToCadTranslation.ReaderComponent = new SolrevioComponent(outputServiceId, _solrevioConfiguration)
            {
                CadConfiguration = readerCadConfiguration
            };

            // 出力CADに「追加の終了変換プロセス」がある場合、「終了変換プロセス」と同様に設定している
            internalServiceList = _preference.SolrevioConfiguration.GetInternalServiceList(outputServiceId);
            if (internalServiceList != null)
            {
                foreach (var internalService in internalServiceList.Items)
                {
                    var internalComponent = _preference.CreateSolrevioComponent(internalService.Id);
                    if (internalComponent != null)
                    {
                        _cadToCadTranslation.ReaderComponent.InternalComponentList.Add(internalComponent);
                    }
                }
            }

            // A null selected type on either side throws here. The OK command catches that and
            // shows the message.
            var inputCadId = InputFileAndFileTypeViewModel.SelectedFileType.CadId;
            var outputCadId = OutputFileAndFileTypeViewModel.SelectedFileType.CadId;

            // The order matters. The CAD pair is set, option data is reloaded, and the step
            // parameters are written into the components. The non-editable defaults applied later
            // then overwrite any option value with the same key.
            _optionViewModel.SetToFromCadId(inputCadId, outputCadId, InputFileAndFileTypeViewModel, OutputFileAndFileTypeViewModel);
            _optionViewModel.LoadOptionData(false, true);
            _optionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.CAD2ENF, _cadToCadTranslation.WriterComponent);
            _optionViewModel.SetSolrevioParameterTo(OptionViewModel.Steps.ENF2CAD, _cadToCadTranslation.ReaderComponent);

            // IsSkipDek is set to true here, and nothing in this class sets it back to false. The
            // shared option view model keeps that value for later calls.
            if (outputCadId == "177")
            {
                // ENF_HEAL はスキップし、DEKのパラメータを出力CADのパラメータに追記する
                _optionViewModel.IsSkipDek = true;
                var dekParameterSet = _optionViewModel.GetSolrevioParameterSet(OptionViewModel.Steps.DEK, "dek");
                // The DEK parameters become an INI-style section. For example, parameters A=1 and
                // B=2 append "[DEK]\nA=1\nB=2\n", followed by the DEK set's own additional text.
                var dekText = "[DEK]\n";
                foreach (var dekParameter in dekParameterSet.ParameterList)
                {
                    dekText += dekParameter.Key + "=" + dekParameter.Value + "\n";
                }
                _cadToCadTranslation.ReaderComponent.ParameterSet.AdditionalText += dekText;
                _cadToCadTranslation.ReaderComponent.ParameterSet.AdditionalText += dekParameterSet.AdditionalText;
            }
            else if (outputCadId == "130")
            {
                // Dynamo CATIA版の場合 ENF_HEAL はスキップ
                _optionViewModel.IsSkipDek = true;
            }

            // Only non-editable entries are applied from the application configuration. Editable
            // ones are left to the option values already written.
            var appConfig = _preference.ApplicationConfiguration;
            if (appConfig != null)
            {
                // CAD_WRITER固有のデフォルト値が設定されていたら反映 (非編集項目)
                if (appConfig.WriterCadIdToParameterList.ContainsKey(inputCadId))
                {
                    // A parameter with a TargetCadId is applied only when the output CAD matches.
                    // For example, an entry targeting "109" is ignored when the output is "177".
                    foreach (var param in appConfig.WriterCadIdToParameterList[inputCadId])
                    {
                        if (!param.IsEditable)
                        {
                            // 出力CAD指定がなければ常に反映、あれば合致した場合のみ反映
                            if (param.TargetCadId == null || param.TargetCadId == outputCadId)
                            {
                                _cadToCadTranslation.WriterComponent.OverwriteParameter(param.KeyName, param.Value);
                            }
                        }
                    }
                }
                // CAD_READER固有のデフォルト値が設定されていたら反映 (非編集項目)
                if (appConfig.ReaderCadIdToParameterList.ContainsKey(outputCadId))
                {
                    foreach (var param in appConfig.ReaderCadIdToParameterList[outputCadId])
                    {
                        if (!param.IsEditable)
                        {
                            // 入力CAD指定がなければ常に反映、あれば合致した場合のみ反映
                            if (param.SourceCadId == null || param.SourceCadId == inputCadId)
                            {
                                _cadToCadTranslation.ReaderComponent.OverwriteParameter(param.KeyName, param.Value);
                            }
                        }
                    }
                }
                // 出力CADが177の場合 ENF_HEAL固有のデフォルト値が設定されていたら反映
                if (outputCadId == "177")
                {
                    // These DEK defaults are appended after the [DEK] section built above as
                    // KEY=VALUE lines. For example, key K with value V adds "K=V\n".
                    foreach (var param in appConfig.DekParameterList)
                    {
                        if (!param.IsEditable)
                        {
                            _cadToCadTranslation.ReaderComponent.ParameterSet.AdditionalText += $"{param.KeyName}={param.Value}\n";
                        }
                    }
                }
            }

            // A DEK component is created only when the step is not skipped. Otherwise DekComponent
            // keeps whatever it already held.
            if (!_optionViewModel.IsSkipDek)
            {
                // FindCadConfigurationListByCadId("dek") returning null, or returning an empty
                // list, throws here. The OK command reports that as an error.
                var optimizerCadConfiguration = new CadConfiguration
                {
                    ElybatchConfig = _preference.FindCadConfigurationListByCadId("dek").ConfigurationList.First().GetElybatchConfig("optimizer")
                };
                _cadToCadTranslation.DekComponent = new SolrevioComponent("dek", _solrevioConfiguration)
                {
                    ParameterSet = _optionViewModel.GetSolrevioParameterSet(OptionViewModel.Steps.DEK, "dek"),
                    CadConfiguration = optimizerCadConfiguration
                };
            }

            // ReaderCadId must be set before the on-memory check below, which reads it back
            // through the property.
            _cadToCadTranslation.ReaderCadId = OutputFileAndFileTypeViewModel.SelectedFileType.CadId;

            // Iware on-memoryは入出力両方が109のときだけサポート
            var readerCadConfig = _preference.FindCadConfigurationListByCadId(CadToCadTranslation.ReaderCadId);
            // For example, input "109", output "109", an on-memory reader configuration and
            // RunWriterOnMemory true give an on-memory reader that reads from
            // WorkingDirectory\2_input. Any other combination leaves RunReaderOnMemory unchanged.
            if (readerCadConfig != null
                && readerCadConfig.IsOnMemoryMode
                && inputCadId == "109"
                && CadToCadTranslation.ReaderCadId == "109"
                && RunWriterOnMemory)
            {
                _cadToCadTranslation.RunReaderOnMemory = true;
                _cadToCadTranslation.OnMemoryReaderInputDirectory =
                    Path.Combine(_cadToCadTranslation.WorkingDirectory, "2_input");
            }

            _cadToCadTranslation.RunWriterOnMemory = RunWriterOnMemory;
            _cadToCadTranslation.WriterCadId = inputCadId;

            // In DRAREZA_VPS mode the post-process needs a concrete output file. Without one it is
            // skipped. Any failure here is only logged, so the job can still be queued without a
            // post-process step.
            if (_preference.ProductMode == "DRAREZA_VPS")
            {
                try
                {
                    if (string.IsNullOrEmpty(_cadToCadTranslation.OutputFilePath))
                    {
                        _logger.Warn("Output file path is empty. Skip postprocess");
                    }
                    else
                    {
                        var drarezaVpsUtil = new DrarezaVpsUtil(_preference);
                        _cadToCadTranslation.PostProcessCommand = drarezaVpsUtil.Creo2VpsAfterExepath;
                        // Only the file name of the ini for the input CAD is kept, and it is
                        // placed under the working directory, next to the post-process log.
                        var iniPath = Path.Combine(_cadToCadTranslation.WorkingDirectory, Path.GetFileName(drarezaVpsUtil.Creo2VpsIniPath(inputCadId)));
                        var prmLog = Path.Combine(_cadToCadTranslation.WorkingDirectory, "Creo2VpsAfter.log");
                        // The arguments come out as -i "output file" -f "working ini" -L "working
                        // log", each quoted so paths with spaces survive.
                        _cadToCadTranslation.PostProcessCommandArgs = string.Format("-i \"{0}\" -f \"{1}\" -L \"{2}\"", _cadToCadTranslation.OutputFilePath, iniPath, prmLog);
                        // If the reader parameters contain PostProcessIni, it is pointed at the
                        // same working-directory ini that the post-process command receives.
                        var postProcessIniParameter = _cadToCadTranslation.ReaderComponent.ParameterSet.ParameterList.FirstOrDefault(prm => prm.Key == "PostProcessIni");
                        if (postProcessIniParameter != null)
                        {
                            postProcessIniParameter.Value = iniPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception in setting post process command");
                    _logger.Error(ex.Message);
                }
            }
            else
            {
                string postCommand;
                string postCommandArgs;
                // Outside DRAREZA_VPS, a post-process is set only when the env key is configured
                // and GetPostProcessCommandInfo returns true. OutputFilePath may be null at this
                // point.
                if (!string.IsNullOrEmpty(_preference.ApplicationConfiguration.PostProcessCommandEnvKey)
                    && _preference.GetPostProcessCommandInfo(_cadToCadTranslation.OutputFilePath, out postCommand, out postCommandArgs))
                {
                    _cadToCadTranslation.PostProcessCommand = postCommand;
                    _cadToCadTranslation.PostProcessCommandArgs = postCommandArgs;
                }
            }

            // The caller gets the same object that this view model keeps and later serializes.
            return _cadToCadTranslation;
        }

        private CommandViewModel _okCommandViewModel;
        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    // The command can run only while the output side resolves to a service ID. Its
                    // steps run in a fixed order: prepare, confirm components, update the VPS ini,
                    // stamp, serialize and enqueue. Only after that does it record history and
                    // close.
                    _okCommandViewModel = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.Ok, new RelayCommand(
                        param =>
                        {
                            // Any failure while building the job cancels OK with an error log and
                            // a message, and the dialog stays open.
                            try
                            {
                                PrepareCadToCadTranslation();
                            }
                            catch (Exception ex)
                            {
                                _logger.ErrorFormat("{0}", ex.Message);
                                MessageBox.Show(ex.Message);
                                return;
                            }
                            // オプション画面での設定項目についてコンポーネントの有無を確認
                            if (!_optionViewModel.ConfirmInternalCadConfiguration())
                            {
                                // Returning here leaves the dialog open with nothing enqueued.
                                return;
                            }
                            // In DRAREZA_VPS mode a failed ini update aborts OK before anything is
                            // queued.
                            if (_preference.ProductMode == "DRAREZA_VPS" && !string.IsNullOrEmpty(_cadToCadTranslation.WorkingDirectory))
                            {
                                if (!new DrarezaVpsUtil(_preference).ApplyCreo2VpsTempPrmToDrarezaVpsIni(_cadToCadTranslation.WorkingDirectory, _cadToCadTranslation.WriterCadId))
                                {
                                    return;
                                }
                            }
                            // StartedAt is stamped before serialization so that it is included in
                            // the queued job data.
                            _cadToCadTranslation.StartedAt = DateTime.Now;

                            _logger.InfoFormat("Enquque CAD to CAD job : {0}", _cadToCadTranslation.WorkingDirectory);
                            // The scheduler receives this serialized string. Later changes to the
                            // translation object do not affect the queued job.
                            var inputJson = _cadToCadTranslation.Serialize();
                            _logger.DebugFormat("Input data : {0}", inputJson);
                            _jobScheduler.EnqueueJob(_cadToCadTranslation.WorkingDirectory, JobSchedulerOption.CommandType.CadToCad, inputJson);

                            // IsOk is set only after the job is enqueued. Every earlier return
                            // leaves it false.
                            IsOk = true;
                            // The temp configuration is removed and then reloaded, so the history,
                            // CAD ID and versions recorded below are written into a freshly loaded
                            // configuration before Save.
                            TranslationConfiguration.RemoveTempFile();
                            var tempTranslationConfiguration = TranslationConfiguration.Load(true);
                            tempTranslationConfiguration.ExportDirectoryHistory.Add(OutputFileAndFileTypeViewModel.Directory);
                            var cadId = OutputFileAndFileTypeViewModel.SelectedFileType.CadId;
                            tempTranslationConfiguration.PreviousExportCadId = cadId;
                            // This takes the first extension of the selected type; a type with an
                            // empty ExtensionList records none.
                            var extension = OutputFileAndFileTypeViewModel.SelectedFileType.ExtensionList.FirstOrDefault();
                            tempTranslationConfiguration.PreviousExportExtension = extension;
                            if (OutputFileAndFileTypeViewModel.SelectedConfigurationCad != null)
                            {
                                // The version is stored per output CAD ID. The indexer overwrites
                                // an existing entry for the same CAD.
                                tempTranslationConfiguration.PreviousExportCadIdToElVersion[cadId] = OutputFileAndFileTypeViewModel.SelectedConfigurationCad.CadVersion;
                            }
                            // The input CAD version is remembered only in CAD-to-CAD mode and only
                            // when an installed input configuration is selected.
                            if (_isCadToCadMode && InputFileAndFileTypeViewModel.SelectedConfigurationCad != null)
                            {
                                var key = InputFileAndFileTypeViewModel.SelectedFileType.CadId;
                                tempTranslationConfiguration.PreviousImportCadIdToElVersion[key] = InputFileAndFileTypeViewModel.SelectedConfigurationCad.CadVersion;
                            }
                            tempTranslationConfiguration.Save();
                            base.OnRequestClose();
                        },
                        param => { return OutputFileAndFileTypeViewModel.FindSelectedServiceId() != null; }
                        ));
                }
                return _okCommandViewModel;
            }
        }

        private CommandViewModel _cancelCommandViewModel;
        public CommandViewModel CancelCommandViewModel
        {
            get
            {
                if (_cancelCommandViewModel == null)
                {
                    _cancelCommandViewModel = new CommandViewModel(
                        Elysium.ApplicationBase.Properties.Resources.Cancel,
                        new RelayCommand(
                            param =>
                            {
                                // Cancel enqueues nothing and leaves IsOk false.
                                TranslationConfiguration.RemoveTempFile();
                                // Cancel discards the temp translation config and, in DRAREZA_VPS
                                // mode, the temporary VPS files too.
                                if (_preference.ProductMode == "DRAREZA_VPS")
                                {
                                    var drarezaVpsUtil = new DrarezaVpsUtil(_preference);
                                    drarezaVpsUtil.RemoveTempFiles();
                                }
                                base.OnRequestClose();
                                return;
                            }
                        )
                    );
                }
                return _cancelCommandViewModel;
            }
        }

        private CommandViewModel _optionCommandViewModel;

        public CommandViewModel OptionCommandViewModel
        {
            get
            {
                if (_optionCommandViewModel == null)
                {
                    _optionCommandViewModel = new CommandViewModel(
                        Elysium.ApplicationBase.Properties.Resources.TranslationOption + "...",
                        new RelayCommand(
                            param =>
                            {
                                // 開いた時点のreader/writer CAD IDで変換オプションを設定する。
                                var inputCadId = InputFileAndFileTypeViewModel.SelectedFileType.CadId;
                                // These IDs are captured when the window opens. Because the window
                                // is modal, they still match the dialog selections when the
                                // options are saved below.
                                var outputCadId = OutputFileAndFileTypeViewModel.SelectedFileType.CadId;
                                _optionViewModel.SetToFromCadId(inputCadId, outputCadId, InputFileAndFileTypeViewModel, OutputFileAndFileTypeViewModel);

                                // The window is bound to the long-lived shared option view model,
                                // not to a new copy.
                                var window = new OptionWindow()
                                {
                                    DataContext = _optionViewModel
                                };

                                // 言語のコンボボックスが変更されたときに表示を更新する
                                EventHandler<EventArgs> updateViewBasicFunc = (sender, e) =>
                                {
                                    window.GenerateBasicOptions();
                                };

                                // Encapsulate the usage of the window inside this method.
                                // The window is closed only on this method, by handling the RequestClose Event
                                EventHandler handler = null;
                                // The handler unsubscribes the language-update hook before closing
                                // the window. Both handlers leave the shared option view model once
                                // the window has closed.
                                handler = delegate
                                {
                                    _optionViewModel.UpdateViewBasic -= updateViewBasicFunc;
                                    window.Close();
                                };
                                // Both handlers are attached before ShowDialog so that they are in
                                // place while the window is open.
                                _optionViewModel.RequestClose += handler;

                                _optionViewModel.UpdateViewBasic += updateViewBasicFunc;

                                // Option data is reloaded each time the window opens. A load
                                // failure closes the window and shows the error. CadListItems is
                                // reset to null only after a successful load.
                                window.Loaded += (s, e) =>
                                {
                                    try
                                    {
                                        // データが不正の場合はエラーになる
                                        _optionViewModel.LoadOptionData(false, true);
                                        _optionViewModel.CadListItems = null;
                                    }
                                    catch (Exception ex)
                                    {
                                        window.Close();
                                        MessageBox.Show(ex.Message);
                                    }
                                };

                                // ShowDialog blocks until the window closes. Both handlers are
                                // then detached so that the shared view model keeps no reference
                                // to this window after repeated openings.
                                window.ShowDialog();
                                _optionViewModel.RequestClose -= handler;
                                _optionViewModel.UpdateViewBasic -= updateViewBasicFunc;
                                // The options are saved only when the option view model reports
                                // OK, and they are saved under the CAD pair captured when the
                                // window opened.
                                if (_optionViewModel.IsOk)
                                {
                                    _optionViewModel.SaveTranslationConfigurationFile(inputCadId, outputCadId);
                                    _optionViewModel.SaveDrarezaVpsTempPrm();
                                }
                            })
                        );
                }
                return _optionCommandViewModel;
            }
        }
    }
}

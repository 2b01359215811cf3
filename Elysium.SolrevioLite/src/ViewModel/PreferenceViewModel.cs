/*
 * Backs the preference window with a new Preference built from the one passed in. Every bound
 * property reads and writes that instance, and OK saves it. Most bool and string properties pass
 * straight through to it and raise change notification only when the value actually changes. The
 * Visibility properties turn application configuration flags into tab and control visibility. OK
 * saves the preference for all users or the current user, as the constructor was told, and closes
 * only if the save succeeds; Cancel closes without saving.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Properties;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Elysium.SolrevioLite.ViewModel
{
    /// <summary>
    /// 各種設定画面の ViewModel
    /// </summary>
    public sealed class PreferenceViewModel : WorkspaceViewModel
    {
        #region constructor

        /// <summary>
        /// Built from the caller's Preference in the constructor. Every property here and the OK
        /// save work on this instance.
        /// </summary>
        readonly Preference _preference;

        /// <summary>
        /// One wrapper for each CAD configuration list, in the same order, built once during
        /// construction.
        /// </summary>
        List<CadPreferenceViewModel> _cadPreferenceViewModelList;

        /// <summary>
        /// PreferenceViewModel クラスの新しいインスタンスを初期化します。
        /// </summary>
        public PreferenceViewModel(Preference preference, bool saveToAllUser = false)
        {
            this.IsOk = false;
            _preference = new Preference(preference);
            _saveToAllUser = saveToAllUser;

            DisplayName = ApplicationBase.Properties.Resources.Preference;
            // Must run after _preference is assigned, because it reads that instance's CAD
            // configuration lists.
            InitializeCadPreferenceViewModelList();

            // The ATS fields get fixed starting values on every construction. They are not read
            // from the preference, and nothing here writes them back.
            AtsLoginName = "admin";
            AtsPassword = "admin";
            AtsUploadFileServerId = 1;
            AtsUploadFileServerPath = @"\\fileserver.example\workdir\atstest\upload";

            // Created last and given this instance, so every other field is already set when
            // DevViewModel receives it.
            this.DevViewModel = new DevViewModel(this);
        }

        /// <summary>
        /// Cad リストの初期化
        /// </summary>
        void InitializeCadPreferenceViewModelList()
        {
            // ConvertAll keeps the source order, so index i of the wrapper list matches index i of
            // the configuration lists.
            _cadPreferenceViewModelList = _preference.CadConfigurationListList.ConvertAll<CadPreferenceViewModel>(
                list => new CadPreferenceViewModel(list)
            );
        }

        #endregion

        #region Properties

        #region IsOk
        /// <summary>
        /// False from construction onward. It becomes true only when OK's save succeeds, and Cancel
        /// sets it false again.
        /// </summary>
        public bool IsOk { get; set; }
        #endregion IsOk
        #region DevViewModel

        public DevViewModel DevViewModel { get; private set; }

        #endregion DevViewModel
        /// <summary>
        /// Preferenceを格納
        /// </summary>
        public Preference Preference
        {
            get
            {
                return _preference;
            }
        }
        #region AtsUrl

        /// <summary>
        /// 外部連携サーバURL
        /// </summary>
        public string AtsUrl
        {
            // Read-only here; the value comes only from the preference.
            get => _preference.AtsUrl;
        }
        #endregion AtsUrl

        #region LicenseServer
        /// <summary>
        /// Writes straight into the preference. Assigning the same string again raises no
        /// notification.
        /// </summary>
        public string LicenseServer
        {
            get { return _preference.LicenseServer; }
            set
            {
                if (_preference.LicenseServer != value)
                {
                    _preference.LicenseServer = value;
                    OnPropertyChanged(nameof(LicenseServer));
                }
            }
        }
        #endregion LicenseServer

        #region LicensePort
        public string LicensePort
        {
            get { return _preference.LicensePort; }
            set
            {
                if (_preference.LicensePort != value)
                {
                    _preference.LicensePort = value;
                    OnPropertyChanged(nameof(LicensePort));
                }
            }
        }
        #endregion LicensePort

        #region SaveToAllUser

        /// <summary>
        /// Set once by the constructor.
        /// </summary>
        readonly bool _saveToAllUser;
        public bool SaveToAllUser
        {
            get
            {
                return _saveToAllUser;
            }
        }
        #endregion SaveToAllUser

        #region ElysiumLicenseConfigurationVisibility

        /// <summary>
        /// License Configuration タブの表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public System.Windows.Visibility ElysiumLicenseConfigurationVisibility
        {
            get
            {
                // Collapsed exactly when license configuration is disabled in the application
                // configuration.
                return _preference.ApplicationConfiguration.IsElysiumLicenseConfigurationDisabled ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        #endregion ElysiumLicenseConfigurationVisibility
        #region SelectLicenseTab

        public bool SelectLicenseTab
        {
            // The license tab is selected exactly when it is visible, so a hidden tab is never the
            // selected one.
            get { return this.ElysiumLicenseConfigurationVisibility == Visibility.Visible; }
        }

        #endregion SelectLicenseTab
        #region AdvancedFeatureVisibility

        /// <summary>
        /// Advanced Feature の表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public System.Windows.Visibility AdvancedFeatureVisibility
        {
            get
            {
                // Always Visible; no flag is consulted.
                return Visibility.Visible;
            }
        }
        #endregion AdvancedFeatureVisibility
        #region UseSolrevioFeatureTabVisibility

        /// <summary>
        /// Use Solrevio Feature タブの表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public Visibility UseSolrevioFeatureTabVisibility
        {
            get
            {
                // The tab is hidden only when the Solrevio feature is disabled and Dfx is not
                // enabled. If either is available, the tab stays.
                if (_preference.ApplicationConfiguration.DisableSolrevioFeature && !_preference.ApplicationConfiguration.EnableDfxFeature)
                    return  Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UseSolrevioFeatureVisibility
        #region UseSolrevioFeatureVisibility

        /// <summary>
        /// Use Solrevio Feature に対する表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public Visibility UseSolrevioFeatureVisibility
        {
            get
            {
                // Unlike the tab visibility, this check ignores Dfx. The control is hidden when
                // the feature is disabled or a non-empty fixed scenario directory is set. For
                // example, with the feature disabled and Dfx enabled, the tab shows but this
                // control does not.
                if (_preference.ApplicationConfiguration.DisableSolrevioFeature || !string.IsNullOrEmpty(_preference.ApplicationConfiguration.FixedScenarioDirectory))
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UseSolrevioFeatureVisibility
        #region UseSolrevioFeature

        /// <summary>
        /// Use Solrevio Feature モードを格納
        /// </summary>
        public bool UseSolrevioFeature
        {
            get
            {
                return _preference.UseSolrevioFeature;
            }

            set
            {
                // Stores into the preference and notifies only on a real change. The literal name
                // passed must match the property name for bindings to update.
                if (_preference.UseSolrevioFeature != value)
                {
                    _preference.UseSolrevioFeature = value;
                    OnPropertyChanged("UseSolrevioFeature");
                }
            }
        }
        #endregion UseSolrevioFeature
        #region UseDfxFeatureVisibility

        /// <summary>
        /// Use Dfx Feature に対する表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public Visibility UseDfxFeatureVisibility
        {
            get
            {
                // Depends only on EnableDfxFeature, while the tab visibility above also looks at
                // DisableSolrevioFeature.
                if (!_preference.ApplicationConfiguration.EnableDfxFeature)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UseDfxFeatureVisibility
        #region UseDfxFeature

        /// <summary>
        /// Use Dfx Feature モードを格納
        /// </summary>
        public bool UseDfxFeature
        {
            get
            {
                // Maps to the preference's EnableDfx, which has a different name from this
                // property.
                return _preference.EnableDfx;
            }

            set
            {
                if (_preference.EnableDfx != value)
                {
                    _preference.EnableDfx = value;
                    OnPropertyChanged("UseDfxFeature");
                }
            }
        }
        #endregion UseDfxFeature
        #region UseOpenInEditor

        /// <summary>
        /// Open In Editor モードを格納
        /// </summary>
        public bool UseOpenInEditor
        {
            get
            {
                // Maps to the preference's EnableOpenInEditor and follows the same
                // notify-only-on-change pattern.
                return _preference.EnableOpenInEditor;
            }

            set
            {
                if (_preference.EnableOpenInEditor != value)
                {
                    _preference.EnableOpenInEditor = value;
                    OnPropertyChanged("UseOpenInEditor");
                }
            }
        }
        #endregion UseOpenInEditor
        #region UseOpenInEditorVisibility

        /// <summary>
        /// Open In Editor モードの表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public System.Windows.Visibility UseOpenInEditorVisibility
        {
            get
            {
                // Shown only when the application configuration enables the open-in-editor
                // feature.
                if (!_preference.ApplicationConfiguration.EnableOpenInEditorFeature)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion UseOpenInEditorVisibility

        #region MoreOptionsCadTabVisibility
        /// <summary>
        /// More Options に対する表示モードを格納
        /// Visible: 表示
        /// Collapsed: 非表示
        /// </summary>
        public Visibility MoreOptionsCadTabVisibility
        {
            get
            {
                //configで DisableMoreOptionsCad指定されていたら非表示
                if (_preference.ApplicationConfiguration.DisableMoreOptionsCad)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        #endregion MoreOptionsVisibility

        #region SelectMoreOptionsCadTab
        public bool SelectMoreOptionsCadTab
        {
            // Always true, unlike SelectLicenseTab, which depends on visibility.
            get { return true; }
        }
        #endregion SelectMoreOptionsCadTab

        #region AtsLoginName

        /// <summary>
        /// The ATS values are plain auto-properties with no change notification. They exist only in
        /// this view model and are never passed to Save.
        /// </summary>
        public string AtsLoginName { get; set; }
        #endregion AtsLoginName
        #region AtsPassword

        public string AtsPassword { get; set; }
        #endregion AtsPassword
        #region AtsUploadFileServerId

        public int AtsUploadFileServerId { get; set; }
        #endregion AtsUploadFileServerId
        #region AtsUploadFileServerPath

        public string AtsUploadFileServerPath { get; set; }
        #endregion AtsUploadFileServerPath
        #region CadPreferenceViewModelList

        /// <summary>
        /// Cad List を格納
        /// </summary>
        public List<CadPreferenceViewModel> CadPreferenceViewModelList => _cadPreferenceViewModelList;
        #endregion CadPreferenceViewModelList

        #region PreferenceWindowIcon

        /// <summary>
        /// Preferenceウインドウのアイコンを格納
        /// </summary>
        public string PreferenceWindowIcon
        {
            get
            {
                // A fixed icon path, returned as a string for the window to bind to.
                return "/Frontend_icon_SL_SC_w256.ico";
            }
        }
        #endregion PreferenceWindowIcon

        #region AboutLicensesCommandViewModel

        CommandViewModel _aboutLicensesCommandViewModel;

        public CommandViewModel AboutLicensesCommandViewModel
        {
            get
            {
                if (_aboutLicensesCommandViewModel == null)
                {
                    _aboutLicensesCommandViewModel = new CommandViewModel(
                        SolrevioLite.Properties.Resources.AboutLicenses,
                        new RelayCommand(param =>
                        {
                            try
                            {
                                // Any exception from starting the notices path is caught and
                                // dropped, so a failure gives no visible result. The can-execute
                                // always returns true.
                                Process.Start(_preference.ThirdPartyNoticesPath);
                            }
                            catch
                            {
                            }
                        }, param => true)); // どんな条件であっても実行化とする
                }
                return _aboutLicensesCommandViewModel;
            }
        }
        #endregion AboutLicensesCommand

        #region DisplayTranslationListOnStart

        public bool DisplayTranslationListOnStart
        {
            get
            {
                // Passes straight through to the preference with the same change-only
                // notification.
                return this._preference.DisplayTranslationListOnStart;
            }

            set
            {
                if (this._preference.DisplayTranslationListOnStart != value)
                {
                    this._preference.DisplayTranslationListOnStart = value;
                    OnPropertyChanged("DisplayTranslationListOnStart");
                }
            }
        }
        #endregion DisplayTranslationListOnStart

        #region IsRevertMessageButtonEnabled

        /// <summary>
        /// Revert Message と表示したメッセージの再表示設定削除ボタンの有効化フラグを制御する
        /// </summary>
        public bool IsRevertMessageButtonEnabled
        {
            get 
            { 
                // Evaluated on every read, so the button's enabled state reflects the current
                // suppressed-message state each time the command re-queries.
                return Preference.AreThereSuppressedMessage(); 
            }
        }
        #endregion IsRevertMessageButtonEnabled

        #region RevertMessageCommand

        CommandViewModel _revertMessageCommandViewModel;

        /// <summary>
        /// Revert Message と表示したメッセージの再表示設定削除ボタンのコマンド
        /// </summary>
        public CommandViewModel RevertMessageCommandViewModel
        {
            get
            {
                if (_revertMessageCommandViewModel == null)
                {
                    _revertMessageCommandViewModel = new CommandViewModel(
                        Resources.Execute,
                        new RelayCommand(
                            param =>
                            {
                                // Clears the suppressed message ids. The button's state is then
                                // re-checked through the can-execute predicate, which reads
                                // IsRevertMessageButtonEnabled.
                                Preference.ClearSuppressedMessageId();
                            },
                            param =>
                            {
                                return IsRevertMessageButtonEnabled;
                            }
                        )
                    );
                }
                return _revertMessageCommandViewModel;
            }
        }
        #endregion RevertMessageCommand

        #region IsCadShortcutCreated

        public bool IsCadShortcutCreated { get; set; }

        #endregion IsCadShortcutCreated

        #region OkCommandViewModel

        CommandViewModel _okCommandViewModel;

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
                            // IsOk takes Save's result. If the save fails, the window stays open
                            // with IsOk false, so the user can retry or cancel.
                            IsOk =_preference.Save(this.SaveToAllUser);
                            if (IsOk)
                                OnRequestClose();
                        }));
                }
                return _okCommandViewModel;
            }
        }
        #endregion OkCommand
        #region CancelCommandViewModel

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
                           // Cancel never saves. It clears IsOk and closes, so the preference
                           // built in the constructor is simply not written.
                           IsOk = false;
                           OnRequestClose();
                       }));
                }
                return _cancelCommandViewModel;
            }
        }
        #endregion CancelCommand
        #endregion Properties
    }
}

/*
 * Wraps one ConfigurationCad entry for the preference UI, exposing its settings as bindable
 * properties, visibilities and commands that are built on first use. The constructor works out
 * fixed facts once: the display name, whether a plugin folder exists for this CAD version, and
 * which elybatch configuration entries to show. Most getters read straight through to the shared
 * ConfigurationCad, so edits land in the model at once. Commands open modal dialogs. The
 * startup-shortcut command walks every CAD entry held by PreferenceViewModel so the dialog can
 * offer all configured versions, not just this one.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Solrevio.Model;
using static Elysium.SolrevioLite.Model.Preference;
using Elysium.SolrevioLite.Properties;
using Elysium.SolrevioLite.View;
using Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using System;
using ElybatchConfigurationViewModel = Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel.ElybatchConfigurationViewModel;

namespace Elysium.SolrevioLite.ViewModel
{
    public class CadVersionPreferenceViewModel : ViewModelBase
    {
        readonly ConfigurationCad _configuration;
        readonly PreferenceViewModel _preferenceViewModel;
        readonly string _cadVersionDisplayName;
        readonly Window _ownerWindow;
        /// <summary>
        /// Fixed at construction. It is true only when CadId is set and a folder
        /// CadPluginDir/CadId/&lt;framework directory name&gt; exists. It stays false when
        /// CadPluginDir is null. It controls PrepareCadStartupVisibility, the startup command's
        /// CanExecute and IsDetailedConfigurationSupported.
        /// </summary>
        readonly bool _isCadPluginSupported;
        readonly UserInteraction _userInteraction;

        /// <summary>
        /// Each picker is created the first time its property getter runs;
        /// CadInstallationSelectionCommandViewModel decides which of the two the view gets.
        /// </summary>
        DirectorySelectionCommandViewModel _cadInstallDirSelectionCommandViewModel;
        FileSelectionCommandViewModel _cadInstallDirFileSelectionCommandViewModel;

        CommandViewModel _openElybatchConfigurationCommandViewModel;
        CommandViewModel _showDetailedConfigurationCommandViewModel;

        CommandViewModel _prepareCadStartupCommandViewModel;
        /// <summary>
        /// Filled once in the constructor and not rebuilt later, so a later change to the
        /// reader-configuration setting does not change the entries.
        /// </summary>
        public List<ElybatchConfigurationViewModel> ElybatchConfigurationViewModelList { get; set; }

        public CadVersionPreferenceViewModel(ConfigurationCad configuration, PreferenceViewModel preferenceViewModel, UserInteraction userInteraction, Window ownerWindow)
        {
            _configuration = configuration;
            _preferenceViewModel = preferenceViewModel;
            _userInteraction = userInteraction;
            _ownerWindow = ownerWindow;

            _cadVersionDisplayName = InstallerHelper.Common.CreateCadWithVersionDisplayName(configuration.CadId, _configuration.CadVersionDisplayName);

            // This directory name is the last path segment used when probing for the plugin folder
            // below.
            string fwConfigDirectoryName = InstallerHelper.Common.ConvertElVersionToFwDirectoryName(configuration.CadId, configuration.CadVersion);

            // Without a CadId no plugin path can be built, so plugin support is off.
            if (null == configuration.CadId)
            {
                _isCadPluginSupported = false;
            }
            else if (null != preferenceViewModel.Preference.CadPluginDir)
            {
                string cadPluginDirPath = Path.Combine(preferenceViewModel.Preference.CadPluginDir, configuration.CadId, fwConfigDirectoryName);
                _isCadPluginSupported = Directory.Exists(cadPluginDirPath);
            }

            // Decides whether "reader" entries appear at all, and is read only once, here.
            bool isReaderConfigurationEnabled = _preferenceViewModel.Preference.IsReaderConfigurationEnabled(configuration.CadId);

            ElybatchConfigurationViewModelList = new List<ElybatchConfigurationViewModel>();
            // Basic and parameter definitions are skipped. A definition with no Target yields a
            // "writer" entry, plus a "reader" entry when reader configuration is enabled. A
            // definition with a Target yields one entry for that target, unless the target is
            // "reader" and reader configuration is disabled. Example: with reader configuration
            // disabled, definitions with Target null, "reader" and "writer" produce two entries,
            // both writer.
            foreach (var config in configuration.ConfigDefinitionList)
            {
                if (config.IsBasic || config.IsParameter) continue;
                if (null == config.Target)
                {
                    ElybatchConfigurationViewModelList.Add(new ElybatchConfigurationViewModel(configuration, config.Key, "writer",
                        _userInteraction));
                    if (isReaderConfigurationEnabled)
                    {
                        ElybatchConfigurationViewModelList.Add(new ElybatchConfigurationViewModel(configuration, config.Key, "reader",
                        _userInteraction));
                    }
                }
                else if (!Equals(config.Target, "reader") || isReaderConfigurationEnabled)
                {
                    ElybatchConfigurationViewModelList.Add(new ElybatchConfigurationViewModel(configuration, config.Key, config.Target,
                        _userInteraction));
                }
            }

            // These write the configuration's own values back into it through the setters, which
            // go straight to _configuration and raise no change notification.
            WriterAdapterType = configuration.WriterAdapterType;
            ReaderAdapterType = configuration.ReaderAdapterType;
        }

        #region Variables
        public PreferenceViewModel PreferenceViewModel
        {
            get { return _preferenceViewModel; }
        }

        /// <summary>
        /// Reads and writes go directly to the model without OnPropertyChanged, so bound controls
        /// are not told about changes made elsewhere.
        /// </summary>
        public int WriterAdapterType
        {
            get { return _configuration.WriterAdapterType; }
            set { _configuration.WriterAdapterType = value; }
        }

        public int ReaderAdapterType
        {
            get { return _configuration.ReaderAdapterType; }
            set { _configuration.ReaderAdapterType = value; }
        }

        public Visibility PrepareCadStartupVisibility
        {
            get
            {
                if (!_isCadPluginSupported) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility InstallDirectorySettingVisibility
        {
            get
            {
                // The decision per CadId is delegated to the solution configuration held in
                // Preference.
                if (!_preferenceViewModel.Preference.SolrevioConfiguration.IsInstallDirectorySettingRequired(_configuration.CadId))
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility InstallDirectorySettingVisibilityInvert
        {
            get
            {
                // NOT InstallDirectorySettingVisibility. NOT does not work.
                if (InstallDirectorySettingVisibility != Visibility.Collapsed)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public bool IsCadPluginSupported
        {
            get { return _isCadPluginSupported; }
        }


        public string CadVersionDisplayName
        {
            get { return _cadVersionDisplayName; }
        }

        public bool IsConfigured
        {
            get { return _configuration.IsConfigured; }
        }

        public bool IsEnabled
        {
            get { return _configuration.IsEnabled; }
            set
            {
                // Notifies only on a real change, so setting the same value again raises nothing.
                if (_configuration.IsEnabled != value)
                {
                    _configuration.IsEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        public Visibility IsEnabledVisibility
        {
            get
            {
                // When the configuration is a single dummy version, the enable switch is hidden.
                if (_configuration.IsSingleDummyCadVersion)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public string CadVersion
        {
            get { return _configuration.CadVersion; }
        }

        public ConfigurationCad ConfigurationCad
        {
            get { return _configuration; }
        }


        public string CadInstallDir
        {
            get { return _configuration.CadInstallDir; }
            set
            {
                // A non-empty path marks the configuration as configured and enables it; the
                // IsEnabled setter raises its own notification. Clearing the path to null or ""
                // marks it unconfigured but leaves IsEnabled as it was. Both notifications below
                // are raised after the model is updated.
                if (_configuration.CadInstallDir != value)
                {
                    _configuration.CadInstallDir = value;
                    if (!string.IsNullOrEmpty(_configuration.CadInstallDir))
                    {
                        _configuration.IsConfigured = true;
                        IsEnabled = true;
                    }
                    else
                    {
                        _configuration.IsConfigured = false;
                    }
                    OnPropertyChanged("CadInstallDir");
                    OnPropertyChanged("IsConfigured");
                }
            }
        }

        public ViewModelBase CadInstallationSelectionCommandViewModel
        {
            get
            {
                // CadId "104" gets a file picker. Every other CadId, including null, gets the
                // directory picker. Both store the chosen path through CadInstallDir.
                if (_configuration.CadId == "104")
                {
                    return CadInstallDirFileSelectionCommandViewModel;
                }

                return CadInstallDirSelectionCommandViewModel;

            }
        }

        public DirectorySelectionCommandViewModel CadInstallDirSelectionCommandViewModel
        {
            get
            {
                if (null == _cadInstallDirSelectionCommandViewModel)
                {
                    // The getter and setter lambdas go through CadInstallDir, so picking a path
                    // also gets the configured/enabled side effects of that setter.
                    _cadInstallDirSelectionCommandViewModel = new DirectorySelectionCommandViewModel("...", _userInteraction, () => CadInstallDir, (string path) => { CadInstallDir = path; });
                }
                return _cadInstallDirSelectionCommandViewModel;
            }
        }

        public FileSelectionCommandViewModel CadInstallDirFileSelectionCommandViewModel
        {
            get
            {
                if (null == _cadInstallDirFileSelectionCommandViewModel)
                {
                    // The index argument from the file picker is ignored; only the path is stored.
                    _cadInstallDirFileSelectionCommandViewModel = new FileSelectionCommandViewModel("...", _userInteraction, () => CadInstallDir, (string path, int index) => { CadInstallDir = path; }, false);
                }
                return _cadInstallDirFileSelectionCommandViewModel;
            }
        }

        public bool IsDetailedConfigurationSupported
        {
            get
            {
                bool result = false;
                // Requires one of the listed CadIds and also plugin support.
                // ShowDetailedConfigurationCommandViewModel maps these same ids to their dialogs.
                if (_configuration.CadId == "117" || _configuration.CadId == "114" || _configuration.CadId == "195")
                {
                    result = true;
                }

                return result && IsCadPluginSupported;
            }
        }

        public Visibility DetailedConfigurationVisibility
        {
            get
            {
                if (!IsDetailedConfigurationSupported)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }


        public CommandViewModel OpenElybatchConfigurationCommandViewModel
        {
            get
            {
                if (null == _openElybatchConfigurationCommandViewModel)
                {
                    // Each run builds a new window and list view model. The view model closes the
                    // window by raising RequestClose, and ShowDialog blocks until then.
                    _openElybatchConfigurationCommandViewModel = new CommandViewModel("...", new RelayCommand((object param) =>
                    {
                        ElybatchConfigurationWindow window = new ElybatchConfigurationWindow();
                        ElybatchConfigurationListViewModel vm = new ElybatchConfigurationListViewModel(this, _preferenceViewModel, _configuration.CadId);
                        window.DataContext = vm;
                        vm.RequestClose += (object sender, EventArgs e) =>
                        {
                            window.Close();
                        };

                        window.ShowDialog();
                    }));
                }
                return _openElybatchConfigurationCommandViewModel;
            }
        }

        public CommandViewModel ShowDetailedConfigurationCommandViewModel
        {
            get
            {
                if (null == _showDetailedConfigurationCommandViewModel)
                {
                    _showDetailedConfigurationCommandViewModel = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.MoreOptions, new RelayCommand((object param) =>
                    {
                        Window window = null;
                        WorkspaceViewModel vm = null;
                        // "117" and "195" share one dialog type, and "114" has its own. Any other
                        // CadId leaves window null, so the command does nothing.
                        if (_configuration.CadId == "117" || _configuration.CadId == "195")
                        {
                            vm = new CatiaV5ConfigurationViewModel(_configuration, _userInteraction);
                            window = new CatiaV5ConfigurationWindow();
                        }
                        else if (_configuration.CadId == "114")
                        {
                            vm = new NxConfigurationViewModel(_configuration, _userInteraction);
                            window = new NxConfigurationWindow();
                        }
                        if (window != null)
                        {
                            window.DataContext = vm;
                            window.Owner = _ownerWindow;
                            vm.RequestClose += (object sender, EventArgs e) =>
                            {
                                window.Close();
                            };

                            window.ShowDialog();
                            // The dialog edits the same ConfigurationCad, so CadInstallDir is
                            // announced again after it closes in case the dialog changed it.
                            OnPropertyChanged("CadInstallDir");
                        }
                    }));
                }
                return _showDetailedConfigurationCommandViewModel;
            }
        }

        public CommandViewModel PrepareCadStartupCommandViewModel
        {
            get
            {
                if (null == _prepareCadStartupCommandViewModel)
                {
                    _prepareCadStartupCommandViewModel = new CommandViewModel(Resources.PrepaceCadStartup, new RelayCommand(
                    (object param) =>
                    {
                        // Gathers the configured versions of every CAD entry in
                        // PreferenceViewModel, this one included if it is configured.
                        List<CadVersionPreferenceViewModel> cadVersionPreferenceViewModelList = new List<CadVersionPreferenceViewModel>();
                        _preferenceViewModel.CadPreferenceViewModelList.ForEach((CadPreferenceViewModel cadPreferenceViewModel) =>
                        {
                            cadPreferenceViewModel.CadVersionPreferenceViewModelList.ForEach((CadVersionPreferenceViewModel cadVersionPreferenceViewModel) =>
                            {
                                if (!cadVersionPreferenceViewModel.IsConfigured) return;
                                cadVersionPreferenceViewModelList.Add(cadVersionPreferenceViewModel);
                            });
                        });

                        CreateShortcutViewModel viewmodel = new CreateShortcutViewModel(cadVersionPreferenceViewModelList, _preferenceViewModel.Preference, _preferenceViewModel.SaveToAllUser);

                        // Pre-checks the row whose ViewModel is this instance. If this version is
                        // not configured it has no row, so nothing is pre-checked.
                        viewmodel.CadVersionViewModelList.ForEach((CreateShortcutViewModel.CadVersionViewModel cadVersionViewModel) =>
                        {
                            if (!Equals(cadVersionViewModel.ViewModel, this)) return;
                            cadVersionViewModel.IsChecked = true;
                        });

                        var window = new CreateShortcutWindow { DataContext = viewmodel, Owner = _ownerWindow };
                        viewmodel.RequestClose += (sender, e) => { window.Close(); };
                        window.ShowDialog();
                    }
                    , (object param) =>
                    {
                        return IsCadPluginSupported;
                    }));
                }
                return _prepareCadStartupCommandViewModel;
            }
        }
        #endregion

        #region user interaction method
        public void PrepareCadShortcutInDesktop()
        {
            // Hands this version's configuration to Preference, which creates the desktop
            // shortcut.
            _preferenceViewModel.Preference.PrepareCadShortcutInDesktop(_configuration);
        }

        public void PrepareCadShortcutInProgramMenu()
        {
            // The program-menu folder name comes from the same Preference that then creates the
            // shortcut for this configuration.
            string programMenuDirectoryName = _preferenceViewModel.Preference.ProgramMenuDirectoryName;
            _preferenceViewModel.Preference.PrepareCadShortcutInProgramMenu(programMenuDirectoryName, _configuration);
        }
        #endregion
    }
}

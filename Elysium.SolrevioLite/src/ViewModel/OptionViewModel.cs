/*
 * Builds and holds the translation options for one source and target CAD pair. Advanced parameter
 * lists for the writer (cad2enf), reader (enf2cad) and healing (dek) steps come from the
 * controller setting, and a tree of basic options is built on top of those parameters. Assigning
 * SourceCad, TargetCad, ShowDebugInfo or ShowColorBall raises a property change that
 * OnUpdateParameter turns into LoadOptionData, which clears and rebuilds every list, applies
 * application configuration overrides and then fills in values, either from the stored translation
 * configuration or from a temporary parameter file. Current values are read back out through
 * GetSolrevioParameterSet into solver components, into the stored configuration or into a
 * sectioned key=value file. Values come back in through ResetAdvancedValue and LoadOptionFile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Solrevio.Model;
using Solrevio.Model.AdcSetting;
using Solrevio.Model.SolrevioConfigSetting;
using Solrevio.Model.Basic;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.Model.DataStore;
using Elysium.SolrevioLite.Model.Vps;
using Elysium.SolrevioLite.Properties;
using Elysium.SolrevioLite.View;
using Component = Solrevio.Model.AdcSetting.Component;
using Parameter = Solrevio.Model.AdcSetting.Param;
using BaseResources = Elysium.ApplicationBase.Properties.Resources;

namespace Elysium.SolrevioLite.ViewModel
{
    public sealed class OptionViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// The constructor defaults to CadToCad. Import and CadToCad make the writer list depend on
        /// the source CAD, and Export and CadToCad make the reader list depend on the target CAD;
        /// see IsWriterOptionEnabled and IsReaderOptionEnabled.
        /// </summary>
        public enum Modes
        {
            Export,
            Import,
            CadToCad,
            // Names the callers use for the same modes: SaveAs' export, Open's import, and the
            // stand-alone option dialog of a FromCadId -> ToCadId translation (both sides set).
            Basic = Export,
            PgxToCad = Import,
            ExtraOption = CadToCad
        }

        /// <summary>
        /// The three stages that get their own advanced option lists. StepsAsStr turns each one
        /// into the component key that CreateAdvancedOptionList looks for in the controller
        /// setting.
        /// </summary>
        public enum Steps
        {
            CAD2ENF,
            ENF2CAD,
            DEK
        }

        private readonly OptionViewModel.Steps[] _steps =
            {
                Steps.CAD2ENF, Steps.DEK, Steps.ENF2CAD
            };

        /// <summary>
        /// Gives the component key matched against _controllerSetting.ComponentList by
        /// CreateAdvancedOptionList. A value outside the three named steps gives the empty string.
        /// </summary>
        public string StepsAsStr(OptionViewModel.Steps step)
        {
            switch (step)
            {
                case Steps.CAD2ENF:
                    return "cad2enf";
                case Steps.ENF2CAD:
                    return "enf2cad";
                case Steps.DEK:
                    return "dek";
                default:
                    return "";
            }
        }

        private readonly log4net.ILog _logger;
        private readonly UserInteraction _userInteraction;
        private readonly Preference _preference;
        /// <summary>
        /// Captured once at construction. It selects the language of the basic category and basic
        /// option definitions and of ADC setting serialization.
        /// </summary>
        private readonly string _applicationLang;
        /// <summary>
        /// Taken from the preference at construction. Its component list supplies every advanced
        /// parameter, and its CAD list backs CadListItems and the lookups in SetToFromCadId.
        /// </summary>
        private readonly ControllerSetting _controllerSetting;
        private readonly Modes _mode;

        /// <summary>
        /// Writer option view models keyed by parameter key. CreateAdvancedOptionList registers an
        /// option here only while writer options are enabled. LoadApplicationConfiguration attaches
        /// customizations through this map, and each BasicOptionViewModel receives it so it can
        /// reach writer values.
        /// </summary>
        private Dictionary<string, AdvancedOptionViewModel> _mapWriterParameter { get; set; }

        /// <summary>
        /// Reader option view models keyed by parameter key. They are registered only while reader
        /// options are enabled and are used just like the writer map.
        /// </summary>
        private Dictionary<string, AdvancedOptionViewModel> _mapReaderParameter { get; set; }

        /// <summary>
        /// DEK option view models that passed IsToShowDekParameter, keyed by parameter key. Entries
        /// are inserted with Add, so the map must be empty before each rebuild.
        /// </summary>
        private Dictionary<string, AdvancedOptionViewModel> _mapDekParameter { get; set; }

        // skip dek option
        public bool IsSkipDek = false;

        /// <summary>
        /// Set by SetToFromCadId around its SourceCad and TargetCad assignments while debug info is
        /// off. While it is true, LoadOptionData returns at once, so the two setter-triggered
        /// reloads do nothing.
        /// </summary>
        private bool _loadOptionDataDisabled;

        /// <summary>
        /// Assigned only by SetToFromCadId and may stay null. When it is null, IsSourceCadVersioned
        /// is false and SetPreviousCadId stores no import version.
        /// </summary>
        internal FileAndFileTypeViewModel SourceFileTypeViewModel { get; private set; }

        internal FileAndFileTypeViewModel TargetFileTypeViewModel { get; private set; }

        internal Modes Mode
        {
            get { return _mode; }
        }

        /// <summary>
        /// No option data is built here, because SourceCad and TargetCad are still null and
        /// LoadOptionData returns early until both are set.
        /// </summary>
        public OptionViewModel(
            UserInteraction userInteraction,
            Preference preference, Modes mode = Modes.CadToCad)
        {
            _logger = log4net.LogManager.GetLogger(typeof(OptionViewModel));
            _userInteraction = userInteraction;
            _preference = preference;
            _mode = mode;
            // The save, load and reset controls are shown unless HideSolrevioOption is set.
            // DisplaySaveLoadReset also shows them while debug info is on.
            _displaySaveLoadReset = !_preference.ApplicationConfiguration.HideSolrevioOption;

            BasicCategories = new ObservableCollection<BasicCategoryViewModel>();
            ConfigurationWriterParameters = new ObservableCollection<AdvancedOptionViewModel>();
            ConfigurationReaderParameters = new ObservableCollection<AdvancedOptionViewModel>();
            ConfigurationDekParameters = new ObservableCollection<AdvancedOptionViewModel>();
            _mapWriterParameter = new Dictionary<string, AdvancedOptionViewModel>();
            _mapReaderParameter = new Dictionary<string, AdvancedOptionViewModel>();
            _mapDekParameter = new Dictionary<string, AdvancedOptionViewModel>();
            // Backing store for ParameterTextW, ParameterTextR and ParameterTextDek, at indexes 0,
            // 1 and 2.
            _parameterTexts = new[] { string.Empty, string.Empty, string.Empty };

            // Listening to its own changes lets the SourceCad, TargetCad, ShowColorBall and
            // ShowDebugInfo setters trigger a full reload through OnUpdateParameter.
            this.PropertyChanged += OnUpdateParameter;

            _displayAllOptions = false;

            _applicationLang = NgxConnector.ConfigSetting.ApplicationLang;
            _controllerSetting = _preference.SolrevioConfiguration.ControllerSetting;
            _displayDebugOption = false;
            // Sets the help language for HelpProvider before any option view model is created.
            HelpProvider.ApplicationLang = _applicationLang;
            AdvancedOptionListCollection = new ObservableCollection<AdvancedOptionListViewModel>();
        }

        public ObservableCollection<AdvancedOptionListViewModel> AdvancedOptionListCollection { get; set; }

        public override string DisplayName
        {
            get { return BaseResources.TranslationOption; }
        }

        internal Preference Preference
        {
            get { return _preference; }
        }

        public Visibility ShowAdvancedOptionVisibility
        {
            get
            {
                if (_preference.ApplicationConfiguration.HideAdvancedOption)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool IsToShowParameterHelp
        {
            get { return _preference.ApplicationConfiguration.ShowParameterHelp; }
        }

        /// <summary>
        /// The source check runs first. If the source id is one of the listed ids, the result
        /// depends only on the target being versioned in CadToCad mode, and the target list is
        /// never looked at. Otherwise, a listed target id gives Visible only if the source is
        /// versioned in CadToCad mode, and any other pair is Visible. Example: source "100" in
        /// Export mode gives Collapsed whatever the target is; source "121" with target "121" in
        /// Import mode gives Collapsed.
        /// </summary>
        public Visibility ShowBasicOptionVisibility
        {
            get
            {
                if (_sourceCad != null)
                {
                    if (_sourceCad.Id == "100" || _sourceCad.Id == "194" || _sourceCad.Id == "175" || _sourceCad.Id == "169" || _sourceCad.Id == "176")
                    {
                        if (IsTargetCadVersioned && _mode == Modes.CadToCad)
                        {
                            return Visibility.Visible;
                        }
                        return Visibility.Collapsed;
                    }
                }

                if (_targetCad != null)
                {
                    if (_targetCad.Id == "100" || _targetCad.Id == "121" || _targetCad.Id == "194" || _targetCad.Id == "175" || _targetCad.Id == "169" || _targetCad.Id == "130")
                    {
                        if (IsSourceCadVersioned && _mode == Modes.CadToCad)
                        {
                            return Visibility.Visible;
                        }
                        return Visibility.Collapsed;
                    }
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns, in collection order, the service ids of internal lists whose enabled flag is
        /// on. UpdateAdvancedListEnabledFlag switches those flags, and
        /// ConfirmInternalCadConfiguration checks the adapter CAD of each returned service.
        /// </summary>
        public List<string> GetEnabledInternalServiceList()
        {
            var serviceList = new List<string>();
            foreach (var advancedOptionList in AdvancedOptionListCollection)
            {
                if (advancedOptionList.IsInternal && advancedOptionList.IsAdvancedListEnabled)
                {
                    serviceList.Add(advancedOptionList.Service);
                }
            }
            return serviceList;
        }

        /// <summary>
        /// False only when the source id is "100" in Import or CadToCad mode. Example: Import with
        /// source "100" gives false, so no writer list is built; Export with the same source gives
        /// true.
        /// </summary>
        public bool IsWriterOptionEnabled
        {
            get
            {
                if (_mode == Modes.Import || _mode == Modes.CadToCad)
                {
                    if (_sourceCad != null)
                    {
                        if (_sourceCad.Id == "100")
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// The checks run in order: the configuration switch, then IsSkipDek, then a healing-only
        /// target, which forces true even though IsReaderOptionEnabled is false for such targets.
        /// Otherwise the DEK list follows the reader list.
        /// </summary>
        public bool IsDekOptionEnabled
        {
            get
            {
                if (_preference.ApplicationConfiguration.DisableDekOption)
                {
                    return false;
                }
                if (IsSkipDek)
                {
                    return false;
                }
                if (_targetCad != null && CadId.IsHealingOnly(_targetCad.Id))
                {
                    return true;
                }
                return IsReaderOptionEnabled;
            }
        }

        /// <summary>
        /// Decides whether an ENF file counts as already healed. An extension that starts with
        /// ".enf_" or ".drx_" answers at once. Otherwise DekExProc.exe, taken from the folder of
        /// the executing assembly, is run on the file with -f3, and a positive exit code means
        /// healed. A missing file, a missing executable, an exit code of zero or less, and any
        /// exception all give false. Example: "part.ENF_1" has the extension ".enf_1" after
        /// lower-casing, so it is true without starting a process.
        /// </summary>
        public static bool IsHealedEnf(string enfFile)
        {
            // Path.GetExtension takes the text from the last dot, and ToLower makes the prefix
            // test case-insensitive.
            var ext = System.IO.Path.GetExtension(enfFile).ToLower();
            if (ext.StartsWith(".enf_") || ext.StartsWith(".drx_"))
            {
                return true;
            }

            // Dekでの処理に成功済み
            if (!File.Exists(enfFile))
            {
                return false;
            }

            try
            {
                string dekExProcPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "DekExProc.exe");
                if (System.IO.File.Exists(dekExProcPath))
                {
                    var process = new System.Diagnostics.Process()
                    {
                        StartInfo = {FileName = dekExProcPath, Arguments = "-i\"" + enfFile + "\" -f3"}
                    };
                    process.Start();
                    // WaitForExit has no timeout, so the calling thread blocks until the external
                    // process ends.
                    process.WaitForExit();
                    int rc = process.ExitCode;
                    process.Close();

                    if (rc > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                ;
            }
            return false;
        }

        /// <summary>
        /// The target-side mirror of the writer check. In Export or CadToCad mode, a target of
        /// "100" or a healing-only target gives no reader list. In Import mode the reader list is
        /// always allowed.
        /// </summary>
        public bool IsReaderOptionEnabled
        {
            get
            {
                if (_mode == Modes.Export || _mode == Modes.CadToCad)
                {
                    if (_targetCad != null)
                    {
                        if (_targetCad.Id == "100" || CadId.IsHealingOnly(_targetCad.Id))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// True only when the first selected configuration CAD of the source is not the single
        /// dummy version. A null view model, a null list or an empty list gives false.
        /// </summary>
        public bool IsSourceCadVersioned
        {
            get
            {
                return SourceFileTypeViewModel != null &&
                    SourceFileTypeViewModel.SelectedConfigurationCadList != null &&
                    SourceFileTypeViewModel.SelectedConfigurationCadList.Any() &&
                    !SourceFileTypeViewModel.SelectedConfigurationCadList.First().IsSingleDummyCadVersion;
            }
        }

        /// <summary>
        /// Same rule as IsSourceCadVersioned, applied to the target file type view model.
        /// </summary>
        public bool IsTargetCadVersioned
        {
            get
            {
                return TargetFileTypeViewModel != null &&
                    TargetFileTypeViewModel.SelectedConfigurationCadList != null &&
                    TargetFileTypeViewModel.SelectedConfigurationCadList.Any() &&
                    !TargetFileTypeViewModel.SelectedConfigurationCadList.First().IsSingleDummyCadVersion;
            }
        }

        /// <summary>
        /// When advanced options are hidden, the basic tab is the only one, so it takes the general
        /// option title.
        /// </summary>
        public string BasicOptionDisplayName
        {
            get
            {
                if (_preference.ApplicationConfiguration.HideAdvancedOption)
                {
                    return BaseResources.TranslationOption;
                }
                return Resources.Basic;
            }
        }

        /// <summary>
        /// When the basic tab is collapsed, the advanced tab takes the general option title in its
        /// place.
        /// </summary>
        public string AdvancedOptionDisplayName
        {
            get
            {
                if (ShowBasicOptionVisibility == Visibility.Visible)
                {
                    return Resources.Advanced;
                }
                return BaseResources.TranslationOption;
            }
        }

        /// <summary>
        /// False until the OK command sets it, and set back to false by Cancel. Both set it before
        /// the close request, so the caller can read it once the dialog closes.
        /// </summary>
        public bool IsOk { get; private set; }


        private bool _showDebugInfo;

        /// <summary>
        ///     デバッグ用の情報を表示するかどうか
        /// </summary>
        public bool ShowDebugInfo
        {
            get { return _showDebugInfo; }
            set
            {
                if (_showDebugInfo != value)
                {
                    _showDebugInfo = value;
                    // Raising this name makes OnUpdateParameter reload all option data. While
                    // debug info is on, that reload also refreshes the advanced view, and every
                    // value edit rebuilds the parameter texts.
                    OnPropertyChanged("ShowDebugInfo");
                }
                ;
            }
        }

        private bool _showColorBall;

        /// <summary>
        ///     デバッグ用の情報を表示するかどうか
        /// </summary>
        public bool ShowColorBall
        {
            get { return _showColorBall; }
            set
            {
                if (_showColorBall != value)
                {
                    _showColorBall = value;
                    // Raising this name also triggers a full reload through OnUpdateParameter.
                    OnPropertyChanged("ShowColorBall");
                }
                ;
            }
        }

        private bool _displayAllOptions;

        /// <summary>
        /// When on, every advanced option is shown except those marked AlwaysErase. The setter
        /// reapplies visibility at once without reloading any data.
        /// </summary>
        public bool DisplayAllOptions
        {
            get { return _displayAllOptions; }
            set
            {
                if (_displayAllOptions != value)
                {
                    _displayAllOptions = value;
                    OnPropertyChanged("DisplayAllOptions");
                    UpdateAdvancedOptionsVisibility();
                }
                ;
            }
        }

        public Visibility DisplayAllOptionsVisibility
        {
            get
            {
                if (_preference.ApplicationConfiguration.DisableDisplayAllOptions)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }


        /// <summary>
        /// Visible when HideSolrevioOption is off or when debug info is on.
        /// </summary>
        public Visibility DisplaySaveLoadReset
        {
            get
            {
                if (!_displaySaveLoadReset && !_showDebugInfo)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        private readonly bool _displaySaveLoadReset;

        /// <summary>
        /// An option whose customized parameter is visible is always shown. Otherwise AlwaysErase
        /// hides it, DisplayAllOptions shows it, and with that off it is shown only when it is not
        /// basic-related and ShowByDefault is set. Example: AlwaysErase false, IsBasicRelated true,
        /// ShowByDefault true and DisplayAllOptions false gives hidden.
        /// </summary>
        private void UpdateAdvancedOptionsVisibility()
        {
            foreach (var advancedOptionList in AdvancedOptionListCollection)
            {
                foreach (var option in advancedOptionList.AdvancedOptions)
                {
                    if (option.CustomizedParameter != null && option.CustomizedParameter.IsVisible)
                    {
                        option.DisplayAdvancedOption = true;
                    }
                    else
                    {
                        option.DisplayAdvancedOption = !option.AlwaysErase && (DisplayAllOptions || (!option.IsBasicRelated && option.ShowByDefault));
                    }
                }
            }
        }

        /// <summary>
        /// The SourceCad and TargetCad setters have no equality check, so assigning the same item
        /// again still raises the change and triggers a full reload.
        /// </summary>
        private CadListItem _sourceCad;

        public CadListItem SourceCad
        {
            get { return _sourceCad; }
            set
            {
                _sourceCad = value;
                OnPropertyChanged("SourceCad");
                OnPropertyChanged("ShowBasicOptionVisibility");
            }
        }

        private CadListItem _targetCad;

        public CadListItem TargetCad
        {
            get { return _targetCad; }
            set
            {
                _targetCad = value;
                OnPropertyChanged("TargetCad");
                OnPropertyChanged("ShowBasicOptionVisibility");
            }
        }

        /// <summary>
        /// Handles change events from this view model and from every advanced and basic option view
        /// model it creates. A value edit refreshes the debug parameter text and, for source or
        /// target ids "194", "175" or "169", re-evaluates which internal lists are enabled. A
        /// change of CAD or of a debug flag rebuilds everything. Value events read SourceCad.Id and
        /// TargetCad.Id, so both must be set by the time one arrives.
        /// </summary>
        public void OnUpdateParameter(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value" || e.PropertyName == "UseDefaultValue" || e.PropertyName == "SelectedValue")
            {
                if (ShowDebugInfo)
                {
                    UpdateParameterText();
                }
                // update lists before being updated by basic setting
                if (SourceCad.Id == "194" || SourceCad.Id == "175" ||
                    TargetCad.Id == "194" || TargetCad.Id == "175" ||
                    SourceCad.Id == "169" || TargetCad.Id == "169")
                {
                    UpdateAdvancedListEnabledFlag(sender as AdvancedOptionViewModel);
                }
            }
            else if (e.PropertyName == "SourceCad" || e.PropertyName == "TargetCad"
                || e.PropertyName == "ShowColorBall" || e.PropertyName == "ShowDebugInfo")
            {
                // updateBasicOnly is the inverse of debug info, so the advanced view is refreshed
                // only while debug info is shown.
                LoadOptionData(false, !_showDebugInfo);
            }
        }

        private readonly string[] _parameterTexts;

        /// <summary>
        /// Rebuilds the three texts from the current lists. The writer and reader texts join the
        /// texts of every CAD2ENF or ENF2CAD list in collection order, external and internal alike.
        /// The DEK text is assigned rather than appended; LoadAdvancedOption adds at most one DEK
        /// list. Each setter raises its own change, including the three clears at the start.
        /// </summary>
        public void UpdateParameterText()
        {
            ParameterTextW = "";
            ParameterTextR = "";
            ParameterTextDek = "";

            foreach (var advancedOptionList in AdvancedOptionListCollection)
            {
                if (advancedOptionList.Steps == Steps.CAD2ENF)
                {
                    // GetSolrevioParameterSet returns null when no list matches, but the lists
                    // being iterated always match, so the call here is never made on null.
                    ParameterTextW += GetSolrevioParameterSet(Steps.CAD2ENF, advancedOptionList.Service).GenerateParameterText();
                }
                else if (advancedOptionList.Steps == Steps.ENF2CAD)
                {
                    ParameterTextR += GetSolrevioParameterSet(Steps.ENF2CAD, advancedOptionList.Service).GenerateParameterText();
                }
                else if (advancedOptionList.Steps == Steps.DEK)
                {
                    ParameterTextDek = GetSolrevioParameterSet(Steps.DEK, advancedOptionList.Service).GenerateParameterText();
                }
            }
        }

        /// <summary>
        /// Reacts to one changed parameter, chosen by its ID. The four Convert...Part switches set
        /// the enabled flag of the first list with the matching service to Value == "1".
        /// ConvertPartAsCAD keeps enabled only the internal ENF2CAD list that matches the chosen id
        /// and passes that id on to the DEK StepBomHeal parameter. A null view model or any other
        /// ID changes nothing.
        /// </summary>
        public void UpdateAdvancedListEnabledFlag(AdvancedOptionViewModel viewModel)
        {
            if (viewModel == null) { return; }
            switch (viewModel.ParameterID)
            {
                case "ConvertNXPart":
                {
                    foreach (var aovm in AdvancedOptionListCollection)
                    {
                        if (aovm.Service == "nx2enf")
                        {
                            aovm.IsAdvancedListEnabled = viewModel.Value == "1";
                            break;
                        }
                    }
                    break;
                }
                case "ConvertJTPart":
                {
                    foreach (var aovm in AdvancedOptionListCollection)
                    {
                        if (aovm.Service == "jt2enf")
                        {
                            aovm.IsAdvancedListEnabled = viewModel.Value == "1";
                            break;
                        }
                    }
                    break;
                }
                case "ConvertV5Part":
                {
                    foreach (var aovm in AdvancedOptionListCollection)
                    {
                        if (aovm.Service == "dsav52enf")
                        {
                            aovm.IsAdvancedListEnabled = viewModel.Value == "1";
                            break;
                        }
                    }
                    break;
                }
                case "ConvertSTEPPart":
                {
                    foreach (var aovm in AdvancedOptionListCollection)
                    {
                        if (aovm.Service == "step2enf")
                        {
                            aovm.IsAdvancedListEnabled = viewModel.Value == "1";
                            break;
                        }
                    }
                    break;
                }
                case "ConvertPartAsCAD":
                {
                    AdvancedOptionListViewModel dekOptionList = null;
                    // The same string as viewModel.Value. When it is null or empty, the
                    // StepBomHeal step below is skipped, while the internal reader flags are still
                    // all cleared.
                    var targetCadId = viewModel.Value;

                    foreach (var aovm in AdvancedOptionListCollection)
                    {
                        if (aovm.IsInternal && aovm.Steps == Steps.ENF2CAD)
                        {
                            // Example: Value "184" enables only the enf2jt list and disables every
                            // other internal reader list. A value outside the three listed ids
                            // disables all of them.
                            if ((viewModel.Value == "198" && aovm.Service == "enf2step") ||
                                (viewModel.Value == "184" && aovm.Service == "enf2jt") ||
                                (viewModel.Value == "117" && aovm.Service == "enf2catiav5"))
                            {
                                aovm.IsAdvancedListEnabled = true;
                            }
                            else
                            {
                                aovm.IsAdvancedListEnabled = false;
                            }
                        }
                        else if (aovm.Steps == Steps.DEK)
                        {
                            // The DEK list is only remembered here, because the loop must first
                            // visit every list to set the internal reader flags.
                            dekOptionList = aovm;
                        }
                    }

                    if (!string.IsNullOrEmpty(targetCadId) && dekOptionList != null)
                    {
                        foreach (var parameter in dekOptionList.AdvancedOptions)
                        {
                            if (parameter.ParameterID == "StepBomHeal")
                            {
                                // Example: Value "0" makes StepBomHeal use its default; Value
                                // "198" sets StepBomHeal to "198".
                                if (targetCadId == "0")
                                {
                                    parameter.UseDefaultValue = true;
                                }
                                else
                                {
                                    parameter.Value = targetCadId;
                                }
                                break;
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Keyed by (writer CAD id, internal CAD id). SetConvertInternalComponentParameter selects
        /// the entries by the first item and turns on the named importer parameter when the second
        /// item is among the internal CAD ids. One parameter name can appear under several writers;
        /// ConvertJTPart, for example, is listed under "194", "175" and "169".
        /// </summary>
        private readonly Dictionary<Tuple<string, string>, string> ConvertInternalComponentParamNameMap = new Dictionary<Tuple<string, string>, string>
        {
            { new Tuple<string, string>("194", "184") /* NX to JT */, "ConvertJTPart" },
            { new Tuple<string, string>("194", "114"), "ConvertNXPart" },

            { new Tuple<string, string>("175", "198") /* CATIA V5 to STEP */, "ConvertSTEPPart" },
            { new Tuple<string, string>("175", "184") /* CATIA V5 to JT */, "ConvertJTPart" },
            { new Tuple<string, string>("175", "170") /* CATIA V5 to V5 */, "ConvertV5Part" },

            { new Tuple<string, string>("169", "100") /* SOLIDWORKS to ENF */, "ConvertENFPart" },
            { new Tuple<string, string>("169", "184") /* SOLIDWORKS to JT */, "ConvertJTPart" },
            { new Tuple<string, string>("169", "170") /* SOLIDWORKS to V5 */, "ConvertV5Part" },
        };

        /// <summary>
        /// Turns a nullable bool basic value into "1", "0" or null for undetermined, stored under
        /// the option key. A repeated key overwrites the earlier entry, and a null option or map is
        /// ignored.
        /// </summary>
        private void AddSolrevioParameter(BasicOptionViewModel optionVm, Dictionary<string, SolrevioParameter> mapParameter)
        {
            if (optionVm == null || mapParameter == null) { return; }
            SolrevioParameter param = new SolrevioParameter()
            {
                Key = optionVm.Key,
                Value = optionVm.Value == true ? "1" : (optionVm.Value == false ? "0" : null)
            };
            mapParameter[optionVm.Key] = param;
        }

        /// <summary>
        /// Walks a category two levels deep: its own direct option, then each child category's
        /// direct option followed by that child's options.
        /// </summary>
        private void GetBasicSolrevioParameter(BasicCategoryViewModel category,
            Dictionary<string, SolrevioParameter> mapParameter)
        {
            if (category == null) { return; }
            AddSolrevioParameter(category.DirectOptionVM, mapParameter);
            foreach (var childCategory in category.ChildCategoryVMs)
            {
                AddSolrevioParameter(childCategory.DirectOptionVM, mapParameter);
                foreach (var vm in childCategory.ChildOptionVMs)
                {
                    AddSolrevioParameter(vm, mapParameter);
                }
            }
        }

        /// <summary>
        /// Collects, from the first list matching step and service, only options that differ from
        /// their defaults: those with UseDefaultValue off, or those whose customized parameter
        /// carries a value even while the default is in use. A parameter ID repeated within a list
        /// keeps the value of the later option.
        /// </summary>
        private void GetAdvancedSolrevioParameter(Steps step, string service, Dictionary<string, SolrevioParameter> solrevioParameterMap)
        {
            foreach (var optionList in AdvancedOptionListCollection)
            {
                if (optionList.Steps == step && optionList.Service == service)
                {
                    foreach (var optionVM in optionList.AdvancedOptions)
                    {
                        if (!optionVM.UseDefaultValue || (optionVM.CustomizedParameter != null && optionVM.CustomizedParameter.Value != null))
                        {
                            SolrevioParameter param = new SolrevioParameter()
                            {
                                Key = optionVM.ParameterID,
                                Value = optionVM.Value
                            };
                            solrevioParameterMap[optionVM.ParameterID] = param;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the set for the first list matching step and service, with that list's section
        /// name and additional text, and returns null when none matches. The parameter order
        /// follows the enumeration of the dictionary, which Dictionary does not guarantee to be
        /// insertion order.
        /// </summary>
        public SolrevioParameterSet GetSolrevioParameterSet(Steps step, string service)
        {
            SolrevioParameterSet param = null;
            foreach (var optionsList in AdvancedOptionListCollection)
            {
                if (optionsList.Steps == step && optionsList.Service == service)
                {
                    var advParameters = new List<SolrevioParameter>();
                    var mapParameter = new Dictionary<string, SolrevioParameter>();
                    GetAdvancedSolrevioParameter(step, optionsList.Service, mapParameter);

                    foreach (var key in mapParameter.Keys)
                    {
                        advParameters.Add(mapParameter[key]);
                    }
                    param = new SolrevioParameterSet(optionsList.SectionName);
                    param.ParameterList = advParameters;
                    param.AdditionalText = optionsList.AdditionalText;
                    break;
                }
            }
            return param;
        }

        /// <summary>
        /// For every list of the given step, an internal list writes its set into the first
        /// internal component whose ServiceId equals the list's service, and an external list
        /// writes into the component itself. Internal components with no matching list keep their
        /// previous set.
        /// </summary>
        public void SetSolrevioParameterTo(Steps step, SolrevioComponent component)
        {
            foreach (var aoList in AdvancedOptionListCollection)
            {
                if (aoList.Steps == step)
                {
                    if (aoList.IsInternal)
                    {
                        // internal
                        foreach (var internalComponent in component.InternalComponentList)
                        {
                            if (internalComponent.ServiceId == aoList.Service)
                            {
                                internalComponent.ParameterSet = GetSolrevioParameterSet(aoList.Steps, aoList.Service);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // external
                        component.ParameterSet = GetSolrevioParameterSet(aoList.Steps, aoList.Service);
                    }
                }
            }
        }

        /// <summary>
        /// Both internal lists are cleared first so that saving the same entry again does not pile
        /// up duplicate sets. One set is then added per internal list in collection order. The
        /// external writer, external reader and DEK sets are overwritten, and each stays unchanged
        /// if no list of that kind exists.
        /// </summary>
        public void SetSolrevioParameterTo(SolrevioParameterData paramData)
        {
            paramData.InternalWriterParameters.Clear();
            paramData.InternalReaderParameters.Clear();
            foreach (var aoList in AdvancedOptionListCollection)
            {
                if (aoList.Steps == Steps.CAD2ENF)
                {
                    if (aoList.IsInternal)
                    {
                        paramData.InternalWriterParameters.Add(GetSolrevioParameterSet(aoList.Steps, aoList.Service));
                    }
                    else
                    {
                        paramData.WriterParameters = GetSolrevioParameterSet(aoList.Steps, aoList.Service);
                    }
                }
                else if (aoList.Steps == Steps.ENF2CAD)
                {
                    if (aoList.IsInternal)
                    {
                        paramData.InternalReaderParameters.Add(GetSolrevioParameterSet(aoList.Steps, aoList.Service));
                    }
                    else
                    {
                        paramData.ReaderParameters = GetSolrevioParameterSet(aoList.Steps, aoList.Service);
                    }
                }
                else if (aoList.Steps == Steps.DEK)
                {
                    paramData.DekParameters = GetSolrevioParameterSet(aoList.Steps, aoList.Service);
                }
            }
        }

        /// <summary>
        /// Each of the three setters raises its change without comparing values. SaveOptionFile
        /// writes these texts in the order W, Dek, R.
        /// </summary>
        public string ParameterTextW
        {
            get { return _parameterTexts[0]; }
            set
            {
                _parameterTexts[0] = value;
                OnPropertyChanged("ParameterTextW");
            }
        }

        public string ParameterTextR
        {
            get { return _parameterTexts[1]; }
            set
            {
                _parameterTexts[1] = value;
                OnPropertyChanged("ParameterTextR");
            }
        }

        public string ParameterTextDek
        {
            get { return _parameterTexts[2]; }
            set
            {
                _parameterTexts[2] = value;
                OnPropertyChanged("ParameterTextDek");
            }
        }



        /// <summary>
        /// Rebuilt from the category definition on every LoadOptionData.
        /// </summary>
        public ObservableCollection<BasicCategoryViewModel> BasicCategories { get; set; }

        /// <summary>
        /// Filled only while advanced options are hidden, with writer options that application
        /// configuration marks visible, and cleared at the start of each load. The reader and DEK
        /// collections below follow the same rule.
        /// </summary>
        public ObservableCollection<AdvancedOptionViewModel> ConfigurationWriterParameters { get; set; }

        public ObservableCollection<AdvancedOptionViewModel> ConfigurationReaderParameters { get; set; }

        public ObservableCollection<AdvancedOptionViewModel> ConfigurationDekParameters { get; set; }

        private CommandViewModel _generateOptionDialogCommandViewModel;

        /// <summary>
        /// Created on first access and then reused. Its command reloads with LoadOptionData's
        /// defaults, which restore stored values and refresh only the basic view.
        /// </summary>
        public CommandViewModel GenerateOptionDialogCommandViewModel
        {
            get
            {
                if (_generateOptionDialogCommandViewModel == null)
                {
                    const string displayName = "Generate Option Dialog";
                    _generateOptionDialogCommandViewModel = new CommandViewModel(displayName,
                        new RelayCommand((param) =>
                        {
                            LoadOptionData();
                        }));
                }
                return _generateOptionDialogCommandViewModel;
            }
        }

        /// <summary>
        /// UpdateViewBasic is raised at the end of every load that gets past the early return.
        /// UpdateViewAdvanced is raised only when the load is called with updateBasicOnly false.
        /// </summary>
        public event EventHandler<EventArgs> UpdateViewBasic;
        public event EventHandler<EventArgs> UpdateViewAdvanced;

        /// <summary>
        /// Restores advanced values from the stored entry for the current source and target ids.
        /// Internal lists are matched to stored sets by section name; the external writer, external
        /// reader and DEK lists are matched by step. Options with no stored value, or every option
        /// when resetting, go back to their defaults. Each option then re-runs
        /// UpdateAdvancedListEnabledFlag so internal lists follow the restored switches. Last,
        /// basic options are recomputed from the advanced values bottom-up: options first, then
        /// child categories, then top categories.
        /// </summary>
        public void ResetAdvancedValue(bool bResetToDefault)
        {
            ObservableCollection<AdvancedOptionViewModel> advancedParameterVMs = null;
            bool resetToDefault = bResetToDefault;

            // Both SourceCad and TargetCad must be set, since their Ids are read in the lookup on
            // the next line.
            var translationConfiguration = TranslationConfiguration.Load(true);
            var paramData = translationConfiguration.PreviousSolrevioParameters.FirstOrDefault(item => item.SourceCadId == SourceCad.Id && item.TargetCadId == TargetCad.Id);

            foreach (var paramVM in AdvancedOptionListCollection)
            {
                List<SolrevioParameter> solrevioParameters = null;
                advancedParameterVMs = paramVM.AdvancedOptions;

                // AdditionalText is taken from the stored set even when bResetToDefault is true;
                // the check further down then clears it.
                if (paramData != null)
                {
                    if (paramVM.Steps == Steps.CAD2ENF)
                    {
                        if (paramVM.IsInternal)
                        {
                            foreach (var item in paramData.InternalWriterParameters)
                            {
                                if (item.ParameterSection == paramVM.SectionName)
                                {
                                    solrevioParameters = item.ParameterList;
                                    paramVM.AdditionalText = item.AdditionalText;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            solrevioParameters = paramData.WriterParameters.ParameterList;
                            paramVM.AdditionalText = paramData.WriterParameters.AdditionalText;
                        }
                    }
                    else if (paramVM.Steps == Steps.ENF2CAD)
                    {
                        if (paramVM.IsInternal)
                        {
                            foreach (var item in paramData.InternalReaderParameters)
                            {
                                if (item.ParameterSection == paramVM.SectionName)
                                {
                                    solrevioParameters = item.ParameterList;
                                    paramVM.AdditionalText = item.AdditionalText;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            solrevioParameters = paramData.ReaderParameters.ParameterList;
                            paramVM.AdditionalText = paramData.ReaderParameters.AdditionalText;
                        }
                    }
                    else if (paramVM.Steps == Steps.DEK)
                    {
                        solrevioParameters = paramData.DekParameters.ParameterList;
                        paramVM.AdditionalText = paramData.DekParameters.AdditionalText;
                    }
                }
                else
                {
                    // Once no stored entry is found, resetToDefault stays true for every later
                    // list in the loop, so all of them go to defaults.
                    resetToDefault = true;
                }

                var keyValueMap = new Dictionary<string, string>();
                if (!resetToDefault && solrevioParameters != null)
                {
                    foreach (var parameter in solrevioParameters)
                    {
                        keyValueMap.Add(parameter.Key, parameter.Value);
                    }
                }

                foreach (var parameterVM in advancedParameterVMs)
                {
                    // Example: with a stored pair Tol=0.01, the option Tol gets UseDefaultValue
                    // false and the value "0.01", and every other option in the list goes back to
                    // its default.
                    if (!resetToDefault && keyValueMap.ContainsKey(parameterVM.ParameterID))
                    {
                        parameterVM.UseDefaultValue = false;
                        parameterVM.Value = keyValueMap[parameterVM.ParameterID];
                    }
                    else
                    {
                        parameterVM.UseDefaultValue = true;
                    }
                    // Called for every option, so restoring ConvertNXPart to "1", for instance,
                    // re-enables the nx2enf list right away.
                    UpdateAdvancedListEnabledFlag(parameterVM);
                }

                // Uses the caller's flag, not the local one. Lists that went to defaults only
                // because no stored entry exists keep their current AdditionalText.
                if (bResetToDefault)
                {
                    paramVM.AdditionalText = string.Empty;
                }

            }

            // reset
            foreach (var basicCategoryVM in BasicCategories)
            {
                foreach (var basicChildCategory in basicCategoryVM.ChildCategoryVMs)
                {
                    // child
                    foreach (var directOption in basicChildCategory.ChildOptionVMs)
                    {
                        // The child category's direct option is refreshed inside this loop, once
                        // for each child option, and only when the child category has child
                        // options.
                        if (basicChildCategory.DirectOptionVM != null) { basicChildCategory.DirectOptionVM.SetBasicValueFromAdvancedValue(); }
                        directOption.SetBasicValueFromAdvancedValue();
                    }
                    // update parent
                    basicChildCategory.SetValueFromBasicOptions();
                }
                // update parent
                basicCategoryVM.SetValueFromBasicOptions();
            }
        }

        /// <summary>
        /// Only one key is checked. AP_XMODE_FOR_COORDINATE_SYSTEM is dropped for target "130"
        /// unless the source is "117", "104" or "114". Example: source "194" with target "130"
        /// drops it; source "117" with target "130" keeps it.
        /// </summary>
        private bool IsToDisableBasicParameterByCadId(string key)
        {
            if (key == "AP_XMODE_FOR_COORDINATE_SYSTEM" && TargetCad.Id == "130" && SourceCad.Id != "117" && SourceCad.Id != "104" && SourceCad.Id != "114")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Filters DEK parameters by CAD pair, and any key not listed here is always shown.
        /// Example: StepHeal appears only for target "198". HealForPDQFromV5ToNX appears only for
        /// source "117" or "170" together with target "114", "172" or "105".
        /// </summary>
        private bool IsToShowDekParameter(string key)
        {
            switch (key)
            {
                case "ConvertIntoCADmeisterAsNURBS":
                    return TargetCad.Id == "167";

                case "HealForPDQFromV5ToNX":
                    return (SourceCad.Id == "117" || SourceCad.Id == "170")
                        && (TargetCad.Id == "114" || TargetCad.Id == "172" || TargetCad.Id == "105");

                case "IgesHeal":
                    return TargetCad.Id == "199";
                case "StepHeal":
                    return TargetCad.Id == "198";
                case "StepBomHeal":
                    return TargetCad.Id == "175";
            }
            return true;
        }

        /// <summary>
        /// Looks at components whose key equals the step string. For the writer and reader steps it
        /// takes the first type whose ComponentName equals the service; for DEK it takes the first
        /// type regardless of the service. Every parameter becomes an option view model, and those
        /// that pass the DEK filter are added to the list and registered in the matching map.
        /// Returns null when nothing matches. If several components share the key, each builds a
        /// new list and the last one is returned.
        /// </summary>
        private AdvancedOptionListViewModel CreateAdvancedOptionList(Steps step, string service, bool isInternal)
        {
            AdvancedOptionListViewModel vm = null;
            foreach (Component component in _controllerSetting.ComponentList.Components)
            {
                if (component.Key == StepsAsStr(step))
                {
                    foreach (ComponentType ct in component.TypeList.Types)
                    {
                        string section = "";
                        if (step == Steps.CAD2ENF || step == Steps.ENF2CAD)
                        {
                            if (ct.ComponentName != service)
                            {
                                continue;
                            }
                        }

                        if (step == Steps.CAD2ENF)
                        {
                            // The writer and reader steps look up their section by service id. DEK
                            // uses the fixed section "DEK", which LoadOptionFile matches against a
                            // "[DEK]" header.
                            section = _preference.SolrevioConfiguration.GetParameterSectionByServiceId(service);
                        }
                        else if (step == Steps.ENF2CAD)
                        {
                            section = _preference.SolrevioConfiguration.GetParameterSectionByServiceId(service);
                        }
                        else if (step == Steps.DEK)
                        {
                            section = "DEK";
                        }

                        vm = new AdvancedOptionListViewModel(step, section, service, isInternal);

                        foreach (Parameter parameter in ct.ParamList.Params)
                        {
                            AdvancedOptionViewModel optionVM = new AdvancedOptionViewModel(parameter, ct.ComponentName,
                                _preference.ApplicationConfiguration.HideSolrevioOption, _preference);
                            // The subscription routes value edits to UpdateAdvancedListEnabledFlag
                            // and to the debug parameter text.
                            optionVM.PropertyChanged += OnUpdateParameter;

                            // to show dek parameter
                            if ((step != Steps.DEK || IsToShowDekParameter(parameter.Key)))
                            {
                                if (step == Steps.DEK)
                                {
                                    _mapDekParameter.Add(parameter.Key, optionVM);
                                }
                                else if (step == Steps.CAD2ENF && IsWriterOptionEnabled)
                                {
                                    // Writer and reader options are registered only while that
                                    // side is enabled, so LoadApplicationConfiguration cannot
                                    // customize a disabled side. The indexer lets a repeated key
                                    // keep the later option.
                                    _mapWriterParameter[parameter.Key] = optionVM;
                                }
                                else if (step == Steps.ENF2CAD && IsReaderOptionEnabled)
                                {
                                    _mapReaderParameter[parameter.Key] = optionVM;
                                }

                                vm.AdvancedOptions.Add(optionVM);
                            }
                        }
                        break;
                    }
                }
            }
            return vm;
        }

        /// <summary>
        /// Rebuilds everything in a fixed order: clear all collections, build the advanced lists,
        /// apply application configuration (which needs the maps just filled), build the basic
        /// category tree, pair writer and reader basic options by key, and link force-bind and
        /// dependency options. Values are then restored, views notified, and texts and visibility
        /// refreshed. Does nothing until both CADs are set, or while SetToFromCadId has loading
        /// disabled.
        /// </summary>
        public void LoadOptionData(bool resetParametersToDefault = false, bool updateBasicOnly = true)
        {
            if (SourceCad == null || TargetCad == null || _loadOptionDataDisabled) { return; }
            // Basic
            BasicCategories.Clear();
            // The maps must also be emptied, because DEK options are inserted with Add, which
            // throws on a key left from the previous load.
            ConfigurationWriterParameters.Clear();
            ConfigurationReaderParameters.Clear();
            ConfigurationDekParameters.Clear();

            _mapWriterParameter.Clear();
            _mapReaderParameter.Clear();
            _mapDekParameter.Clear();

            // Advanced
            LoadAdvancedOption();

            // Advanced > Basic mapping
            LoadApplicationConfiguration();

            // The first map takes an option key to the category that lists it as a child. The
            // direct map takes a category key to that category's own view model, so an option
            // whose key equals a category key becomes the category's direct option. The last map
            // collects the built basic options for the linking pass.
            Dictionary<string, BasicCategoryViewModel> basicKeyToBasicCategoryViewModelMap = new Dictionary<string, BasicCategoryViewModel>();
            Dictionary<string, BasicCategoryViewModel> basicKeyToDirectCategoryViewModelMap = new Dictionary<string, BasicCategoryViewModel>();
            Dictionary<string, BasicOptionViewModel> basicKeyToBasicOptionViewModelMap = new Dictionary<string, BasicOptionViewModel>();

            // build view models based on basic option category
            foreach (var basicOptionCategory in BasicOptionCategories.Deserialize(_applicationLang).BasicCategoryList)
            {
                BasicCategoryViewModel basicCategoryVm = new BasicCategoryViewModel();
                basicCategoryVm.Name = basicOptionCategory.Label;
                // Top-level and child category keys share this map, so Add throws if a category
                // key repeats anywhere in the tree.
                basicKeyToDirectCategoryViewModelMap.Add(basicOptionCategory.Key, basicCategoryVm);

                foreach (var child in basicOptionCategory.BasicCategoryList)
                {
                    BasicCategoryViewModel childCategoryVm = new BasicCategoryViewModel();
                    childCategoryVm.Name = child.Label;
                    basicKeyToDirectCategoryViewModelMap.Add(child.Key, childCategoryVm);
                    basicCategoryVm.ChildCategoryVMs.Add(childCategoryVm);

                    if (child.BasicOptionRefs != null)
                    {
                        foreach (var optionRef in child.BasicOptionRefs.BasicOptionRefList)
                        {
                            basicKeyToBasicCategoryViewModelMap[optionRef.Key] = childCategoryVm;
                        }
                    }
                }

                if (basicOptionCategory.BasicOptionRefs != null)
                {
                    foreach (var optionRef in basicOptionCategory.BasicOptionRefs.BasicOptionRefList)
                    {
                        // Top-level references are written after the child references, so a key
                        // listed at both levels ends up under the top category.
                        basicKeyToBasicCategoryViewModelMap[optionRef.Key] = basicCategoryVm;
                    }
                }

                BasicCategories.Add(basicCategoryVm);
            }

            // Basic options come from the source CAD's cad2enf definition and the target CAD's
            // enf2cad definition. If either is missing, no basic option is built at all.
            BasicOptions basicOptionW = BasicOptions.Deserialize(SourceCad.InternalName, "cad2enf", _applicationLang);
            BasicOptions basicOptionR = BasicOptions.Deserialize(TargetCad.InternalName, "enf2cad", _applicationLang);
            if (basicOptionW != null && basicOptionR != null)
            {
                var basicOptionDictW = new Dictionary<string, BasicOption>();
                foreach (var basicOptionWItem in basicOptionW.BasicOptionList)
                {
                    // For a key repeated in the writer definition, the first occurrence is kept.
                    if (!basicOptionDictW.ContainsKey(basicOptionWItem.Key))
                    {
                        basicOptionDictW[basicOptionWItem.Key] = basicOptionWItem;
                    }
                }

                // Options are driven by the reader definition and built only when the writer has
                // the same key, so a key present on just one side gets no view model.
                foreach (var option in basicOptionR.BasicOptionList)
                {
                    BasicOption optionW = basicOptionDictW.ContainsKey(option.Key) ? basicOptionDictW[option.Key] : null;
                    BasicCategoryViewModel parentCategoryVm = null;
                    BasicCategoryViewModel directCategoryVm = null;
                    if (basicKeyToBasicCategoryViewModelMap.ContainsKey(option.Key))
                    {
                        parentCategoryVm = basicKeyToBasicCategoryViewModelMap[option.Key];
                    }

                    if (basicKeyToDirectCategoryViewModelMap.ContainsKey(option.Key))
                    {
                        directCategoryVm = basicKeyToDirectCategoryViewModelMap[option.Key];
                    }

                    if (optionW != null)
                    {
                        // 互換性の無いキーが設定されていたらDisableする
                        if (IsToDisableBasicParameterByCadId(optionW.Key))
                        {
                            continue;
                        }
                        BasicOptionViewModel vm = CreateBasicOptionViewModel(optionW, option, parentCategoryVm, directCategoryVm);
                        // Dictionary.Add throws on a reader key that repeats.
                        basicKeyToBasicOptionViewModelMap.Add(option.Key, vm);
                    }
                }

                // Index 0 is the writer definition and 1 the reader. A dependency declared only by
                // the writer fills slot 0 of DependentBasicOptionVms and of the other option's
                // DependentBasicOptionVmsRev, leaving slot 1 untouched.
                BasicOptions[] basicOptions = { basicOptionW, basicOptionR };
                for (long i = 0; i < 2; ++i)
                {
                    foreach (var optionItem in basicOptions[i].BasicOptionList)
                    {
                        string optionKey = optionItem.Key;
                        if (basicKeyToBasicOptionViewModelMap.ContainsKey(optionKey))
                        {
                            BasicOptionViewModel basicOptionVM = basicKeyToBasicOptionViewModelMap[optionKey];

                            // Force-bind links are one-way and added only for bound keys that
                            // produced a view model; unknown keys are skipped.
                            if (optionItem.ForceBindBasicOptions != null)
                            {
                                foreach (var bindItem in optionItem.ForceBindBasicOptions.ForceBindBasicOptionList)
                                {
                                    if (basicKeyToBasicOptionViewModelMap.ContainsKey(bindItem.Key))
                                    {
                                        BasicOptionViewModel bindVM = basicKeyToBasicOptionViewModelMap[bindItem.Key];
                                        basicOptionVM.ForceBindBasicOptionList.Add(bindVM);
                                    }
                                }
                            }

                            string revDependentKey = optionItem.DependentBasicKey;
                            if (revDependentKey != null && basicKeyToBasicOptionViewModelMap.ContainsKey(revDependentKey))
                            {
                                basicOptionVM.DependentBasicOptionVms[i] = basicKeyToBasicOptionViewModelMap[revDependentKey];
                                // The reverse link is stored on the option depended on, so each
                                // end of the dependency can reach the other.
                                basicKeyToBasicOptionViewModelMap[revDependentKey].DependentBasicOptionVmsRev[i] = basicOptionVM;
                            }
                        }
                    }
                }
            }

            // In DRAREZA_VPS mode the values come from the temporary parameter file, not from the
            // options used last time.
            if (Preference.ProductMode == "DRAREZA_VPS")
            {
                LoadDrarezaVpsIni();
            }
            else
            {
                // With resetParametersToDefault true, stored values are ignored. The default false
                // restores the options last saved for this CAD pair.
                ResetAdvancedValue(resetParametersToDefault);
            }

            // Raised only after values are restored, so views show the final values.
            UpdateViewBasic?.Invoke(this, EventArgs.Empty);

            if (!updateBasicOnly)
            {
                UpdateViewAdvanced?.Invoke(this, EventArgs.Empty);
            }

            // Rebuilt whatever ShowDebugInfo is, so the texts match the reloaded lists.
            UpdateParameterText();
            UpdateAdvancedOptionsVisibility();
        }

        /// <summary>
        /// Builds the lists in order: the external writer and then its internal writers, the
        /// external reader and then its internal readers, and DEK last. When DisplayReaderCadOnLeft
        /// is set the external reader goes to index 0, while its internal readers are still
        /// appended at the end. Internal services are looked up only when their external list was
        /// created.
        /// </summary>
        private void LoadAdvancedOption ()
        {
            AdvancedOptionListCollection.Clear();
            AdvancedOptionListViewModel vm = null;
            if (IsWriterOptionEnabled)
            {
                string serviceId = _preference.SolrevioConfiguration.FindWriterServiceByCadId(SourceCad.Id);
                if (serviceId != null)
                {
                    vm = CreateAdvancedOptionList(Steps.CAD2ENF, serviceId, false);
                    if (vm != null)
                    {
                        vm.Name = string.Format("{0} Importer", SourceCad.Name);
                        AdvancedOptionListCollection.Add(vm);

                        // internal services
                        var internalServiceList = _preference.SolrevioConfiguration.GetInternalServiceList(serviceId);
                        if (internalServiceList != null)
                        {
                            foreach (var intService in internalServiceList.Items)
                            {
                                vm = CreateAdvancedOptionList(Steps.CAD2ENF, intService.Id, true);
                                if (vm != null)
                                {
                                    // Internal lists are named after the adapter CAD of their
                                    // service. An id not found in the CAD list gives an empty
                                    // name, for example " Importer".
                                    string cadId = _preference.SolrevioConfiguration.FindAdapterCadIdByServiceId(intService.Id, out var isCad2Enf);
                                    string cadName = GetCadNameFromCadId(cadId);
                                    vm.Name = string.Format("{0} Importer", cadName);
                                    AdvancedOptionListCollection.Add(vm);
                                }
                            }
                        }
                    }
                }
            }

            if (IsReaderOptionEnabled)
            {
                string serviceId = _preference.SolrevioConfiguration.FindReaderServiceByCadId(TargetCad.Id);
                if (serviceId != null)
                {
                    vm = CreateAdvancedOptionList(Steps.ENF2CAD, serviceId, false);
                    if (vm != null)
                    {
                        vm.Name = string.Format("{0} Exporter", TargetCad.Name);
                        // Example: with the external writer and two internal writers already
                        // added, Count is 3, so the reader goes to index 3, or to index 0 when it
                        // is to be shown on the left.
                        int index = _preference.ApplicationConfiguration.DisplayReaderCadOnLeft ? 0 : AdvancedOptionListCollection.Count;
                        AdvancedOptionListCollection.Insert(index, vm);

                        // internal services
                        var internalServiceList = _preference.SolrevioConfiguration.GetInternalServiceList(serviceId);
                        if (internalServiceList != null)
                        {
                            foreach (var intService in internalServiceList.Items)
                            {
                                string cadId = _preference.SolrevioConfiguration.FindAdapterCadIdByServiceId(intService.Id, out var isCad2Enf);
                                vm = CreateAdvancedOptionList(Steps.ENF2CAD, intService.Id, true);
                                if (vm != null)
                                {
                                    string cadName = GetCadNameFromCadId(cadId);
                                    vm.Name = string.Format("{0} Exporter", cadName);
                                    AdvancedOptionListCollection.Add(vm);
                                }
                            }
                        }
                    }
                }
            }

            if (IsDekOptionEnabled)
            {
                // Built with the service "dek", which LoadApplicationConfiguration searches for
                // when hiding DEK options.
                vm = CreateAdvancedOptionList(Steps.DEK, "dek", false);
                vm.Name = Resources.Healing;
                AdvancedOptionListCollection.Add(vm);
            }
        }

        /// <summary>
        /// Applies per-CAD customizations from the application configuration to the maps
        /// LoadAdvancedOption filled. Writer entries are keyed by source and filtered by target,
        /// DEK entries are filtered by both, and reader entries are keyed by target and filtered by
        /// source. A null CAD id in an entry matches any CAD. A visible entry becomes the option's
        /// CustomizedParameter, which keeps it shown, and while advanced options are hidden also
        /// lists it in the matching Configuration collection. An invisible entry marks the option
        /// AlwaysErase, but only while advanced options are shown.
        /// </summary>
        private void LoadApplicationConfiguration()
        {
            var applicationConfiguration = _preference.ApplicationConfiguration;
            if (applicationConfiguration == null) { return; }
            bool hideAdvancedOption = applicationConfiguration.HideAdvancedOption;
            if (applicationConfiguration.WriterCadIdToParameterList.ContainsKey(SourceCad.Id))
            {
                var parameters = applicationConfiguration.WriterCadIdToParameterList[SourceCad.Id];
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // to mapping
                        if (parameter.TargetCadId == null || parameter.TargetCadId == _targetCad.Id)
                        {
                            if (parameter.IsVisible)
                            {
                                if (_mapWriterParameter.ContainsKey(parameter.KeyName))
                                {
                                    _mapWriterParameter[parameter.KeyName].CustomizedParameter = parameter;
                                    if (hideAdvancedOption) {
                                        ConfigurationWriterParameters.Add(_mapWriterParameter[parameter.KeyName]);
                                    }
                                }
                            }
                            else if (!hideAdvancedOption)
                            {
                                // Only the first list whose service maps back to the source CAD id
                                // is searched for the option to hide.
                                var customAdvancedOptionList = AdvancedOptionListCollection.FirstOrDefault(item =>
                                {
                                    return _preference.SolrevioConfiguration.FindAdapterCadIdByServiceId(item.Service, out var isCad) == SourceCad.Id;
                                });
                                var hiddenOption = customAdvancedOptionList?.AdvancedOptions.FirstOrDefault(item => item.ParameterID == parameter.KeyName);
                                if (hiddenOption != null)
                                {
                                    hiddenOption.AlwaysErase = true;
                                }
                            }
                        }
                    }
                }
            }

            // dek
            var dekParameters = applicationConfiguration.DekParameterList;
            if (dekParameters != null)
            {
                foreach (var dekParameter in dekParameters)
                {
                    // to mapping
                    if ((dekParameter.SourceCadId == null || dekParameter.SourceCadId == _sourceCad.Id)
                        && (dekParameter.TargetCadId == null || dekParameter.TargetCadId == _targetCad.Id))
                    {
                        if (dekParameter.IsVisible)
                        {
                            if (_mapDekParameter.ContainsKey(dekParameter.KeyName))
                            {
                                _mapDekParameter[dekParameter.KeyName].CustomizedParameter = dekParameter;
                                if (hideAdvancedOption)
                                {
                                    ConfigurationDekParameters.Add(_mapDekParameter[dekParameter.KeyName]);
                                }
                            }
                        }
                        else if (!hideAdvancedOption)
                        {
                            var customAdvancedOptionList = AdvancedOptionListCollection.FirstOrDefault(item => item.Service == "dek");
                            var hiddenOption = customAdvancedOptionList?.AdvancedOptions.FirstOrDefault(item => item.ParameterID == dekParameter.KeyName);
                            if (hiddenOption != null)
                            {
                                hiddenOption.AlwaysErase = true;
                            }
                        }
                    }
                }
            }

            if (applicationConfiguration.ReaderCadIdToParameterList.ContainsKey(TargetCad.Id))
            {
                var parameters = applicationConfiguration.ReaderCadIdToParameterList[TargetCad.Id];
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // to mapping
                        if (parameter.SourceCadId == null || parameter.SourceCadId == _sourceCad.Id)
                        {
                            if (parameter.IsVisible)
                            {
                                if (_mapReaderParameter.ContainsKey(parameter.KeyName))
                                {
                                    _mapReaderParameter[parameter.KeyName].CustomizedParameter = parameter;
                                    if (hideAdvancedOption)
                                    {
                                        ConfigurationReaderParameters.Add(_mapReaderParameter[parameter.KeyName]);
                                    }
                                }
                            }
                            else if (!hideAdvancedOption)
                            {
                                // Same search on the reader side: only the first list whose
                                // service maps back to the target CAD id is used.
                                var customAdvancedOptionList = AdvancedOptionListCollection.FirstOrDefault(item =>
                                {
                                    return _preference.SolrevioConfiguration.FindAdapterCadIdByServiceId(item.Service, out var isCad)
                                      == TargetCad.Id;
                                });
                                var hiddenOption = customAdvancedOptionList?.AdvancedOptions.FirstOrDefault(item => item.ParameterID == parameter.KeyName);
                                if (hiddenOption != null)
                                {
                                    hiddenOption.AlwaysErase = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the source CAD's ini file into the temporary directory and converts it into a
        /// temporary parameter file by running the pre tool. That parameter file is then loaded
        /// into the current lists without a prior reset. A negative exit code is logged, shown and
        /// thrown; a positive one is only logged as a warning.
        /// </summary>
        private void LoadDrarezaVpsIni()
        {
            if (Preference.ProductMode != "DRAREZA_VPS")
            {
                return;
            }

            _logger.Info("Loading drareza vps ini");
            DrarezaVpsUtil util = new DrarezaVpsUtil(Preference);
            var tmpDir = Preference.GetTemporaryDirectory();

            if (!Directory.Exists(tmpDir))
            {
                Directory.CreateDirectory(tmpDir);
            }

            util.CopyCreo2VpsFile(util.Creo2VpsIniPath(this.SourceCad.Id), util.Creo2VpsIniTempPath(this.SourceCad.Id), false);

            // An existing pre log file counts as a conversion already done, so the pre tool is
            // skipped even though the ini copy was just refreshed.
            if (!File.Exists(util.Creo2VpsPreLogIniToPrmPath))
            {
                int rc = util.RunCreo2VpsPre(util.Creo2VpsIniTempPath(this.SourceCad.Id), util.Creo2VpsPrmTempPath(this.SourceCad.Id), util.Creo2VpsPreLogIniToPrmPath);
                if (rc != 0)
                {
                    string err = string.Format(Resources.Creo2VpsPreExeFailed, rc);
                    if (rc < 0)
                    {
                        _logger.Error(err);
                        MessageBox.Show(err);
                        throw new Exception(err);
                    }
                    else
                    {
                        _logger.Warn(err);
                    }
                }
            }

            // onlyVisibleParameter follows DisableDisplayAllOptions, so options the user cannot
            // display keep their current values and their keys go to AdditionalText.
            LoadOptionFile(util.Creo2VpsPrmTempPath(this.SourceCad.Id), false, Preference.ApplicationConfiguration.DisableDisplayAllOptions);
        }

        /// <summary>
        /// Writes the current options to the same temporary parameter file that LoadDrarezaVpsIni
        /// reads, so the next load picks them up. Directory errors are logged here, while
        /// SaveOptionFile reports its own write errors in a message box.
        /// </summary>
        public void SaveDrarezaVpsTempPrm()
        {
            if (Preference.ProductMode != "DRAREZA_VPS")
            {
                return;
            }

            DrarezaVpsUtil util = new DrarezaVpsUtil(Preference);
            var tmpDir = Preference.GetTemporaryDirectory();
            try
            {
                if (!Directory.Exists(tmpDir))
                {
                    Directory.CreateDirectory(tmpDir);
                }

                SaveOptionFile(util.Creo2VpsPrmTempPath(this.SourceCad.Id));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save solrevio parameter file");
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Builds a basic option from its writer and reader definitions. Each rule is then recorded
        /// as its From value mapped to a map of parameter key to value, on the matching side.
        /// Example: a writer rule From "1" with To A=1, B=0 becomes CadParamMapW["1"] = {A: "1", B:
        /// "0"}. The option is attached to its parent category and, when its key names a category,
        /// set as that category's direct option; PostInitialize runs only after these links exist.
        /// </summary>
        private BasicOptionViewModel CreateBasicOptionViewModel(BasicOption basicOptionW, BasicOption basicOptionR,
            BasicCategoryViewModel parentCategoryVm, BasicCategoryViewModel directCategoryVm)
        {
            BasicOptionViewModel vm = null;
            try
            {
                vm = new BasicOptionViewModel(basicOptionW, basicOptionR, parentCategoryVm, directCategoryVm,
                    _mapWriterParameter, _mapReaderParameter);
                vm.PropertyChanged += OnUpdateParameter;

                if (basicOptionW != null && basicOptionW.Rule != null)
                {
                    foreach (From rule in basicOptionW.Rule.FromList)
                    {
                        Dictionary<string, string> mapTo = new Dictionary<string, string>();
                        foreach (var toItem in rule.ToList)
                        {
                            // Add throws on a repeated To key or From value, and the catch below
                            // passes that on to the caller.
                            mapTo.Add(toItem.Key, toItem.Value);
                        }
                        vm.CadParamMapW.Add(rule.Value, mapTo);
                    }
                }

                if (basicOptionR != null && basicOptionR.Rule != null)
                {
                    foreach (From rule in basicOptionR.Rule.FromList)
                    {
                        Dictionary<string, string> mapTo = new Dictionary<string, string>();
                        foreach (var toItem in rule.ToList)
                        {
                            mapTo.Add(toItem.Key, toItem.Value);
                        }
                        vm.CadParamMapR.Add(rule.Value, mapTo);
                    }
                }

                if (parentCategoryVm != null)
                {
                    parentCategoryVm.ChildOptionVMs.Add(vm);
                }

                if (directCategoryVm != null)
                {
                    directCategoryVm.DirectOptionVM = vm;
                }
                // Any failure while building the option is passed on, so no null or partly built
                // view model reaches the caller.
                vm.PostInitialize();
            }
            catch (Exception)
            {
                throw;
            }
            return vm;
        }

        private CommandViewModel _okCommandViewModel;

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    // Created on first access and reused. Setting IsOk before the close request
                    // lets the caller read the result once the dialog closes.
                    _okCommandViewModel = new CommandViewModel(BaseResources.Ok, new RelayCommand(param =>
                    {
                        IsOk = true;
                        OnRequestClose();
                    }));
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
                    _cancelCommandViewModel = new CommandViewModel(BaseResources.Cancel, new RelayCommand(param =>
                    {
                        IsOk = false;
                        OnRequestClose();
                    }));
                }
                return _cancelCommandViewModel;
            }
        }

        /// <summary>
        /// Returns the controller's live CAD collection, or a new empty one when there is no
        /// controller setting. The setter ignores the value and only raises the change.
        /// </summary>
        public ObservableCollection<CadListItem> CadListItems
        {
            get
            {
                if (_controllerSetting != null)
                {
                    return _controllerSetting.CadList.Items;
                }
                return new ObservableCollection<CadListItem>();
            }
            set { OnPropertyChanged("CadListItems"); }
        }

        /// <summary>
        /// Linear search of CadListItems. A null, empty or unknown id gives the empty string.
        /// </summary>
        private string GetCadNameFromCadId(string cadId)
        {
            if (string.IsNullOrEmpty(cadId)){
                return "";
            }
            foreach(var item in CadListItems){
                if (item.Id == cadId){
                    return item.Name;
                }
            }
            return "";
        }

        private CommandViewModel _saveAdcSettingCommandViewModel;

        public CommandViewModel SaveAdcSettingCommandViewModel
        {
            get
            {
                if (_saveAdcSettingCommandViewModel == null)
                {
                    string displayName = "Save ADC Setting";
                    _saveAdcSettingCommandViewModel = new CommandViewModel(displayName,
                    new RelayCommand((param) =>
                    {
                        // Serializes the controller setting in the application language into the
                        // preference's definition directory.
                        _controllerSetting.Serialize(_applicationLang, Preference.DefinitionDirectory);
                    }));
                }
                return _saveAdcSettingCommandViewModel;
            }
        }

        private string _optionFilePath;

        public string OptionFilePath
        {
            get
            {
                return _optionFilePath;
            }
            set
            {
                if (_optionFilePath != value)
                {
                    _optionFilePath = value;
                    OnPropertyChanged("OptionFilePath");
                }
            }
        }

        /// <summary>
        /// Rebuilds the texts first so the file reflects current values even while debug info is
        /// off. It then overwrites the file with the writer, DEK and reader texts in that order,
        /// using Encoding.Default. Failures are shown in a message box and not rethrown.
        /// </summary>
        public void SaveOptionFile(string path)
        {
            UpdateParameterText();
            try
            {
                using (var sw = new System.IO.StreamWriter(path, false, Encoding.Default))
                {
                    // Write down values.
                    sw.WriteLine(ParameterTextW);
                    sw.WriteLine(ParameterTextDek);
                    sw.WriteLine(ParameterTextR);
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message);
            }
        }

        /// <summary>
        /// Remembers the selected configuration CAD version per CAD id on each side. A side with no
        /// file type view model or no selection is left unchanged.
        /// </summary>
        private void SetPreviousCadId(TranslationConfiguration translationConfiguration, string sourceCadId, string targetCadId)
        {
            if (SourceFileTypeViewModel != null && SourceFileTypeViewModel.SelectedConfigurationCad != null)
            {
                translationConfiguration.PreviousImportCadIdToElVersion[sourceCadId] = SourceFileTypeViewModel.SelectedConfigurationCad.CadVersion;
            }
            if (TargetFileTypeViewModel != null && TargetFileTypeViewModel.SelectedConfigurationCad != null)
            {
                translationConfiguration.PreviousExportCadIdToElVersion[targetCadId] = TargetFileTypeViewModel.SelectedConfigurationCad.CadVersion;
            }
        }

        /// <summary>
        /// Updates the last stored entry for this writer and reader pair, or creates one whose
        /// sections come from the two CADs' services. It then fills in the current parameter sets
        /// and selected versions and saves, passing the negation of SavePreviousTranslationOption.
        /// </summary>
        public void SaveTranslationConfigurationFile(string writerCadId, string readerCadId)
        {
            var translationConfiguration = TranslationConfiguration.Load(true);
            // Find a data with a given key
            var paramData = translationConfiguration.PreviousSolrevioParameters.LastOrDefault(item =>
                item.SourceCadId == writerCadId && item.TargetCadId == readerCadId);

            if (paramData == null)
            {
                var asfCfg = _preference.SolrevioConfiguration;
                string writerService = asfCfg.FindWriterServiceByCadId(writerCadId);
                string readerService = asfCfg.FindReaderServiceByCadId(readerCadId);
                string writerSection = asfCfg.GetParameterSectionByServiceId(writerService);
                string readerSection = asfCfg.GetParameterSectionByServiceId(readerService);
                paramData = new SolrevioParameterData(writerCadId, readerCadId, writerSection, readerSection);
                translationConfiguration.PreviousSolrevioParameters.Add(paramData);
            }
            SetSolrevioParameterTo(paramData);
            SetPreviousCadId(translationConfiguration, writerCadId, readerCadId);
            translationConfiguration.Save(!_preference.SavePreviousTranslationOption);
        }

        /// <summary>
        /// Stores only the paths, the CAD ids and the selected versions; no parameter sets are
        /// written here.
        /// </summary>
        public void SaveTranslationConfigurationFileForUILessMode(string inputFilePath, string outputFilePath, string inputCadId, string outputCadId)
        {
            var translationConfiguration = TranslationConfiguration.Load(true);
            translationConfiguration.InputFilePathForUILessMode = inputFilePath;
            translationConfiguration.OutputFilePathForUILessMode = outputFilePath;
            translationConfiguration.InputFileCadIdForUILessMode = inputCadId;
            translationConfiguration.OutputFileCadIdForUILessMode = outputCadId;

            SetPreviousCadId(translationConfiguration, inputCadId, outputCadId);

            translationConfiguration.Save(!_preference.SavePreviousTranslationOption);
        }

        /// <summary>
        /// The file solrevio.prm in the product's application data folder. It is the starting path
        /// of the save and load dialogs until the user picks another one.
        /// </summary>
        private static string DefaultOptionFilePath()
        {
            var pref = NgxConnector.GetPreference();
            var fileName = "solrevio.prm";
            return System.IO.Path.Combine(pref.GetPathInProductApplicationData(), fileName);
        }

        private CommandViewModel _saveOptionFileCommandViewModel;

        public CommandViewModel SaveOptionFileCommandViewModel
        {
            get
            {
                if (_saveOptionFileCommandViewModel == null)
                {
                    string displayName = Resources.SaveOption;
                    _saveOptionFileCommandViewModel = new CommandViewModel(displayName,
                    new RelayCommand((param) =>
                    {
                        if (OptionFilePath == null)
                        {
                            OptionFilePath = DefaultOptionFilePath();
                        }

                        // The callback runs only when the user confirms a path, and that path
                        // becomes the new starting point for later dialogs.
                        _userInteraction.SelectFileForSave(OptionFilePath, (string path, int index) =>
                        {
                            OptionFilePath = path;
                            SaveOptionFile(OptionFilePath);
                        });
                    }));
                }
                return _saveOptionFileCommandViewModel;
            }
        }

        /// <summary>
        /// Parses an INI-like file into a map of section to key to value. Blank lines and lines
        /// starting with '#' are skipped, a line that starts with '[' and ends with ']' opens a
        /// section (repeated sections merge), and later lines containing '=' set a key, the last
        /// one winning. After an optional reset, each list whose SectionName has a section gets
        /// matching option values, and keys left over are appended to its AdditionalText. Any error
        /// is shown in a message box.
        /// </summary>
        public void LoadOptionFile(string path, bool resetAdvanceValue = true, bool onlyVisibleParameter = false)
        {
            var dict = new Dictionary<string, Dictionary<string, string>>();
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    Dictionary<string, string> d = null;
                    string sectionName = null;
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line) || line[0] == '#')
                        {
                            continue;
                        }

                        // Example: "[DEK]" has '[' at 0 and ']' at 4, which equals Length - 1, so
                        // the section is "DEK". A line of two characters or fewer never starts a
                        // section.
                        if (2 < line.Length)
                        {
                            int openBracketIndex = line.IndexOf("[");
                            int closeBracketIndex = line.IndexOf("]");
                            if (openBracketIndex == 0 && closeBracketIndex == line.Length - 1)
                            {
                                sectionName = line.Substring(1, line.Length - 2);
                                if (!dict.ContainsKey(sectionName))
                                {
                                    d = new Dictionary<string, string>();
                                    dict.Add(sectionName, d);
                                }
                                d = dict[sectionName];
                            }
                        }

                        // Example: "Tol=0.01" gives key "Tol" and value "0.01". "=5" has index 0
                        // and is skipped. "a=b=c" splits at the first '=' into "a" and "b=c".
                        int index = line.IndexOf("=");
                        // Key/value lines that come before any "[section]" header are ignored,
                        // because sectionName is still null.
                        if (0 < index && sectionName != null)
                        {
                            var key = line.Substring(0, index);
                            var value = line.Substring(index + 1);
                            d[key] = value;
                        }
                    }
                }

                if (resetAdvanceValue)
                {
                    ResetAdvancedValue(true);
                }

                foreach (var advancedOptionListVM in AdvancedOptionListCollection)
                {
                    Dictionary<string, string> d = null;

                    if (dict.ContainsKey(advancedOptionListVM.SectionName))
                    {
                        d = dict[advancedOptionListVM.SectionName];
                    }

                    if (d != null)
                    {
                        foreach (var pvm in advancedOptionListVM.AdvancedOptions)
                        {
                            // When only visible parameters are loaded, options not shown by
                            // default or marked AlwaysErase are skipped. Their keys stay in d and
                            // so end up in AdditionalText.
                            if (onlyVisibleParameter && (!pvm.ShowByDefault || pvm.AlwaysErase))
                            {
                                continue;
                            }

                            if (d.ContainsKey(pvm.ParameterID))
                            {
                                var newValue = d[pvm.ParameterID];
                                pvm.Value = newValue;
                                if (newValue == pvm.Default)
                                {
                                    pvm.UseDefaultValue = false;
                                }
                                // Removing each used key leaves only the unmatched ones for
                                // AdditionalText.
                                d.Remove(pvm.ParameterID);
                            }
                        }

                        // to be set to additional txtbox
                        foreach (var item in d)
                        {
                            // Text is appended, so without a reset any earlier AdditionalText
                            // stays in front of these lines.
                            advancedOptionListVM.AdditionalText += string.Format("{0}={1}", item.Key, item.Value);
                            advancedOptionListVM.AdditionalText += System.Environment.NewLine;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private CommandViewModel _loadOptionFileCommandViewModel;

        public CommandViewModel LoadOptionFileCommandViewModel
        {
            get
            {
                if (_loadOptionFileCommandViewModel == null)
                {
                    string displayName = Resources.LoadOption;
                    _loadOptionFileCommandViewModel = new CommandViewModel(displayName,
                    new RelayCommand((param) =>
                    {
                        if (OptionFilePath == null)
                        {
                            OptionFilePath = DefaultOptionFilePath();
                        }

                        _userInteraction.SelectFile(OptionFilePath, (path) =>
                        {
                            OptionFilePath = path;
                            // onlyVisibleParameter follows DisableDisplayAllOptions, as in the
                            // DRAREZA_VPS load.
                            LoadOptionFile(path, true, _preference.ApplicationConfiguration.DisableDisplayAllOptions);
                        });
                    }));
                }
                return _loadOptionFileCommandViewModel;
            }
        }

        private CommandViewModel _resetOptionCommandViewModel;

        public CommandViewModel ResetOptionCommandViewModel
        {
            get
            {
                if (_resetOptionCommandViewModel == null)
                {
                    string displayName = Resources.ResetOption;
                    _resetOptionCommandViewModel = new CommandViewModel(displayName,
                    new RelayCommand((param) =>
                    {
                        // Passing true ignores stored values and also clears every list's
                        // AdditionalText.
                        ResetAdvancedValue(true);
                    }));
                }
                return _resetOptionCommandViewModel;
            }
        }

        /// <param name="writerCadId">Writerアドインに対応するキャドID。</param>
        /// <param name="readerCadId">Readerアドインに対応するキャドID。</param>
        public void SetToFromCadId(string writerCadId, string readerCadId, FileAndFileTypeViewModel sourceFileTypeViewModel = null, FileAndFileTypeViewModel targetFileTypeViewModel = null)
        {
            // This is to avoid the fact that LoadOptionData is called more than
            // a few times by a corresponding property setter: SourceCad and TargetCad.
            // We would like to call LoadOptionData once.
            if (!_showDebugInfo)
            {
                _loadOptionDataDisabled = true;
            }

            // An id not found leaves that side unchanged, and if several items share an id the
            // last one is used. While debug info is off the setters' reloads are blocked, so the
            // caller must run LoadOptionData afterwards; while it is on, each setter reloads on
            // its own.
            foreach (var cadListItem in CadListItems)
            {
                if (cadListItem.Id == writerCadId)
                {
                    SourceCad = cadListItem;
                }

                if (cadListItem.Id == readerCadId)
                {
                    TargetCad = cadListItem;
                }
            }

            if (!_showDebugInfo)
            {
                _loadOptionDataDisabled = false;
            }

            // These are assigned after the CADs, so a reload triggered by the setters while debug
            // info is on still evaluates versioning against the previous file type view models.
            SourceFileTypeViewModel = sourceFileTypeViewModel;
            TargetFileTypeViewModel = targetFileTypeViewModel;
        }

        private bool _displayDebugOption;
        /// <summary>
        ///     デバッグ用の情報を表示するかどうか
        /// </summary>
        public bool DisplayDebugOption
        {
            get { return _displayDebugOption; }
            set
            {
                if (_displayDebugOption != value)
                {
                    _displayDebugOption = value;
                    OnPropertyChanged("DisplayDebugOption");
                }
                ;
            }
        }

        /// <summary>
        /// Checks the adapter CAD of each enabled internal service in collection order and returns
        /// false at the first one that fails. With no enabled internal list it returns true.
        /// </summary>
        public bool ConfirmInternalCadConfiguration()
        {
            var connector = new NgxConnector();
            // internal services
            foreach (var service in GetEnabledInternalServiceList())
            {
                var cadId = _preference.SolrevioConfiguration.FindAdapterCadIdByServiceId(service, out var isCad2Enf);

                if (!connector.ConfirmCadConfiguration(cadId, _preference))
                {
                    return false;
                }
            }
            return true;
        }

        private CommandViewModel _displayDebugOptionCommandViewModel;

        public CommandViewModel DisplayDebugOptionCommandViewModel
        {
            get
            {
                if (_displayDebugOptionCommandViewModel == null)
                {
                    string displayName = "debug";
                    _displayDebugOptionCommandViewModel = new CommandViewModel(displayName,
                    new RelayCommand((param) =>
                    {
                        // Only toggles the flag. OnUpdateParameter does not react to this property
                        // name, so no reload follows.
                        DisplayDebugOption = !DisplayDebugOption;
                    }));
                }
                return _displayDebugOptionCommandViewModel;
            }
        }

        private bool? _isTopmost;

        /// <summary>
        /// Read once from the environment variable and cached. Unset or empty gives false, "1"
        /// gives true, and any other integer gives false.
        /// </summary>
        public bool IsTopmost
        {
            get
            {
                if (!_isTopmost.HasValue)
                {
                    var topmost = Environment.GetEnvironmentVariable(RunScenarioViewModel.EnvKeyDialogTopMost);
                    _isTopmost = !string.IsNullOrEmpty(topmost) && (int.Parse(topmost) == 1);
                }

                return _isTopmost.GetValueOrDefault();
            }
        }

        /// <summary>
        /// True only for writer ids "194" and "169"; every other writer may switch on at most one
        /// Convert...Part parameter.
        /// </summary>
        private bool IsAllowedMultiplePartType(string cadId)
        {
            // NX, SOLIDWORKS only allow importing multiple part files
            if (cadId == "194" || cadId == "169")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns on the importer's Convert...Part parameters for the internal CAD ids given, but
        /// only while the parameters checked so far still use their defaults. A parameter the user
        /// has set ends the method with no change at all. Parameters are looked up in the first
        /// CAD2ENF list only. Example: writer "194" with internal ids {"184","114"} collects
        /// ConvertJTPart and ConvertNXPart and sets both to "1". Writer "175" with {"198","184"}
        /// collects two parameters, and since that writer allows only one, nothing is set.
        /// </summary>
        public void SetConvertInternalComponentParameter(string writerCadId, List<string> internalCadIdList)
        {
            var elems = ConvertInternalComponentParamNameMap.Where(elem =>
            {
                return elem.Key.Item1 == writerCadId;
            });
            List<AdvancedOptionViewModel> parameterList = new List<AdvancedOptionViewModel>();
            foreach (var entry in elems)
            {
                var importerOptionList = AdvancedOptionListCollection.FirstOrDefault(item => item.Steps == Steps.CAD2ENF);
                var param = importerOptionList?.AdvancedOptions?.FirstOrDefault(item => item.ParameterID == entry.Value);
                if (param != null)
                {
                    if (!param.UseDefaultValue)
                    {
                        // Do not automatically change it to "enabled"
                        return;
                    }
                    // A null internal id list makes this comparison false, so nothing is
                    // collected.
                    if (internalCadIdList?.Contains(entry.Key.Item2) == true)
                    {
                        parameterList.Add(param);
                    }
                }
            }

            if (!parameterList.Any())
            {
                return;
            }

            // IGS or A3d should no allow more than one part file
            if (!IsAllowedMultiplePartType(writerCadId) && parameterList.Count > 1)
            {
                return;
            }

            // Each assignment raises Value, so OnUpdateParameter runs
            // UpdateAdvancedListEnabledFlag and enables the matching internal importer list when
            // the source id is "194", "175" or "169".
            parameterList.ForEach(param => { param.Value = "1"; });
        }
    }
}

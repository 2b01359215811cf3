/*
 * Dialog model that lets the user pick an import source. The file-system command delegates to a
 * callback supplied by the caller. The PDM command opens a modal checkout dialog preset to the
 * scenario for this CAD id. Both paths record the outcome in IsSucceeded and raise RequestClose so
 * the owner can close the dialog and read the result.
 */
namespace Elysium.SolrevioLite.ViewModel
{
    using System;
    using System.Windows;

    using Properties;

    using Elysium.ApplicationBase;
    using Elysium.SolrevioLite.View;

    public sealed class OpenTypeSelectionViewModel : WorkspaceViewModel
    {
        private readonly Func<bool> _onImportFromFileSystemFunc;
        private readonly PreferenceViewModel _preferenceViewModel;
        private readonly string _cadId;

        public OpenTypeSelectionViewModel(Func<bool> onImportFromFileSystemFunc, PreferenceViewModel preferenceViewModel, string cadId)
        {
            this._onImportFromFileSystemFunc = onImportFromFileSystemFunc;
            this._preferenceViewModel = preferenceViewModel;
            this._cadId = cadId;

            this.DisplayName = Resources.MessageSelectImportType;
        }

        internal bool IsSucceeded { get; private set; }

        /// <summary>
        /// Owner of the PDM dialog; set it before the PDM command runs so the child window can
        /// center over it.
        /// </summary>
        internal Window Window { get; set; }

        #region ImportFromFileSystemCommandViewModel

        private CommandViewModel _importFromFileSystemCommandViewModel;

        public CommandViewModel ImportFromFileSystemCommandViewModel
        {
            get
            {
                if (this._importFromFileSystemCommandViewModel == null)
                {
                    // The callback's return value becomes IsSucceeded, and this dialog closes
                    // whether or not the import succeeded.
                    this._importFromFileSystemCommandViewModel = new CommandViewModel("Import from file system", new RelayCommand((param) =>
                    {
                        this.IsSucceeded = this._onImportFromFileSystemFunc();
                        this.OnRequestClose();
                    }));
                }

                return this._importFromFileSystemCommandViewModel;
            }
        }

        #endregion ImportFromFileSystemCommandViewModel

        #region ImportFromPdmCommandViewModel

        private CommandViewModel _importFromPdmCommandViewModel;

        public CommandViewModel ImportFromPdmCommandViewModel
        {
            get
            {
                if (this._importFromPdmCommandViewModel == null)
                {
                    this._importFromPdmCommandViewModel = new CommandViewModel("Import from PDM", new RelayCommand((param) =>
                    {
                        var viewModel = new PlmExportViewModel(this._preferenceViewModel);
                        // If no scenario has a matching CadId, the first scenario, selected by the
                        // PlmExportViewModel constructor, stays selected.
                        foreach (var scenario in viewModel.AtsScenarioList)
                        {
                            if (scenario.CadId == this._cadId)
                            {
                                viewModel.SelectedAtsScenario = scenario;
                                break;
                            }
                        }
                        var window = new PlmExportWindow()
                        {
                            DataContext = viewModel,
                            Owner = this.Window,
                        };
                        // The child view model only raises RequestClose, so the window is closed
                        // here; ShowDialog blocks until that happens.
                        viewModel.RequestClose += (s, e) =>
                        {
                            window.Close();
                        };
                        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        window.ShowDialog();
                        // A cancelled or failed PDM dialog leaves this dialog open so the user can
                        // choose again.
                        if (viewModel.IsSucceeded)
                        {
                            this.IsSucceeded = true;
                            this.OnRequestClose();
                        }
                    }));
                }

                return this._importFromPdmCommandViewModel;
            }
        }

        #endregion ImportFromPdmCommandViewModel
    }
}

/*
 * Builds a dialog model that lists one CadViewModel for each configuration entry across all
 * configuration lists in the preference, and preselects the first. When OK is pressed, it starts
 * the selected CAD on the chosen file. FilePath raises a change notification. OK is enabled only
 * while a CAD is selected and a path is set. Both commands close the dialog through
 * OnRequestClose: OK does so after calling StartImpl, and Cancel does nothing else.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elysium.SolrevioLite.ViewModel
{
    public sealed class SelectCadViewModel : WorkspaceViewModel
    {
        #region Objects

        private readonly Preference _preference;
        #endregion

        #region Var

        private string _filePath;
        private CommandViewModel _okCommandViewModel;
        private CommandViewModel _cancelCommandViewModel;
        #endregion
        #region Properties

        public List<CadViewModel> CadList { get; private set; }
        public CadViewModel SelectedCad { get; set; }

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                // Skipping equal values avoids raising a change notification when nothing changed.
                if (_filePath != value)
                {
                    _filePath = value;
                    this.OnPropertyChanged("FilePath");
                }
            }
        }
        #endregion
        #region Constructor

        public SelectCadViewModel(string title, Preference preference, ILog logger)
        {
            DisplayName = title;
            _preference = preference;

            CadList = new List<CadViewModel>();
            // Flattens the nested lists in order, list by list and then entry by entry, and hands
            // each CadViewModel its parent list along with the entry.
            preference.CadConfigurationListList.ForEach(list =>
            {
                foreach (Preference.ConfigurationCad c in list.ConfigurationList)
                {
                    CadList.Add(new CadViewModel(list, c, preference, logger));
                }
            });
            // Stays null when no configuration exists, which keeps OK disabled.
            SelectedCad = CadList.FirstOrDefault();
        }
        #endregion
        #region Commands

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                // Created once on first read; later reads return the same instance.
                if (_okCommandViewModel == null)
                {
                    _okCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Ok, new RelayCommand(
                        param =>
                        {
                            if (SelectedCad != null && !string.IsNullOrEmpty(FilePath))
                            {
                                // The lowercased extension only has to contain "enf", so ".ENF"
                                // also matches. For "C:\data\part.enf" the working directory
                                // becomes "C:\data\part", and a fresh temporary file name is
                                // passed along.
                                if (System.IO.Path.GetExtension(FilePath).ToLower().Contains("enf"))
                                {
                                    string workingDirectory = Path.Combine(Path.GetDirectoryName(FilePath), Path.GetFileNameWithoutExtension(FilePath));
                                    SelectedCad.StartImpl(FilePath, true, workingDirectory, System.IO.Path.GetTempFileName(), "", "", "");
                                }
                                else
                                    SelectedCad.StartImpl(FilePath, false, "", "", "", "", "");

                            }
                            // Runs even when the check above fails, so OK always closes the
                            // dialog.
                            OnRequestClose();
                        },
                        param => SelectedCad != null && !string.IsNullOrEmpty(FilePath)
                ));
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
                    _cancelCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Cancel, new RelayCommand(
                        param => { OnRequestClose(); }
                ));
                }
                return _cancelCommandViewModel;
            }
        }
        #endregion
    }
}

/*
 * Dialog model for choosing one file type from a list the caller supplies. The choice is held in
 * SelectedCad, and the public IsOk field records whether OK or Cancel closed the dialog, so both
 * can be read once it has closed. The first entry is preselected.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Properties;
using System.Collections.Generic;
using FileType = Elysium.SolrevioLite.Model.FileType;

namespace Elysium.SolrevioLite.ViewModel
{
    public class SelectFileTypeViewModel : WorkspaceViewModel
    {
        public bool IsOk;
        private CommandViewModel _okCommandViewModel;
        private CommandViewModel _cancelCommandViewModel;
        /// <summary>
        /// The title comes from resources and cannot be set by the caller.
        /// </summary>
        public override string DisplayName => Resources.MessageSelectFileTypeOfInputFile;

        public SelectFileTypeViewModel(List<FileType> fileTypeList)
        {
            IsOk = false;
            CadList = fileTypeList;
            // The list must be non-null and non-empty. An empty list throws
            // ArgumentOutOfRangeException here.
            SelectedCad = fileTypeList[0];
        }

        public List<FileType> CadList { get; set; }
        public FileType SelectedCad { get; set; }

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (_okCommandViewModel == null)
                {
                    _okCommandViewModel = new CommandViewModel(ApplicationBase.Properties.Resources.Ok, new RelayCommand(
                        param =>
                        {
                            // Set before closing so the result is already in place when close
                            // handling runs.
                            IsOk = true;
                            OnRequestClose();
                        }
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
                        param => 
                        {
                            // Reset explicitly so a dialog previously confirmed with OK reports
                            // false after Cancel.
                            IsOk = false;
                            OnRequestClose();
                        }
                ));
                }
                return _cancelCommandViewModel;
            }
        }
    }
}

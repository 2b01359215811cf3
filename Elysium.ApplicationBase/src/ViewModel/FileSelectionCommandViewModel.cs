/*
 * Exposes a bindable file path stored through caller-supplied delegates, plus a command that opens
 * either the open or the save chooser of UserInteraction. The chosen path and, for saving, the
 * 0-based filter index flow back through TargetFilePath into the setter delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Elysium.ApplicationBase.ViewModel
{
    public sealed class FileSelectionCommandViewModel : ViewModelBase
    {
        private readonly Func<string> _onGettingFilePath;
        private readonly Action<string, int> _onSettingFilePath;

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Reset to false at each run and set true only inside the selection callback, so it tells
        /// whether the last run produced a path.
        /// </summary>
        public bool IsOk { get; set; }

        public string InitialDirectory { get; set; }

        public FileSelectionCommandViewModel(string displayName, UserInteraction userInteraction, Func<string> onGettingFilePath, Action<string, int> onSettingFilePath, bool forSave = false, bool isEnabled = true)
        {
            _onGettingFilePath = onGettingFilePath;
            _onSettingFilePath = onSettingFilePath;

            DisplayName = displayName;
            IsEnabled = isEnabled;

            Command = new RelayCommand(param =>
            {
                IsOk = false;
                if (forSave)
                {
                    // SelectedExtensionIndex + 1 turns the stored 0-based index into the dialog's
                    // 1-based one: stored 2 opens on filter 3, and the callback returns 2 again.
                    userInteraction.SelectFileForSave(TargetFilePath, (path, index) =>
                    {
                        // The index is set before the path so that the setter passes the new index
                        // to the setter delegate.
                        SelectedExtensionIndex = index;
                        TargetFilePath = path;
                        IsOk = true;
                    }, DisplayNameToExtensionList, SelectedExtensionIndex + 1);
                }
                else
                {
                    userInteraction.SelectFile(TargetFilePath, path =>
                    {
                        TargetFilePath = path;
                        IsOk = true;
                    }, DisplayNameToExtensionList, InitialDirectory);
                }
            });
        }

        public string TargetFilePath
        {
            get { return _onGettingFilePath(); }
            set
            {
                // When the path is unchanged the delegate is not called, so a changed extension
                // index alone is not forwarded.
                if (_onGettingFilePath() != value)
                {
                    _onSettingFilePath(value, SelectedExtensionIndex);
                    OnPropertyChanged("TargetFilePath");
                }
            }
        }

        public int SelectedExtensionIndex { get; set; }
        public List<KeyValuePair<string, List<string>>> DisplayNameToExtensionList { get; set; }

        public ICommand Command { get; private set; }
    }
}

/*
 * Exposes a bindable directory path whose storage lives in caller-supplied get and set delegates,
 * plus a command that opens the UserInteraction directory chooser and writes the chosen path back
 * through TargetDirectory.
 */
using System;
using System.Windows.Input;

namespace Elysium.ApplicationBase.ViewModel
{
    public sealed class DirectorySelectionCommandViewModel : ViewModelBase
    {
        private readonly Func<string> _onGettingDirectory;
        private readonly Action<string> _onSettingDirectory;

        public DirectorySelectionCommandViewModel(string displayName, UserInteraction userInteraction, Func<string> onGettingDirectory, Action<string> onSettingDirectory, string title = null)
        {
            _onGettingDirectory = onGettingDirectory;
            _onSettingDirectory = onSettingDirectory;

            DisplayName = displayName;
            Command = new RelayCommand(param =>
            {
                // title becomes SelectDirectory's message; in headless mode the path written is
                // UserInteraction.ModificationTargetPath.
                userInteraction.SelectDirectory(TargetDirectory, path => TargetDirectory = path, title);
            });
        }

        public string TargetDirectory
        {
            get { return _onGettingDirectory(); }
            set
            {
                // Writes and notifies only on a change, so choosing the current directory again
                // raises no PropertyChanged.
                if (_onGettingDirectory() != value)
                {
                    _onSettingDirectory(value);
                    OnPropertyChanged("TargetDirectory");
                }
            }
        }

        public ICommand Command { get; private set; }
    }
}

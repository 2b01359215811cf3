/*
 * Holds the text and commands for a product information dialog; its properties are plain
 * auto-properties that raise no change notification.
 */
using System.Windows.Input;

namespace Elysium.ApplicationBase.ViewModel
{
    public sealed class AboutProductViewModel : WorkspaceViewModel
    {
        private CommandViewModel _okCommandViewModel;

        public AboutProductViewModel()
        {
        }

        public string ProductDisplayName { get; set; }

        public string ProductVersion { get; set; }

        public string Copyright { get; set; }

        public ICommand LicenseCommand { get; set; }

        public CommandViewModel OkCommandViewModel
        {
            get
            {
                if (this._okCommandViewModel == null)
                {
                    // Created on first access and cached; running it raises RequestClose through
                    // the base class, just as CloseCommand does.
                    this._okCommandViewModel = new CommandViewModel(Properties.Resources.Ok, new RelayCommand(p => OnRequestClose()));
                }
                return this._okCommandViewModel;
            }
        }
    }
}

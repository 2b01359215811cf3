/*
 * Base for closable view models: CloseCommand, created once on first access, and subclasses via
 * OnRequestClose raise RequestClose so a view can close itself.
 */
using System;
using System.Windows.Input;

namespace Elysium.ApplicationBase
{
    public abstract class WorkspaceViewModel : ViewModelBase
    {
        private RelayCommand _closeCommand;

        protected WorkspaceViewModel()
        {
        }

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new RelayCommand(
                        param => OnRequestClose());
                }
                return _closeCommand;
            }
        }

        #region Event handling

        public event EventHandler RequestClose;

        protected void OnRequestClose()
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = RequestClose;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion // Event handling
    }
}

/*
 * Pairs a display name with a required command for binding; a null command throws
 * ArgumentNullException, while a null name is accepted.
 */
using System;
using System.Windows.Input;

namespace Elysium.ApplicationBase
{
    public class CommandViewModel : ViewModelBase
    {
        public CommandViewModel(string displayName, ICommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            this.DisplayName = displayName;
            this.Command = command;
        }

        public ICommand Command { get; protected set; }
    }
}

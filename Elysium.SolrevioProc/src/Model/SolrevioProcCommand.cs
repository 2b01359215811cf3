using System;
using System.Windows.Input;
using Elysium.SolrevioLite.Model;
using log4net;

namespace Elysium.SolrevioProc.Model
{
    /// <summary>
    /// Base of every SolrevioProc command. App sets Option and Logger, runs Execute when
    /// CanExecute allows it and returns exitcode as the process exit code.
    /// </summary>
    public abstract class SolrevioProcCommand : ICommand
    {
        /// <summary>
        /// The parsed command line (with the switches of the argument file).
        /// </summary>
        public SolrevioProcOption Option { get; set; }

        public ILog Logger { get; set; }

        /// <summary>
        /// 終了コード。A field, so a command can hand it to a connector call as an out argument;
        /// 0 unless the command sets it.
        /// </summary>
        public int exitcode;

        /// <summary>
        /// A command's ability to run does not change while SolrevioProc runs it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);
    }
}

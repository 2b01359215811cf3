using Elysium.SolrevioLite;

namespace Elysium.SolrevioProc.Model
{
    internal class CancelCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            // The connector finds the session's working directory from the options and writes its
            // "killprocess" file; 1 when no working directory is found.
            exitcode = new NgxConnector().Cancel(Option);
        }
    }
}

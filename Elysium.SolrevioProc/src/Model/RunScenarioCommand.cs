/*
 * Passes the whole parsed option set to NgxConnector to run a scenario, with null as the second
 * argument; the return value becomes the exit code.
 */
using Solrevio.Model;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.ViewModel.OutputResult;

namespace Elysium.SolrevioProc.Model
{
    internal class RunScenarioCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            NgxConnector ngxConnector = new NgxConnector();
            exitcode = ngxConnector.ExecuteRunScenarioCommand(Option, null);
        }
    }
}

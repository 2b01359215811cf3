/*
 * Launches the named application through NgxConnector with the input file, CAD process name and id
 * and extra arguments; NgxConnector writes the exit code directly through the out parameter.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    internal class LaunchApplicationCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            new NgxConnector().LaunchApplication(Option.ApplicationName, 
                Option.InputFilePath, Option.CadProcessName, Option.CadProcessId, Option.AdditionalArgs, out exitcode);
        }
    }
}

using Elysium.SolrevioLite;

namespace Elysium.SolrevioProc.Model
{
    internal class ConvertCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            NgxConnector ngxConnector = new NgxConnector();

            // A CAD file (/TargetPath:) takes priority over a job JSON (/InputFilePath:), as in the
            // scheduler's Convert; with neither, nothing is converted and the exit code stays 0.
            // The connector's return value becomes the exit code.
            if (!string.IsNullOrEmpty(Option.TargetPath))
            {
                exitcode = ngxConnector.Convert(Option.TargetPath);
            }
            else if (!string.IsNullOrEmpty(Option.InputFilePath))
            {
                exitcode = ngxConnector.ConvertFromJson(Option.InputFilePath);
            }
        }
    }
}

/*
 * Opens the export dialog through NgxConnector, using the CAD id, component module, input, target
 * and output paths, file type index and initial directory from the options; its return value
 * becomes the exit code.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    internal class ExportDialogCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            NgxConnector ngxConnector = new NgxConnector();

            exitcode = ngxConnector.ExportDialog(Option.InputFilePath, Option.CadId,
            Option.ComponentModule, Option.TargetPath, Option.OutputFilePath, Option.FileTypeIndex,
            Option.InitialDirPath, null);
        }

    }
}

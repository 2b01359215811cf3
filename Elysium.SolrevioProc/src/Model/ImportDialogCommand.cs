/*
 * Opens the import dialog through NgxConnector with the CAD id, module, paths, file type index and
 * initial directory from the options. A false result sets the exit code to -1; otherwise this
 * command leaves the exit code alone.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    internal class ImportDialogCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            NgxConnector ngxConnector = new NgxConnector();

            bool ret = ngxConnector.ImportDialog(Option.CadId,
                Option.ComponentModule, Option.TargetPath, Option.InputFilePath,
                Option.FileTypeIndex, Option.InitialDirPath, null);

            if (!ret)
            {
                exitcode = -1;
            }
        }

    }
}

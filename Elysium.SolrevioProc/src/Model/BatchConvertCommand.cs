using System;
using System.IO;
using Elysium.ComponentLib;
using Elysium.NgxEpcConnectionInterface;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    /// <summary>
    /// Batch translation inside the running CAD (/CadId: /CadVersion:) through NgxEpcConnection:
    /// /InputFilePath: is translated into /OutputFilePath: with the parameter file
    /// /OutputSolrevioParameterPath: (the one /Command:TranslationOption writes) for the CAD process
    /// /CadProcessId:. The CAD writes (reads its own file) when /InputFileCadId: is /CadId:, else it reads.
    /// The exit code is the CAD library's status (0 succeeded, -3 no CAD running), 1 when the
    /// connection cannot be loaded.
    /// </summary>
    internal class BatchConvertCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            // As CadViewModel loads it: from the x64 or x86 folder beside the SolrevioLite assembly.
            var pathToDll = Path.GetDirectoryName(typeof(Preference).Assembly.Location);
            var connectorPath = Path.Combine(pathToDll, Environment.Is64BitProcess ? "x64" : "x86",
                "NgxEpcConnection.dll");
            var connector = File.Exists(connectorPath)
                ? System.Reflection.Assembly.LoadFrom(connectorPath).CreateInstance("Elysium.NgxEpcConnection.NgxEpcConnection") as INgxEpcConnector
                : null;
            if (null == connector)
            {
                Logger?.WarnFormat("NgxEpcConnection is not found : {0}", connectorPath);
                exitcode = 1;
                return;
            }

            connector.Initialize();

            var systemName = Solrevio.Model.CadId.CadIdToSystemName(Option.CadId, Option.CadVersion);
            var systemNameCadVersion = SourceSystemName.ElVersionToSystemCadVersion(systemName, Option.CadVersion);
            var isWriter = Option.InputFileCadId == Option.CadId;

            // The environment of the CAD process is the CAD's own, so no environment file is given.
            exitcode = connector.BatchConvert(isWriter, Option.InputFilePath, Option.OutputFilePath, systemName,
                systemNameCadVersion, Option.OutputSolrevioParameterPath, null, Option.CadProcessId);
            if (exitcode != 0)
            {
                Logger?.WarnFormat("Failed to convert {0} with {1} {2} : {3}", Option.InputFilePath, systemName, systemNameCadVersion, exitcode);
            }
        }
    }
}

/*
 * Exposes the connector interface by forwarding each call to the static NgxConnector methods.
 * Along the way it joins the system name and CAD version into one string and reorders the
 * arguments to suit the wrapper.
 */
using Elysium.NgxEpcConnectionInterface;
using NgxEPCLibWrapper;

namespace Elysium.NgxEpcConnection
{
    public class NgxEpcConnection : INgxEpcConnector
    {
        public bool Initialize()
        {
            NgxConnector.Initialize();
            // Returns true whatever the wrapper call did.
            return true;
        }

        public int OpenCadFile(string filePath, string systemName, string cadVersion, long postProcessOption)
        {
            // Name and version are joined with no separator, so "Sys" and "12" become "Sys12". The
            // long option is narrowed to int.
            return NgxConnector.OpenCadFile(systemName + cadVersion, filePath, (int)postProcessOption);
        }

        public int OpenEnfFile(string filePath, string systemName, string cadVersion, string solrevioParameterFilePath, string openedFilePath, string sessionUuid, string serviceId, string workingDirectoryPath, string xmlLogPath, string textLogPath)
        {
            return NgxConnector.OpenEnfFile(systemName + cadVersion, filePath, solrevioParameterFilePath, openedFilePath, sessionUuid, serviceId, workingDirectoryPath, xmlLogPath, textLogPath);
        }

        public int BatchConvert(bool isWriter, string inputFilePath, string outputFilePath, string systemName, string cadVersion, string solrevioParameterFilePath, string environmentVariableFilePath, string processId)
        {
            // isWriter moves to follow the joined name here.
            return NgxConnector.BatchConvert(systemName + cadVersion, isWriter, inputFilePath, outputFilePath, solrevioParameterFilePath, environmentVariableFilePath, processId);
        }

        public int OpenXcrFile(string filePath)
        {
            return NgxConnector.OpenXcrFile(filePath);
        }
    }
}

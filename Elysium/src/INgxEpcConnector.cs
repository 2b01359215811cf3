namespace Elysium.NgxEpcConnectionInterface
{
    /// <summary>
    /// Contract of the CAD-side link NgxEpcConnection.dll, which SolrevioLite loads by path
    /// from its x64 or x86 folder and calls through this interface. The int results are the CAD
    /// library's status codes: 0 succeeded, -3 the CAD system or viewer could not be reached.
    /// </summary>
    public interface INgxEpcConnector
    {
        bool Initialize();

        int OpenCadFile(string filePath, string systemName, string cadVersion, long postProcessOption);

        int OpenEnfFile(string filePath, string systemName, string cadVersion, string solrevioParameterFilePath, string openedFilePath, string sessionUuid, string serviceId, string workingDirectoryPath, string xmlLogPath, string textLogPath);

        int BatchConvert(bool isWriter, string inputFilePath, string outputFilePath, string systemName, string cadVersion, string solrevioParameterFilePath, string environmentVariableFilePath, string processId);

        int OpenXcrFile(string filePath);
    }
}

// Stand-in for NgxEPCLibWrapper.NgxConnector, the product's native link to a running CAD system
// (and to the .xcr viewer), which cannot be had here. It does not open anything: it checks its
// arguments, records each request in "<input file>.ngxepc.log" beside the input file, and answers
// with the library's status codes: 0 succeeded, -1 bad argument, -3 no CAD system is running.
// Setting: the environment variable NGXEPC_STUB_NO_CAD=1 plays "no CAD system running".
using System;
using System.IO;
using Elysium.ComponentLib;

namespace NgxEPCLibWrapper
{
    public static class NgxConnector
    {
        public const string NoCadVariable = "NGXEPC_STUB_NO_CAD";
        public const string RecordExtension = ".ngxepc.log";

        const int Succeeded = 0;
        const int InvalidArgument = -1;
        const int NotConnected = -3;

        public static void Initialize()
        {
            // The real library attaches to the CAD link here; the stand-in has nothing to prepare.
        }

        public static int OpenCadFile(string systemNameWithVersion, string filePath, int postProcessOption)
        {
            return Request(filePath, systemNameWithVersion, nameof(OpenCadFile), systemNameWithVersion, filePath, postProcessOption.ToString());
        }

        public static int OpenEnfFile(string systemNameWithVersion, string filePath, string solrevioParameterFilePath, string openedFilePath, string sessionUuid, string serviceId, string workingDirectoryPath, string xmlLogPath, string textLogPath)
        {
            return Request(filePath, systemNameWithVersion, nameof(OpenEnfFile), systemNameWithVersion, filePath, solrevioParameterFilePath, openedFilePath, sessionUuid, serviceId, workingDirectoryPath, xmlLogPath, textLogPath);
        }

        public static int BatchConvert(string systemNameWithVersion, bool isWriter, string inputFilePath, string outputFilePath, string solrevioParameterFilePath, string environmentVariableFilePath, string processId)
        {
            return Request(inputFilePath, systemNameWithVersion, nameof(BatchConvert), systemNameWithVersion, isWriter.ToString(), inputFilePath, outputFilePath, solrevioParameterFilePath, environmentVariableFilePath, processId);
        }

        public static int OpenXcrFile(string filePath)
        {
            return Request(filePath, null, nameof(OpenXcrFile), filePath);
        }

        static int Request(string filePath, string systemNameWithVersion, params string[] request)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return InvalidArgument;
            // A known system name is one that SourceSystemName recognises with a version after it.
            if (null != systemNameWithVersion && SourceSystemName.ParseSystemNameAndVersion(systemNameWithVersion).Name == systemNameWithVersion) return InvalidArgument;
            if ("1" == Environment.GetEnvironmentVariable(NoCadVariable)) return NotConnected;

            File.AppendAllText(filePath + RecordExtension, string.Join("\t", request) + Environment.NewLine);
            return Succeeded;
        }
    }
}

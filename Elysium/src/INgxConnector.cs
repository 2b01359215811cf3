using System.IO;
using System.Windows;
using log4net.Appender;
using log4net.Core;

namespace Elysium
{
    public interface INgxConnector
    {
        /// <summary>
        /// Generic entry point taking a method name with JSON input and returning JSON output,
        /// alongside the typed members.
        /// </summary>
        bool Invoke(string methodName, string inputJson, out string outputJson);

        /// <summary>
        /// Most results come back through out parameters; the on-memory paths and service id only
        /// matter when bIsOnMemoryMode is set.
        /// </summary>
        int Export(string mcxFilePath,
            string systemNameWithVersion,
            bool openInEditor,
            out string solrevioParameterFilePath,
            out string sessionUuid,
            out bool bIsOnMemoryMode,
            out string serviceId,
            out string onMemoryWorkingDirectory,
            out string onMemoryXmlLogPath,
            out string onMemoryTextLogPath,
            out string outputCadId);

        bool EnfToCad(string enfFilePath,
            string sessionUuid);

        bool NotifyProgress(string sessionUuid,
            string serviceId,
            int progress,
            bool isWriter);

        bool Import(string systemNameWithVersion,
            bool ignoreOnMemory);

        bool RunScenario(string mcxFilePath,
            string systemNameWithVersion,
            string additionalArgument,
            string processName,
            string processId);

        bool ShowPreference();

        bool ShowTranslationList(string systemNameWithVersion);

        string GetTemporaryDirectory();

        string GetConfiguration(string key);

        bool ShowMessage(string message);

        /// <summary>
        /// The caller passes a message key rather than text; the implementation resolves the
        /// wording, as GetMessage does.
        /// </summary>
        MessageBoxResult ShowMessageBox(NgxConnectorMessage message,
            MessageBoxButton button);

        string GetMessage(NgxConnectorMessage message);

        bool IsOnMemoryMode(string systemNameWithVersion,
            bool isWriter);

        bool OpenEnfInEditor(string enfFilePath);

        /// <summary>
        /// Pairs with NotifyProgress through the same session and service identifiers, and isWriter
        /// selects the export or import side.
        /// </summary>
        bool NotifyTermination(string sessionUuid,
            string serviceId,
            bool isError,
            bool isWriter,
            string message);

        /// <summary>
        /// Performs a Save File operation via a Dialog window (https://learn.microsoft.com/ja-jp/dotnet/api/microsoft.win32.savefiledialog?view=net-7.0).
        /// </summary>
        /// <param name="filterDisplayName">The display name of a filter condition.</param>
        /// <param name="filterExtensions">Filter extensions.</param>
        /// <param name="initialDirectory">The directory to display initially.</param>
        /// <param name="defaultExtension">The extension used as the default value for files.</param>
        /// <param name="defaultFileName">The file name used as the default value.</param>
        /// <param name="dialogTitle">Dialog window title.</param>
        /// <param name="sFilePath">The path of the user selected file.</param>
        int ShowSaveFileDialog(
            string filterDisplayName,
            string filterExtensions,
            string initialDirectory,
            string defaultExtension,
            string defaultFileName,
            string dialogTitle,
            out string sFilePath);

        /// <summary>
        /// Performs an Open File operation via a Dialog window (https://learn.microsoft.com/ja-jp/dotnet/api/microsoft.win32.openfiledialog?view=net-7.0).
        /// </summary>
        /// <param name="filterDisplayName">The display name of a filter condition.</param>
        /// <param name="filterExtensions">Filter extensions.</param>
        /// <param name="initialDirectory">The directory to display initially.</param>
        /// <param name="dialogTitle">Dialog window title.</param>
        /// <param name="sFilePath">The path of the user selected file.</param>
        int ShowOpenFileDialog(
            string filterDisplayName,
            string filterExtensions,
            string initialDirectory,
            string dialogTitle,
            out string sFilePath);

        /// <summary>
        /// The exit code of the launched application is returned separately from the method's own
        /// int result.
        /// </summary>
        int LaunchApplication(string appConfigFileJson,
            string inputFilePath,
            string cadProcessName,
            string cadProcessId,
            string addtionalArgs,
            out int exitCode);

        /// <summary>
        /// Lets the add-in write into the connector's log output at the level GetLogLevel reports.
        /// </summary>
        IAppender GetLogAppender();

        Level GetLogLevel();
    }

    /// <summary>
    /// Values are fixed explicitly, so existing numbers keep their meaning when members are added
    /// or reordered.
    /// </summary>
    public enum NgxConnectorMessage
    {
        MessageErrorOccurred = 0,
        MessageNeedOpenCadModel = 1,
        MessageNeedSaveCadModel = 2,
        MessageFailedToAquireLicense = 3,
        MessageConfirmTranslatePastModel = 4,
        MessageFailedToFindEditor = 5,
    }
}

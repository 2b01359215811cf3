/*
 * Holds the parsed command-line switches shared by the command classes. Command selects which
 * command runs, and the other properties are its inputs. Each command reads only the properties it
 * needs. For example, OpenWithCadCommand treats TargetPath as a JSON file, while the dialog
 * commands pass it on as a target path.
 */
using CmdLine;

namespace Elysium.SolrevioProc.Model
{

    /// <summary>
    /// Each property is filled from the switch named in its CommandLineParameter attribute.
    /// PreferenceCommand rebuilds switches in the "/Command:Preference" and "/ReRunAsAdmin" forms.
    /// </summary>
    [CommandLineArguments]
    public class Option
    {
        /// <summary>
        /// These are the accepted values for Command. PreferenceCommand compares Command with the
        /// literal "PreferenceSU" rather than with the constant here, so renaming that constant
        /// alone would not change that check.
        /// </summary>
        internal static class CommandType
        {
            internal const string Convert = "Convert";
            internal const string RunScenario = "RunScenario";
            internal const string OpenWithCad = "OpenWithCad";
            internal const string ShowTranslationList = "ShowTranslationList";
            internal const string About = "About";
            internal const string LaunchCad = "LaunchCad";
            internal const string LaunchApplication = "LaunchApplication";
            internal const string Preference = "Preference";
            internal const string PreferenceSU = "PreferenceSU";
            internal const string BatchConvert = "BatchConvert";
            internal const string TranslationOption = "TranslationOption";
            internal const string ImportDialog = "ImportDialog";
            internal const string ExportDialog = "ExportDialog";
            internal const string Exit = "Exit";
        }

        /// <summary>
        /// If no /Command switch is given, Command defaults to About.
        /// </summary>
        [CommandLineParameter(Command = "Command", Default = CommandType.About)]
        public string Command { get; set; }

        [CommandLineParameter(Command = "InputPath")]
        public string InputPath { get; set; }

        [CommandLineParameter(Command = "InputFilePath")]
        public string InputFilePath { get; set; }

        [CommandLineParameter(Command = "ScenarioPath")]
        public string ScenarioPath { get; set; }

        [CommandLineParameter(Command = "OutputDirPath")]
        public string OutputDirPath { get; set; }

        [CommandLineParameter(Command = "OutputFilePath")]
        public string OutputFilePath { get; set; }

        /// <summary>
        /// When true, TranslationOptionCommand loads the option data without showing its window and
        /// saves the result as if the user had pressed OK.
        /// </summary>
        [CommandLineParameter(Command = "UILessMode")]
        public bool UILessMode { get; set; }

        [CommandLineParameter(Command = "TargetPath")]
        public string TargetPath { get; set; }

        [CommandLineParameter(Command = "TargetPathList")]
        public string TargetPathList { get; set; }

        /// <summary>
        /// Any of the eight shortcut flags in the array PreferenceCommand checks sends that command
        /// to the setting utility before every other branch.
        /// </summary>
        [CommandLineParameter(Command = "ConfirmCadInstallation")]
        public bool ConfirmCadInstallation { get; set; }

        [CommandLineParameter(Command = "ConfirmShortcutCreation")]
        public bool ConfirmShortcutCreation { get; set; }

        [CommandLineParameter(Command = "InitializeOnInstallation")]
        public bool InitializeOnInstallation { get; set; }

        [CommandLineParameter(Command = "CreateAllShortcutsInDesktop")]
        public bool CreateAllShortcutsInDesktop { get; set; }

        [CommandLineParameter(Command = "CreateShortcutInDesktop")]
        public bool CreateShortcutInDesktop { get; set; }

        [CommandLineParameter(Command = "CreateShortcutInProgramMenu")]
        public bool CreateShortcutInProgramMenu { get; set; }

        [CommandLineParameter(Command = "CreateAllShortcutsInProgramMenu")]
        public bool CreateAllShortcutsInProgramMenu { get; set; }

        [CommandLineParameter(Command = "CreateAllShortcuts")]
        public bool CreateAllShortcuts { get; set; }

        [CommandLineParameter(Command = "RemoveAllShortcuts")]
        public bool RemoveAllShortcuts { get; set; }

        [CommandLineParameter(Command = "RemoveShortcuts")]
        public bool RemoveShortcuts { get; set; }

        /// <summary>
        /// In PreferenceCommand this flag first triggers an elevated relaunch, unless the
        /// application users are only the current user or ReRunAsAdmin is set. Only then does it
        /// initialize data from PreferenceInitialDataFolder.
        /// </summary>
        [CommandLineParameter(Command = "InitializePreferenceData")]
        public bool InitializePreferenceData { get; set; }

        [CommandLineParameter(Command = "PreferenceInitialDataFolder")]
        public string PreferenceInitialDataFolder { get; set; }

        /// <summary>
        /// An empty string is the explicit default, so an omitted switch yields "" rather than
        /// null.
        /// </summary>
        [CommandLineParameter(Command = "DirectoryNameInProgramMenu", Default = "")]
        public string DirectoryNameInProgramMenu { get; set; }

        [CommandLineParameter(Command = "CadId")]
        public string CadId { get; set; }

        [CommandLineParameter(Command = "ApplicationName")]
        public string ApplicationName { get; set; }

        [CommandLineParameter(Command = "AppName")]
        public string AppName { get; set; }

        [CommandLineParameter(Command = "AppVersion")]
        public string AppVersion { get; set; }

        [CommandLineParameter(Command = "CadProcessName")]
        public string CadProcessName { get; set; }

        [CommandLineParameter(Command = "CadProcessId")]
        public string CadProcessId { get; set; }

        [CommandLineParameter(Command = "AdditionalArgs")]
        public string AdditionalArgs { get; set; }

        [CommandLineParameter(Command = "ScenarioSubDir")]
        public string ScenarioSubDir { get; set; }

        [CommandLineParameter(Command = "DsInspectCadView")]
        public string DsInspectCadView { get; set; }

        [CommandLineParameter(Command = "DsInspectServer")]
        public string DsInspectServer { get; set; }

        /// <summary>
        /// FromCadId and ToCadId are both required by TranslationOptionCommand. A missing one gives
        /// exit code 1 before any window is shown.
        /// </summary>
        [CommandLineParameter(Command = "FromCadId")]
        public string FromCadId { get; set; }

        [CommandLineParameter(Command = "ToCadId")]
        public string ToCadId { get; set; }

        /// <summary>
        /// TranslationOptionCommand requires InputFileCadId when InputFilePath is set and
        /// OutputFileCadId when OutputFilePath is set, returning exit codes 2 and 3.
        /// </summary>
        [CommandLineParameter(Command = "InputFileCadId")]
        public string InputFileCadId { get; set; }

        [CommandLineParameter(Command = "OutputFileCadId")]
        public string OutputFileCadId { get; set; }

        /// <summary>
        /// The option file is written here only if the path is non-empty and its parent directory
        /// already exists; otherwise the save is skipped silently.
        /// </summary>
        [CommandLineParameter(Command = "OutputSolrevioParameterPath")]
        public string OutputSolrevioParameterPath { get; set; }

        [CommandLineParameter(Command = "CadVersion")]
        public string CadVersion { get; set; }

        [CommandLineParameter(Command = "InitialDirPath")]
        public string InitialDirPath { get; set; }

        /// <summary>
        /// PreferenceCommand appends this switch to its elevated relaunch, so the child process
        /// skips the relaunch branch and goes on to initialize the data.
        /// </summary>
        [CommandLineParameter(Command = "ReRunAsAdmin")]
        public bool ReRunAsAdmin { get; set; }

        [CommandLineParameter(Command = "ComponentModule")]
        public string ComponentModule { get; set; }

        [CommandLineParameter(Command = "WaitConversion")]
        public bool WaitConversion { get; set; }

        /// <summary>
        /// The property initializer supplies -1 when the switch is absent, since the attribute sets
        /// no Default.
        /// </summary>
        [CommandLineParameter(Command = "FileTypeIndex")]
        public int FileTypeIndex { get; set; } = -1;
    }
}

/*
 * Declares the options the process accepts on its command line. The class is marked
 * CommandLineArguments, and each property carries a CommandLineParameter attribute whose Command
 * key is spelled the same as the property. Strings start as null, flags as false and the two
 * integer options as -1, so consumers test for those values to see that an option was not set.
 */
using CmdLine;

namespace Elysium.SolrevioLite.Model
{
    [CommandLineArguments]
    public class SolrevioProcCommandLineParameter
    {
        /// <summary>
        /// Two defaults exist here. The attribute declares About, while the initializer leaves
        /// null, which is what the property holds when the object is created without going through
        /// the parser.
        /// </summary>
        [CommandLineParameter(Command = "Command", Default = "About")]
        public string Command { get; set; } = null;

        [CommandLineParameter(Command = "InputPath")]
        public string InputPath { get; set; } = null;

        [CommandLineParameter(Command = "InputFilePath")]
        public string InputFilePath { get; set; } = null;

        [CommandLineParameter(Command = "ScenarioPath")]
        public string ScenarioPath { get; set; } = null;

        [CommandLineParameter(Command = "OutputDirPath")]
        public string OutputDirPath { get; set; } = null;

        [CommandLineParameter(Command = "OutputFilePath")]
        public string OutputFilePath { get; set; } = null;

        /// <summary>
        /// Flags are plain bools starting false, so an absent flag cannot be told apart from one
        /// explicitly given as false.
        /// </summary>
        [CommandLineParameter(Command = "UILessMode")]
        public bool UILessMode { get; set; } = false;

        [CommandLineParameter(Command = "TargetPath")]
        public string TargetPath { get; set; } = null;

        [CommandLineParameter(Command = "TargetPathList")]
        public string TargetPathList { get; set; } = null;

        [CommandLineParameter(Command = "ConfirmCadInstallation")]
        public bool ConfirmCadInstallation { get; set; } = false;

        [CommandLineParameter(Command = "ConfirmShortcutCreation")]
        public bool ConfirmShortcutCreation { get; set; } = false;

        [CommandLineParameter(Command = "InitializeOnInstallation")]
        public bool InitializeOnInstallation { get; set; } = false;

        /// <summary>
        /// The shortcut create and remove flags are independent properties. Nothing in this class
        /// makes CreateAllShortcuts imply the desktop or program menu variants, or stops create and
        /// remove flags from both being true.
        /// </summary>
        [CommandLineParameter(Command = "CreateAllShortcutsInDesktop")]
        public bool CreateAllShortcutsInDesktop { get; set; } = false;

        [CommandLineParameter(Command = "CreateShortcutInDesktop")]
        public bool CreateShortcutInDesktop { get; set; } = false;

        [CommandLineParameter(Command = "CreateShortcutInProgramMenu")]
        public bool CreateShortcutInProgramMenu { get; set; } = false;

        [CommandLineParameter(Command = "CreateAllShortcutsInProgramMenu")]
        public bool CreateAllShortcutsInProgramMenu { get; set; } = false;

        [CommandLineParameter(Command = "CreateAllShortcuts")]
        public bool CreateAllShortcuts { get; set; } = false;

        [CommandLineParameter(Command = "RemoveAllShortcuts")]
        public bool RemoveAllShortcuts { get; set; } = false;

        [CommandLineParameter(Command = "RemoveShortcuts")]
        public bool RemoveShortcuts { get; set; } = false;

        [CommandLineParameter(Command = "InitializePreferenceData")]
        public bool InitializePreferenceData { get; set; } = false;

        /// <summary>
        /// This folder is a separate string with no default, so it stays null when only
        /// InitializePreferenceData is given.
        /// </summary>
        [CommandLineParameter(Command = "PreferenceInitialDataFolder")]
        public string PreferenceInitialDataFolder { get; set; } = null;

        /** プログラムメニュー配下に作成するディレクトリ名 */
        [CommandLineParameter(Command = "DirectoryNameInProgramMenu", Default = "")]
        public string DirectoryNameInProgramMenu { get; set; } = null;

        [CommandLineParameter(Command = "CadId")]
        public string CadId { get; set; } = null;

        /// <summary>
        /// ApplicationName and AppName are separate keys bound to separate properties, so a value
        /// given under one leaves the other null.
        /// </summary>
        [CommandLineParameter(Command = "ApplicationName")]
        public string ApplicationName { get; set; } = null;

        [CommandLineParameter(Command = "AppName")]
        public string AppName { get; set; } = null;

        [CommandLineParameter(Command = "AppVersion")]
        public string AppVersion { get; set; } = null;

        [CommandLineParameter(Command = "CadProcessName")]
        public string CadProcessName { get; set; } = null;

        /// <summary>
        /// Process ids arrive as text, as does ParentProcessId, so code using them has to parse the
        /// value and cope with text that is not a number.
        /// </summary>
        [CommandLineParameter(Command = "CadProcessId")]
        public string CadProcessId { get; set; } = null;

        [CommandLineParameter(Command = "AdditionalArgs")]
        public string AdditionalArgs { get; set; } = null;

        [CommandLineParameter(Command = "ScenarioSubDir")]
        public string ScenarioSubDir { get; set; } = null;

        [CommandLineParameter(Command = "DsInspectCadView")]
        public string DsInspectCadView { get; set; } = null;

        [CommandLineParameter(Command = "DsInspectServer")]
        public string DsInspectServer { get; set; } = null;

        /// <summary>
        /// FromCadId and ToCadId are independent strings. Nothing here ties them to CadId or to
        /// each other.
        /// </summary>
        [CommandLineParameter(Command = "FromCadId")]
        public string FromCadId { get; set; } = null;

        [CommandLineParameter(Command = "ToCadId")]
        public string ToCadId { get; set; } = null;

        /// <summary>
        /// Held as one string, in the same form as the comma-separated text that
        /// RunScenarioOption's constructor splits into its CadIds arrays.
        /// </summary>
        [CommandLineParameter(Command = "InputFileCadId")]
        public string InputFileCadId { get; set; } = null;

        [CommandLineParameter(Command = "OutputFileCadId")]
        public string OutputFileCadId { get; set; } = null;

        [CommandLineParameter(Command = "OutputSolrevioParameterPath")]
        public string OutputSolrevioParameterPath { get; set; } = null;

        [CommandLineParameter(Command = "CadVersion")]
        public string CadVersion { get; set; } = null;

        [CommandLineParameter(Command = "InitialDirPath")]
        public string InitialDirPath { get; set; } = null;

        [CommandLineParameter(Command = "ReRunAsAdmin")]
        public bool ReRunAsAdmin { get; set; } = false;

        [CommandLineParameter(Command = "ComponentModule")]
        public string ComponentModule { get; set; } = null;

        [CommandLineParameter(Command = "WaitConversion")]
        public bool WaitConversion { get; set; } = false;

        [CommandLineParameter(Command = "ParentProcessId")]
        public string ParentProcessId { get; set; } = null;

        [CommandLineParameter(Command = "ScenarioLabel")]
        public string ScenarioLabel { get; set; } = null;

        [CommandLineParameter(Command = "ScenarioParameterSet")]
        public string ScenarioParameterSet { get; set; } = null;

        [CommandLineParameter(Command = "InputArgumentFilePath")]
        public string InputArgumentFilePath { get; set; } = null;

        [CommandLineParameter(Command = "OutputArgumentFilePath")]
        public string OutputArgumentFilePath { get; set; } = null;

        [CommandLineParameter(Command = "WorkingDirectory")]
        public string WorkingDirectory { get; set; } = null;

        [CommandLineParameter(Command = "DryRun")]
        public bool DryRun { get; set; } = false;

        /// <summary>
        /// Checks for an unset index must compare with -1, since the int default of 0 is not the
        /// marker here. The same holds for User.
        /// </summary>
        [CommandLineParameter(Command = "FileTypeIndex")]
        /** -1:未設定 */
        public int FileTypeIndex { get; set; } = -1;

        [CommandLineParameter(Command = "User")]
        /** -1:未設定 */
        public int User { get; set; } = -1;

        [CommandLineParameter(Command = "HidePresetValues")]
        public bool HidePresetValues { get; set; } = false;

        [CommandLineParameter(Command = "EraseWindow")]
        public bool EraseWindow { get; set; } = false;

        [CommandLineParameter(Command = "EraseNotifyIcon")]
        public bool EraseNotifyIcon { get; set; } = false;

        [CommandLineParameter(Command = "EraseExitCommand")]
        public bool EraseExitCommand { get; set; } = false;
    }
}

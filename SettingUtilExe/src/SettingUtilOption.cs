/*
 * Declares the switches of SettingUtil.exe for the CmdLine parser, which fills each property from
 * the switch of the same name: string properties take a value, bool properties are set by the bare
 * switch. List splits a multi-valued switch. The nested CommandEnvironment hands Main's arguments
 * to the parser with the program path in front.
 */
using System.Linq;
using CmdLine;

namespace SettingUtilExe
{
    /// <summary>
    /// SettingUtil.exe のコマンドライン引数 ("/Name:Value" と "/Name")。
    /// </summary>
    [CommandLineArguments]
    internal class SettingUtilOption
    {
        [CommandLineParameter(Command = "Command")] public string Command { get; set; }
        [CommandLineParameter(Command = "AppName")] public string AppName { get; set; }
        [CommandLineParameter(Command = "AppVersion")] public string AppVersion { get; set; }
        [CommandLineParameter(Command = "Company")] public string Company { get; set; }
        [CommandLineParameter(Command = "Series")] public string Series { get; set; }
        /// <summary>
        /// Selects the all-users scope; when it is absent, ShowDialog edits the individual
        /// settings.
        /// </summary>
        [CommandLineParameter(Command = "AllUser")] public bool AllUser { get; set; }
        /// <summary>
        /// For ShowDialog, a single CAD whose first row is selected. For Shortcut, a
        /// comma-separated list paired by position with CadVersion.
        /// </summary>
        [CommandLineParameter(Command = "CadId")] public string CadId { get; set; }
        [CommandLineParameter(Command = "CadVersion")] public string CadVersion { get; set; }
        [CommandLineParameter(Command = "DirectoryNameInProgramMenu")] public string DirectoryNameInProgramMenu { get; set; }
        [CommandLineParameter(Command = "CreateShortcutInDesktop")] public bool CreateShortcutInDesktop { get; set; }
        [CommandLineParameter(Command = "CreateShortcutInProgramMenu")] public bool CreateShortcutInProgramMenu { get; set; }
        [CommandLineParameter(Command = "CreateAllShortcutsInDesktop")] public bool CreateAllShortcutsInDesktop { get; set; }
        [CommandLineParameter(Command = "CreateAllShortcutsInProgramMenu")] public bool CreateAllShortcutsInProgramMenu { get; set; }
        [CommandLineParameter(Command = "CreateAllShortcuts")] public bool CreateAllShortcuts { get; set; }
        [CommandLineParameter(Command = "ConfirmShortcutCreation")] public bool ConfirmShortcutCreation { get; set; }
        [CommandLineParameter(Command = "RemoveShortcuts")] public bool RemoveShortcuts { get; set; }
        [CommandLineParameter(Command = "RemoveAllShortcuts")] public bool RemoveAllShortcuts { get; set; }

        /// <summary>The comma-separated values of a switch, e.g. /CadId:a,b.</summary>
        internal static string[] List(string value)
        {
            // Null or empty input gives an empty array, and empty entries are dropped: "a,,b,"
            // gives a and b.
            return (value ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Main の引数を CmdLine に渡します (argv[0] はプログラム)。
        /// </summary>
        internal class CommandEnvironment : ICommandEnvironment
        {
            private readonly string[] args;

            internal CommandEnvironment(string[] args)
            {
                // Main's args omit the program while the parser expects it first, as
                // Environment.GetCommandLineArgs gives it, so the assembly path is put in front.
                this.args = new[] { typeof(SettingUtilOption).Assembly.Location }.Concat(args).ToArray();
            }

            public string[] GetCommandLineArgs() => args;
        }
    }
}

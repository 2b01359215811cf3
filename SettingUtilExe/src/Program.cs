/*
 * Parses the command line into SettingUtilOption and dispatches on /Command: to one of two tasks,
 * returning one of the three exit codes below. ShowDialog asks MultiProcessOrganizer whether
 * another process is already editing the same scope, company, series and application. If so it
 * refuses with 2; otherwise it runs SettingForm over the store loaded from the executable's
 * folder. Shortcut removes and then creates CAD start shortcuts on the desktop and in a
 * program-menu folder. It takes the CADs either from the paired /CadId: and /CadVersion: lists or
 * from the enabled CADs in the all-users settings. Any other command shows a message and returns
 * 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Elysium.SettingUtility;

namespace SettingUtilExe
{
    /// <summary>
    /// SettingUtil.exe: /Command:ShowDialog で製品と範囲の設定を編集し、/Command:Shortcut で CAD 起動ショートカットを作成・削除します。
    /// ShowDialog: /AppName: /AppVersion: [/Company: /Series:] /AllUser|/Individual [/CadId:]
    /// Shortcut: /CadId:a,b /CadVersion:1,2 /CreateShortcutInDesktop /CreateShortcutInProgramMenu /CreateAllShortcutsInDesktop
    /// /CreateAllShortcutsInProgramMenu /CreateAllShortcuts /ConfirmShortcutCreation /RemoveShortcuts /RemoveAllShortcuts
    /// [/DirectoryNameInProgramMenu:] [/AppName: /AppVersion: /Company: /Series:]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 whenever a command runs to its end, 1 for an unrecognized /Command:, 2
        /// when another instance is editing the same settings.
        /// </summary>
        internal const int ExitSuccess = 0;
        internal const int ExitUnknownCommand = 1;
        internal const int ExitRefused = 2;

        /// <summary>
        /// Windows Forms and MessageBox need the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The parser reads its arguments from this environment, so it must be set before
            // Parse.
            CmdLine.CommandLine.CommandEnvironment = new SettingUtilOption.CommandEnvironment(args);
            var option = CmdLine.CommandLine.Parse<SettingUtilOption>();
            // Matching is case-sensitive, and an absent /Command: gives null, which falls through
            // to the default branch.
            switch (option.Command)
            {
                case "ShowDialog":
                    return ShowDialog(option);
                case "Shortcut":
                    return Shortcut(option);
                default:
                    MessageBox.Show("Unknown command: " + option.Command, "Setting Utility");
                    return ExitUnknownCommand;
            }
        }

        /// <summary>
        /// Opens the settings store in the executable's folder, scoped by /Company: and /Series:,
        /// either of which may be null.
        /// </summary>
        private static V2.ISettingUtility Load(SettingUtilOption option)
        {
            return V2.Load(AppDomain.CurrentDomain.BaseDirectory, new V2.ProductInfo { Company = option.Company, Series = option.Series });
        }

        private static int ShowDialog(SettingUtilOption option)
        {
            // Without /AllUser the individual scope is edited; the form receives user index 0 for
            // all users and 2 for an individual.
            var forAllUser = option.AllUser;
            // 同じ製品と範囲を編集する SettingUtil は一つだけです
            using (var organizer = new MultiProcessOrganizer(forAllUser, option.Company, option.Series, option.AppName))
            {
                // The organizer stays in scope for the whole of Application.Run and is disposed
                // only after the form closes.
                if (organizer.IsSameRoleAccessing)
                {
                    MessageBox.Show("Another Setting Utility is editing these settings.", "Setting Utility");
                    return ExitRefused;
                }
                // Title text is the non-empty parts joined by single spaces, e.g. Company null,
                // Series "S", AppName "App", AppVersion "2" gives "S App 2".
                var product = string.Join(" ", new[] { option.Company, option.Series, option.AppName, option.AppVersion }.Where(s => !string.IsNullOrEmpty(s)));
                Application.EnableVisualStyles();
                // Run blocks until the form closes, and the method reports success whether the
                // user chose OK or Cancel.
                Application.Run(new SettingForm(Load(option), forAllUser ? 0 : 2, product, option.AppName, option.AppVersion, option.CadId));
            }
            return ExitSuccess;
        }

        private static int Shortcut(SettingUtilOption option)
        {
            // Removal runs before creation, so a command line that both removes and creates ends
            // with a fresh set of shortcuts.
            var desktop = CadShortcut.DesktopDirectory;
            var programMenu = CadShortcut.GetProgramMenuDirectory(option.DirectoryNameInProgramMenu);
            if (option.RemoveAllShortcuts)
            {
                CadShortcut.RemoveAll(desktop);
                CadShortcut.RemoveAll(programMenu);
            }

            // Zip pairs CAD ids with versions by position and stops at the shorter list:
            // /CadId:a,b with /CadVersion:1 yields only (a,1).
            var cadVersions = SettingUtilOption.List(option.CadVersion);
            var given = SettingUtilOption.List(option.CadId).Zip(cadVersions, Tuple.Create).ToList();
            if (option.RemoveShortcuts)
            {
                foreach (var cad in given)
                {
                    CadShortcut.Remove(desktop, cad.Item1, cad.Item2);
                    CadShortcut.Remove(programMenu, cad.Item1, cad.Item2);
                }
            }

            // /CreateAllShortcuts forces create-all; otherwise /ConfirmShortcutCreation asks the
            // user, and answering No leaves the per-location switches to decide.
            var all = option.CreateAllShortcuts || (option.ConfirmShortcutCreation && MessageBox.Show(
                "Create the CAD start shortcuts on the desktop and in the program menu?", "Setting Utility", MessageBoxButtons.YesNo) == DialogResult.Yes);
            // 全ての CAD: 全ユーザーの設定にある CAD とバージョンのうち、無効にされていないもの
            // Preference.GetSUArgumentsForShortcut names the application only for a modified product; else it is the default one's,
            // under which ShowDialog (always given /AppName:) writes them
            Load(option).ReadAllCadSettings(out var cadSettings, 0, option.AppName ?? "SmartLauncher", option.AppVersion);
            // Each setting is a tuple of CAD id, version, name and value. A CAD/version pair is
            // kept unless one of its IsEnabled entries parses as false, so a missing or unparsable
            // IsEnabled counts as enabled. For example, (a,1,IsEnabled,False) drops (a,1), while
            // (b,2,IsEnabled,yes) keeps (b,2).
            var configured = cadSettings.GroupBy(s => Tuple.Create(s.Item1, s.Item2))
                .Where(g => !g.Any(s => s.Item3 == "IsEnabled" && bool.TryParse(s.Item4, out var enabled) && !enabled)).Select(g => g.Key).ToList();

            // Every shortcut launches SolrevioProc.exe from this executable's folder.
            var solrevioProc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolrevioProc.exe");
            // An all-shortcuts switch takes precedence and uses the enabled pairs. The
            // per-location switch uses only the command-line pairs. With neither, the list is null
            // and nothing is created in that location.
            var toDesktop = all || option.CreateAllShortcutsInDesktop ? configured : option.CreateShortcutInDesktop ? given : null;
            var toProgramMenu = all || option.CreateAllShortcutsInProgramMenu ? configured : option.CreateShortcutInProgramMenu ? given : null;
            foreach (var cad in toDesktop ?? Enumerable.Empty<Tuple<string, string>>())
            {
                CadShortcut.Create(desktop, solrevioProc, cad.Item1, cad.Item2);
            }
            foreach (var cad in toProgramMenu ?? Enumerable.Empty<Tuple<string, string>>())
            {
                CadShortcut.Create(programMenu, solrevioProc, cad.Item1, cad.Item2);
            }
            return ExitSuccess;
        }
    }
}

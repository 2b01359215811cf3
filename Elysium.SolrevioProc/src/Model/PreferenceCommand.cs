/*
 * Dispatches the Preference command to one of several actions, chosen in a fixed order of
 * priority. Shortcut flags run the setting utility. InitializePreferenceData may first relaunch
 * this executable elevated. Then come CAD confirmation, installation setup, data initialization
 * and the PreferenceSU dialog, in that order. With none of these, the preference window opens as a
 * modal dialog.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.View;
using Elysium.SolrevioLite.ViewModel;
using System;
using System.Diagnostics;
using System.Linq;


namespace Elysium.SolrevioProc.Model
{
    internal class PreferenceCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            Preference preference = NgxConnector.GetPreference();

            //コマンドライン引数が指定されているとき
            if (new[]{Option.ConfirmShortcutCreation, Option.CreateAllShortcutsInDesktop
                     , Option.CreateAllShortcutsInProgramMenu, Option.CreateAllShortcuts
                     , Option.CreateShortcutInDesktop, Option.CreateShortcutInProgramMenu
                     , Option.RemoveAllShortcuts, Option.RemoveShortcuts}.Any(x => x) )
            {
                // Forwards this process's own arguments, each wrapped in quotes, with the command
                // renamed. For example, /Command:Preference /CreateShortcutInDesktop becomes
                // "/Command:Shortcut" "/CreateShortcutInDesktop". The child's exit code is not
                // copied.
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = preference.SettingUtilExePath,
                        Arguments = $"\"{string.Join("\" \"", Environment.GetCommandLineArgs().Skip(1)).Replace(@"/Command:Preference", @"/Command:Shortcut")}\"",
                    }
                };
                // The shortcut arguments from the preferences are appended directly after the
                // closing quote of the forwarded list.
                p.StartInfo.Arguments += preference.GetSUArgumentsForShortcut();
                p.Start();
                p.WaitForExit();
                p.Close();
            }
            else if (Option.InitializePreferenceData && !preference.IsApplicationUsersOnlyCurrentUser() && !Option.ReRunAsAdmin)
            {
                // The RunAs verb asks Windows to start the process elevated. Appending
                // /ReRunAsAdmin makes the child skip this branch, and the child's exit code
                // becomes this command's exit code.
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = preference.GetSolrevioProcExePath(),
                        Arguments = $"\"{string.Join("\" \"", Environment.GetCommandLineArgs().Skip(1))}\" /ReRunAsAdmin",
                        Verb = "RunAs",
                    }
                };
                p.Start();
                p.WaitForExit();
                exitcode = p.ExitCode;
                p.Close();
            }
            else if (Option.ConfirmCadInstallation)
            {
                preference.ShowDialog(Option.CadId,
                    (int)Preference.TabIndex.Cad);
            }
            else if (Option.InitializeOnInstallation)
            {
                preference.InitializeOnInstallation(true);
            }
            else if (Option.InitializePreferenceData)
            {
                // Failures are logged, when a logger exists, and give the failed command's exit
                // code 99.
                try
                {
                    preference.InitializePreferenceData(Option.PreferenceInitialDataFolder);
                }
                catch (Exception ex)
                {
                    if (Logger != null)
                    {
                        Logger.Error(ex);
                    }
                    exitcode = 99;
                }
            }
            else if (Option.Command == "PreferenceSU")
            {
                preference.ShowDialog(Option.CadId, Option.User);
            }
            else
            {
                // The window closes itself when the view model raises RequestClose; ShowDialog
                // blocks until then.
                var viewModel = new PreferenceViewModel(preference, false);
                var window = new PreferenceWindow { DataContext = viewModel };
                viewModel.RequestClose += (e, s) =>
                {
                    window.Close();
                };
                window.ShowDialog();
            }
        }
    }
}

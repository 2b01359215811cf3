/*
 * Runs the setting utility's Main in process, through reflection, to test its settings dialog and
 * its shortcut command. DisplayFixture makes sure WinForms has an X display first. The dialog test
 * starts Main on STA threads, finds windows through Application.OpenForms and drives them with
 * Invoke. The shortcut test calls Main directly and checks the files left under TestFolders.Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SettingUtility.Tests
{
    /// <summary>Gives the WinForms tests an X display: the given DISPLAY, else an Xvfb started here.</summary>
    public sealed class DisplayFixture : IDisposable
    {
        private readonly Process xvfb;

        public DisplayFixture()
        {
            // Nothing is started on non-Unix systems or where DISPLAY is already set; xvfb then
            // stays null and Dispose does nothing.
            if (Environment.OSVersion.Platform != PlatformID.Unix || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }
            // The display number, from 100 to 899, comes from the process id and is moved past any
            // number whose lock file exists; process id 12345, for example, gives 100 + 345 = 445.
            var number = 100 + Process.GetCurrentProcess().Id % 800;
            while (File.Exists("/tmp/.X" + number + "-lock"))
            {
                number++;
            }
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + number + " -screen 0 800x600x24 -nolisten tcp") { UseShellExecute = false });
            // DISPLAY is set for this whole process, so every form the class's tests open later
            // uses this server.
            Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
            // the server is ready once its socket exists
            for (var i = 0; i < 300 && !File.Exists("/tmp/.X11-unix/X" + number); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (xvfb != null && !xvfb.HasExited)
            {
                xvfb.Kill();
            }
        }
    }

    public class ProgramTests : IClassFixture<DisplayFixture>
    {
        private static int Main(params string[] args)
        {
            // SettingUtil is loaded by name and its non-public static Main invoked. The args array
            // is wrapped in an object array so it arrives as Main's single parameter rather than
            // spread into separate arguments.
            var main = Assembly.Load("SettingUtil").GetType("SettingUtilExe.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>Runs Main on its own STA thread; the result is read after Join.</summary>
        private static Thread StartMain(int[] result, params string[] args)
        {
            // The one-element array carries Main's exit code out of the thread; STA is set before
            // Start, as WinForms dialogs need.
            var thread = new Thread(() => result[0] = Main(args));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        private static Form WaitForForm(Func<Form, bool> match)
        {
            for (var i = 0; i < 300; i++)
            {
                // OpenForms is copied with ToList before the search because Main's thread may open
                // or close forms meanwhile. A form counts only once its handle exists, since
                // Invoke on it needs one; the whole wait lasts about 30 seconds.
                var form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(match);
                if (form != null && form.IsHandleCreated)
                {
                    return form;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no window");
        }

        [Fact]
        public void ShowDialogOpensOnProductAndScopeAndRefusesSecondWriter()
        {
            // The same product and version get Language ja in scope 2 and de in scope 0, so the
            // rows shown reveal which scope the dialog opened.
            TestFolders.Load("Acme", "Dialog").WriteAllSettings(new Dictionary<string, string> { ["Language"] = "ja", ["Translation/10/DefaultCadVersion"] = "V5" }, 2, "App", "1.0");
            TestFolders.Load("Acme", "Dialog").WriteAllSettings(new Dictionary<string, string> { ["Language"] = "de" }, 0, "App", "1.0");
            // Preference.ShowDialog の引数 (GetSUArgumentsForProduct): 個人の設定、CAD 10 を選択
            var args = new[] { "/Command:ShowDialog", "/AppVersion:1.0", "/AppName:App", "/Company:Acme", "/Series:Dialog", "/Individual", "/CadId:10" };
            var first = new int[1];
            var firstThread = StartMain(first, args);
            var window = WaitForForm(f => f.Text.StartsWith("Setting Utility"));

            // Grid rows are read on the form's own thread through Invoke, leaving out the empty
            // new-entry row.
            var rows = (List<string>)window.Invoke(new Func<List<string>>(() => window.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value).ToList()));
            Assert.Equal("Setting Utility - Acme Dialog App 1.0 (Individual)", window.Text);
            Assert.Equal(new[] { "Language=ja", "Translation/10/DefaultCadVersion=V5" }, rows);

            // 同じ役割 (製品と範囲) の二つ目は断られる
            var second = new int[1];
            var secondThread = StartMain(second, args);
            // A second Main with the same product and scope shows its own window; closing that
            // window lets it return 2.
            var refusal = WaitForForm(f => f != window);
            refusal.Invoke(new Action(refusal.Close));
            Assert.True(secondThread.Join(10000));
            Assert.Equal(2, second[0]);

            // Cancel closes the dialog and writes nothing back
            window.Invoke(new Action(() =>
            {
                // The value en is typed in before Cancel, and Language still reading ja afterwards
                // shows that Cancel wrote nothing.
                window.Controls.OfType<DataGridView>().Single().Rows[0].Cells[1].Value = "en";
                window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick();
            }));
            Assert.True(firstThread.Join(10000));
            Assert.Equal(0, first[0]);
            TestFolders.Load("Acme", "Dialog").ReadAllSettings(out var saved, 2, "App", "1.0");
            Assert.Equal("ja", saved["Language"]);
        }

        [Fact]
        public void ShortcutCommandWritesAndRemovesTheShortcutFiles()
        {
            // Reading TestFolders.Root runs its static constructor, which points the shortcut
            // folder variable at this run's folder.
            var desktop = Path.Combine(TestFolders.Root, "shortcuts", "Desktop");
            var menu = Path.Combine(TestFolders.Root, "shortcuts", "Programs", "Acme");
            // PreferenceCommand の引数: SolrevioProc の引数 (/Command:Preference を Shortcut に) と GetSUArgumentsForShortcut()
            Assert.Equal(0, Main("/Command:Shortcut", "/CadId:10,20", "/CadVersion:V5,V6", "/CreateShortcutInProgramMenu", "/CreateShortcutInDesktop",
                "/DirectoryNameInProgramMenu:Acme", "/ReRunAsAdmin", "/AppVersion:1.0"));
            // CAD ids and versions pair up by position, 10 with V5 and 20 with V6. Each pair gets
            // a link on the desktop and in the program menu folder named by
            // /DirectoryNameInProgramMenu.
            var link = Path.Combine(desktop, "Start CAD 10 V5.lnk");
            Assert.True(File.Exists(link));
            Assert.True(File.Exists(Path.Combine(menu, "Start CAD 20 V6.lnk")));
            var bytes = File.ReadAllBytes(link);
            Assert.Equal(0x4C, bytes[0]);
            // Both sides are turned into hex text, so Contains finds the UTF-16 bytes of the
            // link's arguments anywhere in the file.
            Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes("/Command:LaunchCad /CadId:10 /CadVersion:V5")), BitConverter.ToString(bytes));

            // Removal touches only the listed pair, so the 20 V6 link survives.
            Assert.Equal(0, Main("/Command:Shortcut", "/CadId:10", "/CadVersion:V5", "/RemoveShortcuts", "/DirectoryNameInProgramMenu:Acme"));
            Assert.False(File.Exists(link));
            Assert.False(File.Exists(Path.Combine(menu, "Start CAD 10 V5.lnk")));
            Assert.True(File.Exists(Path.Combine(desktop, "Start CAD 20 V6.lnk")));

            // 全ての CAD: the default product's enabled ones (GetSUArgumentsForShortcut gives it no /AppName:)
            TestFolders.Load(null, null).WriteAllSettings(new Dictionary<string, string> { ["Cad/30/V7/IsEnabled"] = "True", ["Cad/40/V8/IsEnabled"] = "False" }, 0, "SmartLauncher", "EX9.0");
            Assert.Equal(0, Main("/Command:Shortcut", "/CreateAllShortcutsInDesktop", "/AppVersion:EX9.0"));
            Assert.True(File.Exists(Path.Combine(desktop, "Start CAD 30 V7.lnk")));
            Assert.False(File.Exists(Path.Combine(desktop, "Start CAD 40 V8.lnk")));

            Assert.Equal(0, Main("/Command:Shortcut", "/RemoveAllShortcuts", "/DirectoryNameInProgramMenu:Acme"));
            Assert.Empty(Directory.GetFiles(desktop).Concat(Directory.GetFiles(menu)));
        }
    }
}

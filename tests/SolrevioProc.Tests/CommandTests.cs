/*
 * Drives SolrevioProc commands as its startup does, without starting the application. Each command
 * line is set as CmdLine's process-wide environment and parsed into a SolrevioProcOption. It is
 * then either passed to DelegateToJobScheduler's non-public static methods through reflection or
 * run by creating the command class named after it. A scheduler start is observed through the
 * output file named by ARGS_ECHO_OUTPUT, which Scheduler waits for and parses as
 * JobSchedulerOption. That variable and the command environment are shared by the whole process,
 * so the tests sit in the CommandLine collection, whose tests xUnit runs one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CmdLine;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioProc.Model;
using Microsoft.CSharp;
using Xunit;

namespace SolrevioProc.Tests
{
    /// <summary>
    /// SolrevioProc's App derives from the WPF Application and cannot start under Mono, so each test runs what
    /// App.OnStartup runs for a command line: CmdLine parses it into a SolrevioProcOption, DelegateToJobScheduler
    /// decides, and the command class gets Option and Logger, CanExecute, Execute, and gives exitcode.
    /// JobScheduler.exe beside the SolrevioLite assembly is a small program built here that writes back its
    /// arguments, which are then read as the scheduler reads them (JobSchedulerOption).
    /// </summary>
    [Collection("CommandLine")]
    public class CommandTests
    {
        /// <summary>
        /// The command classes and DelegateToJobScheduler's methods are found in this assembly by
        /// name through reflection.
        /// </summary>
        private static readonly Assembly SolrevioProc = typeof(SolrevioProcCommand).Assembly;

        /// <summary>
        /// Lazy compiles and copies the program at most once per test process, on first use. Its
        /// default thread-safe mode keeps two first calls from compiling twice.
        /// </summary>
        private static readonly Lazy<string> SchedulerExe = new Lazy<string>(() =>
        {
            // Compiled into a fresh folder and then copied, so the copy can overwrite a
            // JobScheduler.exe left beside the assembly earlier.
            var built = Path.Combine(NewDirectory(), "JobScheduler.exe");
            // The program writes a .tmp file and then moves it into place, so the wait in
            // Scheduler never reads a half-written file. GetCommandLineArgs puts the program path
            // first, so the argument counts asserted later include it.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", "System.Core.dll" }, built) { GenerateExecutable = true },
                @"using System; using System.IO;
                  static class Program { static void Main() {
                    var output = Environment.GetEnvironmentVariable(""ARGS_ECHO_OUTPUT"");
                    File.WriteAllLines(output + "".tmp"", Environment.GetCommandLineArgs());
                    File.Move(output + "".tmp"", output); } }");
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            var path = Path.Combine(Path.GetDirectoryName(typeof(Preference).Assembly.Location), "JobScheduler.exe");
            File.Copy(built, path, true);
            // Confirms that Preference resolves the scheduler to exactly the copied path. If it
            // did not, the commands would start another program and no output would appear.
            Assert.Equal(path, Preference.JobSchedulerExePath);
            return path;
        });

        private static string NewDirectory()
        {
            // The N format gives thirty-two hex digits without hyphens, a directory no other
            // caller shares.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static SolrevioProcOption Parse(params string[] args)
        {
            // Replaces the environment CmdLine reads, so every later Tokenize or Parse sees these
            // arguments until the next replacement. The program name comes first, as on a real
            // command line.
            CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args);
            return CommandLine.Parse<SolrevioProcOption>();
        }

        private static object Call(string type, string method, params object[] args)
        {
            // GetMethod returns null for a missing name, so a renamed method fails here with a
            // NullReferenceException. Invoke wraps exceptions thrown by the method in
            // TargetInvocationException.
            return SolrevioProc.GetType("Elysium.SolrevioProc.Model." + type)
                .GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        /// <summary>
        /// As App.Execute: the command of that class name gets the option and a logger and runs when it can.
        /// </summary>
        private static int Run(string commandClass, SolrevioProcOption option)
        {
            // Passing true lets Activator use a non-public parameterless constructor.
            var command = (SolrevioProcCommand)Activator.CreateInstance(SolrevioProc.GetType("Elysium.SolrevioProc.Model." + commandClass), true);
            command.Option = option;
            command.Logger = log4net.LogManager.GetLogger("SolrevioProc");
            // When CanExecute is false, Execute is skipped and the command's existing exitcode is
            // returned.
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
            return command.exitcode;
        }

        /// <summary>
        /// Runs start with the scheduler program in place and returns what the scheduler parses from the arguments it
        /// was given (null when it was not started), with start's result.
        /// </summary>
        private static (JobSchedulerOption option, string[] args, T result) Scheduler<T>(Func<T> start)
        {
            // A new output path on every call, so a file from an earlier scheduler start can never
            // satisfy the wait.
            var output = Path.Combine(NewDirectory(), "args.txt");
            // Set before start runs so the launched process inherits it. It stays set in this
            // process afterwards.
            Environment.SetEnvironmentVariable("ARGS_ECHO_OUTPUT", output);
            // Forces the build and copy before start, so compile time is not spent inside the wait
            // below.
            _ = SchedulerExe.Value;
            var result = start();
            // Polls up to 300 times at 100 ms, about 30 seconds, for the moved file.
            for (int i = 0; i < 300 && !File.Exists(output); i++)
            {
                Thread.Sleep(100);
            }
            if (!File.Exists(output))
            {
                // A null option alongside start's result tells the test that no scheduler was
                // launched.
                return (null, null, result);
            }
            var args = File.ReadAllLines(output);
            // This replaces the SolrevioProc arguments set by Parse, so CmdLine now reads the
            // scheduler's own command line.
            CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args);
            return (CommandLine.Parse<JobSchedulerOption>(), args, result);
        }

        [Fact]
        public void EveryCommandAppNamesHasItsCommandClass()
        {
            // App's switch lives in OnStartup beside WPF's MessageBox; the classes it picks are named after the
            // commands, but for this one.
            var classOf = new Dictionary<string, string>
            {
                { SolrevioProcOption.CommandType.PreferenceSU, "PreferenceCommand" },
            };
            // Each public field of CommandType holds a command name. Each name must resolve to a
            // concrete SolrevioProcCommand subclass, called the name plus Command unless the map
            // above gives another class.
            foreach (var field in typeof(SolrevioProcOption.CommandType).GetFields())
            {
                var name = (string)field.GetValue(null);
                var type = SolrevioProc.GetType("Elysium.SolrevioProc.Model." + (classOf.TryGetValue(name, out var c) ? c : name + "Command"));
                // The command name is the failure message, so a missing class names its command.
                Assert.True(type != null && type.IsSubclassOf(typeof(SolrevioProcCommand)) && !type.IsAbstract, name);
            }

            // without /Command: App picks About
            Assert.Equal(SolrevioProcOption.CommandType.About, Parse("SolrevioProc.exe", "/ParentProcessId:42").Command);
        }

        [Fact]
        public void TokenizeGivesTheSwitchesAppChecksArgumentFileKeysAgainst()
        {
            Parse("SolrevioProc.exe", "/Command:Convert", "stray", "/UILessMode", @"/TargetPath:C:\a b\x.prt");

            // Tokenize reads the environment Parse just set.
            var switches = CommandLine.Tokenize();
            // The program name and the stray argument are not tokens, and switch names come back
            // without their slash, in order.
            Assert.Equal(new[] { "Command", "UILessMode", "TargetPath" }, switches.Select(item => item.Command));
            // A switch without a colon has a null value, not an empty string.
            Assert.Null(switches[1].Value);
            // The value is everything after the first colon, so the drive letter's colon and the
            // space survive.
            Assert.Equal(@"C:\a b\x.prt", switches[2].Value);
        }

        [Fact]
        public void CommandsOfTheSchedulerAreDelegatedOnlyForAParentProcess()
        {
            bool IsEnable(params string[] args) => (bool)Call("DelegateToJobScheduler", "IsEnable", Parse(args));

            foreach (var command in new[] { "Convert", "ImportDialog", "ExportDialog", "Cancel", "RunScenario" })
            {
                Assert.True(IsEnable("SolrevioProc.exe", "/Command:" + command, "/ParentProcessId:42"), command);
                Assert.False(IsEnable("SolrevioProc.exe", "/Command:" + command), command);
            }
            // These two commands are not delegated even with a parent process; their own command
            // classes start the scheduler in tests below.
            Assert.False(IsEnable("SolrevioProc.exe", "/Command:ShowTranslationList", "/ParentProcessId:42"));
            Assert.False(IsEnable("SolrevioProc.exe", "/Command:TerminateService", "/ParentProcessId:42"));
        }

        [Fact]
        public void DelegatedCancelReachesTheSchedulerWithTheArgumentFileSwitches()
        {
            var option = Parse("SolrevioProc.exe", "/Command:Cancel", "/ParentProcessId:42", @"/InitialDirPath:C:\dir\");
            // App has already set the argument file's switches on the option and lists them
            option.WorkingDirectory = @"C:\work dir\1";
            // Execute takes the option and the argument file's switch list, and those switches
            // reach the scheduler's command line, as WorkingDirectory and DryRun show.
            var (scheduler, args, exitcode) = Scheduler(() => (int)Call("DelegateToJobScheduler", "Execute", option,
                new List<string> { @"/WorkingDirectory:C:\work dir\1", "/DryRun" }));

            Assert.Equal(0, exitcode);
            // The scheduler receives a generic SolrevioProc command and gets the original name as
            // a separate value.
            Assert.Equal(JobSchedulerOption.CommandType.SolrevioProcCommand, scheduler.Command);
            Assert.Equal("Cancel", scheduler.SolrevioProcCommandType);
            Assert.Equal("42", scheduler.ParentProcessId);
            Assert.Equal(@"C:\dir\", scheduler.InitialDirPath);
            Assert.Equal(@"C:\work dir\1", scheduler.WorkingDirectory);
            Assert.True(scheduler.DryRun);
            // Cancel's connector call takes no Identification, so nothing waits for one
            Assert.Null(scheduler.Identification);
            // The original command is not forwarded as a /Command:Cancel argument.
            Assert.DoesNotContain(args, arg => arg.StartsWith("/Command:Cancel"));
        }

        [Fact]
        public async Task DelegatedDialogWaitsUntilTheSchedulerReleasesItsIdentification()
        {
            var option = Parse("SolrevioProc.exe", "/Command:ImportDialog", "/ParentProcessId:42", "/CadId:114");
            // Assigned inside the start delegate, so the test keeps the task that Scheduler
            // starts.
            Task<int> delegated = null;
            // Task.Run keeps Execute on another thread. It blocks until the identification is
            // released and would otherwise never return to Scheduler.
            var (scheduler, _, _) = Scheduler(() => delegated = Task.Run(() => (int)Call("DelegateToJobScheduler", "Execute", option, new List<string>())));

            Assert.Equal("ImportDialog", scheduler.SolrevioProcCommandType);
            Assert.Equal("114", scheduler.CadId);
            Assert.False(string.IsNullOrEmpty(scheduler.Identification));

            // the scheduler holds the mutex while the dialog runs (named mutexes are process-local under Mono, so
            // this test plays the scheduler's part)
            var mutex = new Mutex(true, scheduler.Identification);
            // Gives Execute time to start waiting, and it must still be running while the mutex is
            // held.
            Thread.Sleep(1000);
            Assert.False(delegated.IsCompleted);
            // released by the thread that owns it
            mutex.ReleaseMutex();
            // Execute completes with 0 once the mutex is released.
            Assert.Equal(0, await delegated);
            mutex.Dispose();
        }

        [Fact]
        public void ShowTranslationListForwardsTheGivenSwitches()
        {
            var option = Parse("SolrevioProc.exe", "/Command:ShowTranslationList", "/ParentProcessId:42", "/AppName:App", "/EraseWindow");
            // Runs the command class directly, and its own code starts the scheduler.
            var (scheduler, args, exitcode) = Scheduler(() => Run("ShowTranslationListCommand", option));

            Assert.Equal(0, exitcode);
            Assert.Equal(JobSchedulerOption.CommandType.ShowTranslationList, scheduler.Command);
            Assert.Equal("42", scheduler.ParentProcessId);
            Assert.Equal("App", scheduler.AppName);
            // Switches not given stay unset: AppVersion is null and EraseNotifyIcon is false.
            Assert.Null(scheduler.AppVersion);
            Assert.True(scheduler.EraseWindow);
            Assert.False(scheduler.EraseNotifyIcon);
            // The program path plus four arguments, matching the four values parsed above.
            Assert.Equal(5, args.Length);
        }

        [Fact]
        public void ExecuteServiceStartsTheSchedulerOfTheParentAndTerminateServiceEndsIt()
        {
            // Start and stop run one after another, each with its own output file, so both
            // argument lists are checked.
            var (started, _, startExitcode) = Scheduler(() => Run("ExecuteServiceCommand",
                Parse("SolrevioProc.exe", "/Command:ExecuteService", "/ParentProcessId:42", "/AppName:App", "/AppVersion:1.0")));
            var (ended, endArgs, endExitcode) = Scheduler(() => Run("TerminateServiceCommand",
                Parse("SolrevioProc.exe", "/Command:TerminateService", "/ParentProcessId:42", "/AppName:App")));

            Assert.Equal(JobSchedulerOption.CommandType.Start, started.Command);
            Assert.Equal("42", started.ParentProcessId);
            Assert.Equal("App", started.AppName);
            Assert.Equal("1.0", started.AppVersion);
            Assert.Equal(JobSchedulerOption.CommandType.Exit, ended.Command);
            Assert.Equal("42", ended.ParentProcessId);
            // The program path plus two arguments, matching the exit command and the parent id.
            Assert.Equal(3, endArgs.Length);
            Assert.Equal(0, startExitcode);
            Assert.Equal(0, endExitcode);
        }

        [Fact]
        public void ExitEndsTheSchedulerWithoutAParentAndWaitsForIt()
        {
            var (scheduler, args, exitcode) = Scheduler(() =>
            {
                // This check runs inside start, before Scheduler's wait, so it shows Exit returns
                // only after the scheduler has written its output.
                var code = Run("ExitCommand", Parse("SolrevioProc.exe", "/Command:Exit", "/ParentProcessId:42"));
                // the scheduler has already ended
                Assert.True(File.Exists(Environment.GetEnvironmentVariable("ARGS_ECHO_OUTPUT")));
                return code;
            });

            Assert.Equal(0, exitcode);
            Assert.Equal(JobSchedulerOption.CommandType.Exit, scheduler.Command);
            // Exit was given a parent process id, yet the scheduler receives none.
            Assert.Null(scheduler.ParentProcessId);
            // The program path plus the exit command only.
            Assert.Equal(2, args.Length);
        }

        [Fact]
        public void BatchConvertRunsInTheCadThroughNgxEpcConnection()
        {
            // CadViewModel's place for it: the x64 folder beside the SolrevioLite assembly
            var x64 = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(Preference).Assembly.Location), "x64")).FullName;
            // Goes four levels up from the test output to the build's Debug x64 folder, and both
            // DLLs are copied from there over any existing files beside the SolrevioLite assembly.
            var built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "Debug", "x64"));
            foreach (var dll in new[] { "NgxEpcConnection.dll", "NgxEPCLibWrapper.dll" })
            {
                File.Copy(Path.Combine(built, dll), Path.Combine(x64, dll), true);
            }
            var dir = NewDirectory();
            var input = Path.Combine(dir, "part.prt");
            // The content is arbitrary, but the CAD library's log is named after this input path.
            File.WriteAllText(input, "part");
            var args = new[] { "SolrevioProc.exe", "/Command:BatchConvert", "/CadId:114", "/CadVersion:ug120", "/InputFilePath:" + input,
                "/InputFileCadId:114", "/OutputFilePath:" + Path.Combine(dir, "part.enf"), "/OutputSolrevioParameterPath:" + Path.Combine(dir, "p.prm"), "/CadProcessId:7" };

            // BatchConvert is not delegated, so it runs in this process through the copied DLLs.
            Assert.False((bool)Call("DelegateToJobScheduler", "IsEnable", Parse(args)));
            Assert.Equal(0, Run("BatchConvertCommand", Parse(args)));
            // NX (114) ug120 is the system "UnigraphicsNX12"; the CAD writes, as the input is its own
            Assert.Equal(string.Join("\t", "BatchConvert", "UnigraphicsNX12", "True", input, Path.Combine(dir, "part.enf"), Path.Combine(dir, "p.prm"), "", "7"),
                File.ReadAllText(input + ".ngxepc.log").TrimEnd());

            // the CAD library's status is the exit code: -3, no CAD running
            Environment.SetEnvironmentVariable("NGXEPC_STUB_NO_CAD", "1");
            // try/finally clears the variable even when the assertion fails, so later tests in the
            // process do not see it.
            try
            {
                Assert.Equal(-3, Run("BatchConvertCommand", Parse(args)));
            }
            finally
            {
                // Setting null removes the variable from the process environment.
                Environment.SetEnvironmentVariable("NGXEPC_STUB_NO_CAD", null);
            }
        }
    }
}

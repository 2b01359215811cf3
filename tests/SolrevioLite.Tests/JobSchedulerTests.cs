/*
 * Runs JobScheduler against a small echo program compiled at test time. The echo program writes
 * back the arguments and environment variable names it received. Echo sets the output path in a
 * process-wide environment variable, starts the scheduler and waits for the file. The tests then
 * parse the echoed arguments into a JobSchedulerOption and check which variables reached the
 * child. The "CommandLine" collection keeps these tests from running alongside others in that
 * collection that depend on the process environment.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elysium.SolrevioLite.Model;
using Microsoft.CSharp;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// JobScheduler starts a small program built here in place of JobScheduler.exe; that program writes back the
    /// arguments it was given and the names of its environment variables. The scheduler parses what it was given
    /// through JobSchedulerOption.CommandEnvironment, as Parse does here.
    /// </summary>
    [Collection("CommandLine")]
    public class JobSchedulerTests
    {
        /// <summary>
        /// Lazy compiles the echo program once per process, on the first Echo call, and both tests
        /// share it. Lazy&lt;T&gt;'s default mode also keeps parallel first calls from compiling
        /// twice.
        /// </summary>
        private static readonly Lazy<string> EchoExe = new Lazy<string>(() =>
        {
            var path = Path.Combine(NewDirectory(), "ArgsEcho.exe");
            // GenerateExecutable makes a console program. System.Core.dll is referenced because
            // the echo source uses LINQ's Concat and Cast. The echo program writes to a .tmp file
            // and then moves it into place, so the output file appears only once it is complete.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", "System.Core.dll" }, path) { GenerateExecutable = true },
                @"using System; using System.IO; using System.Linq;
                  static class Program { static void Main() {
                    var output = Environment.GetEnvironmentVariable(""ARGS_ECHO_OUTPUT"");
                    File.WriteAllLines(output + "".tmp"", Environment.GetCommandLineArgs().Concat(new[] { ""--env--"" })
                        .Concat(Environment.GetEnvironmentVariables().Keys.Cast<string>()));
                    File.Move(output + "".tmp"", output); } }");
            // Joining the compiler errors into the assertion message shows why the build failed
            // instead of a bare false.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return path;
        });

        private static string NewDirectory()
        {
            // FullName returns the absolute path of the freshly created directory, which callers
            // combine with file names.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Runs start with ARGS_ECHO_OUTPUT set and waits for what the started program wrote: its arguments and its environment names.
        /// </summary>
        internal static (string[] args, string[] environment) Echo(Action<JobScheduler> start)
        {
            var output = Path.Combine(NewDirectory(), "echo.txt");
            // The started program reads this variable to find where to write. The scheduler must
            // therefore pass it through, even though the first test shows it strips other
            // variables.
            Environment.SetEnvironmentVariable("ARGS_ECHO_OUTPUT", output);
            start(new JobScheduler(EchoExe.Value));
            // The loop polls up to 300 × 100 ms, about 30 seconds. If the file never appears,
            // ReadAllLines throws FileNotFoundException and the test fails there.
            for (int i = 0; i < 300 && !File.Exists(output); i++)
            {
                Thread.Sleep(100);
            }
            var lines = File.ReadAllLines(output).ToList();
            // The "--env--" marker splits the echoed lines: arguments before it, environment names
            // after it.
            var separator = lines.IndexOf("--env--");
            // Environment.GetCommandLineArgs puts the program path first, so the arguments part
            // begins with the echo executable's own path.
            return (lines.Take(separator).ToArray(), lines.Skip(separator + 1).ToArray());
        }

        [Fact]
        public void EnqueueJobStartsTheSchedulerWithArgumentsThatParseBack()
        {
            // Only the temporary parent exists; EnqueueJob has to create session\1, since the
            // input file is read back from it at the end.
            var workingDirectory = Path.Combine(NewDirectory(), "session", "1");
            var variables = new[] { "CATTemp", "catinstallpath", "ELY_NGX_PRODUCT_MODE" };
            // The CAT-prefixed names (including lowercase "catinstallpath") and
            // ELY_NGX_PRODUCT_MODE should be stripped from the child's environment. SOLREVIO_KEPT
            // should pass through.
            foreach (var name in variables.Concat(new[] { "SOLREVIO_KEPT" }))
            {
                Environment.SetEnvironmentVariable(name, "x");
            }
            try
            {
                var (args, environment) = Echo(scheduler => scheduler.EnqueueJob(workingDirectory, JobSchedulerOption.CommandType.CadToCad, "{\"jobs\":[]}",
                    new Dictionary<string, string>
                    {
                        // a trailing backslash before the closing quote must not swallow the next argument
                        { "InitialDirPath", @"C:\dir\" },
                        { "OutputDirPath", @"C:\out dir\a" },
                        { "EraseWindow", "True" },
                        { "DryRun", "False" },
                        { "FileTypeIndex", "3" },
                        { "Identification", "m1,m2" },
                    }));

                // Parsing the echoed arguments with the same option class the scheduler uses
                // proves they survive quoting, including the trailing backslash in InitialDirPath
                // and the space in OutputDirPath.
                var option = CommandLineOptionTests.Parse<JobSchedulerOption>(args);
                Assert.Equal(JobSchedulerOption.CommandType.CadToCad, option.Command);
                Assert.Equal(@"C:\dir\", option.InitialDirPath);
                Assert.Equal(@"C:\out dir\a", option.OutputDirPath);
                Assert.True(option.EraseWindow);
                Assert.False(option.DryRun);
                Assert.Equal(3, option.FileTypeIndex);
                Assert.Equal("m1,m2", option.Identification);
                // The JSON string passed to EnqueueJob is written verbatim to
                // cad_to_cad_input.json in the working directory, and the scheduler receives that
                // file's path.
                Assert.Equal(Path.Combine(workingDirectory, "cad_to_cad_input.json"), option.InputFilePath);
                Assert.Equal("{\"jobs\":[]}", File.ReadAllText(option.InputFilePath));
                Assert.Contains("SOLREVIO_KEPT", environment);
                // The comparison ignores case, so "catinstallpath" counts as a CAT variable and
                // must be missing too.
                Assert.DoesNotContain(environment, name => name.StartsWith("CAT", StringComparison.OrdinalIgnoreCase) || name == "ELY_NGX_PRODUCT_MODE");
            }
            finally
            {
                // The environment is process-wide, so the variables are cleared even on failure,
                // to keep them out of later tests.
                foreach (var name in variables.Concat(new[] { "SOLREVIO_KEPT" }))
                {
                    Environment.SetEnvironmentVariable(name, null);
                }
            }
        }

        [Fact]
        public void SolrevioProcCommandIsForwardedToTheScheduler()
        {
            // The argument array starts with the program name. The check below shows the last
            // element is forwarded unchanged, colon and semicolon included.
            var (args, _) = Echo(scheduler => scheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.SolrevioProcCommand, "SelectTranslationTempDir",
                new[] { "SolrevioProc.exe", "/Command:SelectTranslationTempDir", @"/TempDirList:C:\temp;C:\test" }, true));

            var option = CommandLineOptionTests.Parse<JobSchedulerOption>(args);
            Assert.Equal(JobSchedulerOption.CommandType.SolrevioProcCommand, option.Command);
            Assert.Equal("SelectTranslationTempDir", option.SolrevioProcCommandType);
            Assert.Equal(@"/TempDirList:C:\temp;C:\test", args.Last());
        }
    }
}

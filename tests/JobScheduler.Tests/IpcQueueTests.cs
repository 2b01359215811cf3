/*
 * Tests that commands sent by a later launch of the scheduler reach the first launch's queue in
 * order and parse back into the options each job reads. The constructor hosts an IpcRemoteObject
 * on an IPC server channel named by a fresh hash, then publishes the hash in an environment
 * variable. The compiled forwarder, started through the model's JobScheduler class, reads that
 * variable, connects and adds its own command line to the queue. Tests take the lists off the
 * queue, directly or through Receive, and Dispose tears the channel down so the next test can host
 * its own.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using CmdLine;
using Elysium.JobScheduler;
using Elysium.SolrevioLite.Model;
using Microsoft.CSharp;
using Xunit;
using Scheduler = Elysium.SolrevioLite.Model.JobScheduler;
using CommandType = Elysium.SolrevioLite.Model.JobSchedulerOption.CommandType;

namespace JobScheduler.Tests
{
    /// <summary>
    /// The test process serves the queue as the first JobScheduler does (App_OnStartup). A small program built
    /// here stands in for a later launch of JobScheduler.exe: it loads JobScheduler.exe's assembly and forwards
    /// its arguments through IpcRemoteObject, as App_OnStartup does. SolrevioLite's JobScheduler starts it as the senders
    /// of each command do. Mono accepts IPC channels only without security, so both ends register theirs with
    /// ensureSecurity false here (the program itself asks for true, which Windows accepts).
    /// </summary>
    public class IpcQueueTests : IDisposable
    {
        /// <summary>
        /// Being static and Lazy, the forwarder is compiled at most once per test run into a new
        /// temporary folder. A copy of the scheduler assembly is placed beside it so the program
        /// can load that assembly when it runs there.
        /// </summary>
        private static readonly Lazy<string> ForwarderExe = new Lazy<string>(() =>
        {
            var directory = NewDirectory();
            var jobScheduler = typeof(IpcRemoteObject).Assembly.Location;
            File.Copy(jobScheduler, Path.Combine(directory, Path.GetFileName(jobScheduler)));
            var path = Path.Combine(directory, "Forwarder.exe");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Runtime.Remoting.dll", jobScheduler }, path) { GenerateExecutable = true },
                @"using System; using System.Linq; using System.Runtime.Remoting.Channels; using System.Runtime.Remoting.Channels.Ipc;
                  using Elysium.JobScheduler;
                  static class Program { static void Main() {
                    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                    var hash = Environment.GetEnvironmentVariable(""JOB_SCHEDULER_TEST_QUEUE"");
                    // as App_OnStartup: GetRemoteObject again on each try until the queue takes the arguments
                    for (int i = 0; i < 100; i++) {
                      try { IpcRemoteObject.GetRemoteObject(hash).AddCommand(Environment.GetCommandLineArgs().ToList()); return; }
                      catch (Exception) { System.Threading.Thread.Sleep(100); } } } }");
            // A compile failure fails the test at once, with every compiler error joined one per
            // line.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return path;
        });

        /// <summary>
        /// A new GUID per test instance, in its 32-digit form, names both the channel and the queue
        /// the forwarder looks up, so no two tests share a queue.
        /// </summary>
        private readonly string _hash = Guid.NewGuid().ToString("N");
        private readonly IChannel _channel;
        private readonly IpcRemoteObject _queue = new IpcRemoteObject();

        public IpcQueueTests()
        {
            // The order matters: the channel is registered and the queue published under the name
            // queue before the hash goes into the environment, so a forwarder started afterwards
            // finds a live object. The variable is process-wide and is inherited by processes
            // started later.
            _channel = IpcRemoteObject.CreateServerChannel(_hash);
            ChannelServices.RegisterChannel(_channel, false);
            RemotingServices.Marshal(_queue, "queue", typeof(IpcRemoteObject));
            Environment.SetEnvironmentVariable("JOB_SCHEDULER_TEST_QUEUE", _hash);
        }

        public void Dispose()
        {
            // Disconnecting the object and unregistering the channel frees the channel name and
            // ends remote calls to this queue.
            RemotingServices.Disconnect(_queue);
            ChannelServices.UnregisterChannel(_channel);
        }

        private static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// The next forwarded argument list, parsed as JobSchedulerViewModel.ProcessCommandLineArgument parses it.
        /// </summary>
        private JobSchedulerOption Receive()
        {
            List<string> args = null;
            // Polls up to 300 times, 100 ms apart, which gives a forwarder about 30 seconds to
            // deliver; the loop stops at the first non-null list.
            for (int i = 0; i < 300 && (args = _queue.Dequeue()) == null; i++)
            {
                Thread.Sleep(100);
            }
            // Null here means the wait ran out with nothing queued.
            Assert.NotNull(args);
            // Parsing goes through CmdLine's static environment, so the list is read the way the
            // scheduler reads a real command line, with argument 0 included.
            CommandLine.CommandEnvironment = new JobSchedulerOption.CommandEnvironment(args.ToArray());
            return CommandLine.Parse<JobSchedulerOption>();
        }

        [Fact]
        public void LaterLaunchesForwardTheirArgumentsToTheFirstInOrder()
        {
            var scheduler = new Scheduler(ForwarderExe.Value);
            // Both calls pass true, and the queue is then read with plain Dequeue rather than
            // Receive, so the test expects both lists to be queued by the time these calls return.
            scheduler.InvokeJobScheduler(CommandType.ShowTranslationList, new Dictionary<string, string> { { "EraseWindow", "True" } }, true);
            scheduler.InvokeJobScheduler(CommandType.Exit, null, true);

            // Skip(1) drops argument 0, the forwarder's own path; the dictionary value True
            // becomes the bare switch /EraseWindow.
            Assert.Equal(new[] { "/Command:ShowTranslationList", "/EraseWindow" }, _queue.Dequeue().Skip(1));
            Assert.Equal(new[] { "/Command:Exit" }, _queue.Dequeue().Skip(1));
            // Null shows that exactly two lists were queued.
            Assert.Null(_queue.Dequeue());
        }

        [Fact]
        public void EachCommandReachesTheSchedulerWithWhatItsJobReads()
        {
            var scheduler = new Scheduler(ForwarderExe.Value);
            // The session folder name contains a space, so every path below also checks that it
            // survives the forwarder's command line as one argument.
            var session = Path.Combine(NewDirectory(), "session dir");
            var input = new Dictionary<string, string>
            {
                { CommandType.CadToCad, "cad_to_cad_input.json" },
                { CommandType.CadToCadResume, "restart_cad_to_cad_input.json" },
                { CommandType.RunAtsScenario, "ats_scenario_execution_input.json" },
                { CommandType.UpdateOnMemoryWriterProgress, "progress.json" },
                { CommandType.UpdateOnMemoryReaderProgress, "progress.json" },
                { CommandType.NotifyOnMemoryWriterTermination, "on_memory_writer_termination.json" },
                { CommandType.NotifyOnMemoryReaderTermination, "on_memory_reader_termination.json" },
            };
            foreach (var command in input)
            {
                // Each job gets the JSON text {} and the session folder. Its own input file name,
                // joined to the session, must come back as InputFilePath: for example,
                // UpdateOnMemoryWriterProgress gives the session folder plus progress.json.
                scheduler.EnqueueJob(session, command.Key, "{}");
                var option = Receive();
                Assert.Equal(command.Key, option.Command);
                Assert.Equal(Path.Combine(session, command.Value), option.InputFilePath);
            }

            // RunOnMemoryWriter and RunScript carry a pair of mutex names
            scheduler.EnqueueJob(session, CommandType.RunScript, "{}", new Dictionary<string, string> { { "Identification", "m1,m2" } });
            var script = Receive();
            Assert.Equal((CommandType.RunScript, Path.Combine(session, "script_execution_input.json"), "m1,m2"), (script.Command, script.InputFilePath, script.Identification));

            // This job gets no JSON. The output folder keeps its trailing backslash, and
            // CadProcessId arrives as the string 42.
            scheduler.EnqueueJob(session, CommandType.RunOnMemoryWriter, null,
                new Dictionary<string, string> { { "OutputDirPath", session + @"\" }, { "Identification", "m1,m2" }, { "CadProcessId", "42" } });
            var writer = Receive();
            Assert.Equal((CommandType.RunOnMemoryWriter, session + @"\", "m1,m2", "42"), (writer.Command, writer.OutputDirPath, writer.Identification, writer.CadProcessId));

            scheduler.InvokeJobScheduler(CommandType.UpdateProgress, new Dictionary<string, string> { { "InputFilePath", Path.Combine(session, "progress_info_list.json") } });
            Assert.Equal(Path.Combine(session, "progress_info_list.json"), Receive().InputFilePath);

            // The strings True and False come back as booleans, while ParentProcessId stays a
            // string.
            scheduler.InvokeJobScheduler(CommandType.ShowTranslationList,
                new Dictionary<string, string> { { "EraseWindow", "True" }, { "EraseNotifyIcon", "False" }, { "EraseExitCommand", "True" }, { "ParentProcessId", "7" } });
            var show = Receive();
            Assert.Equal((CommandType.ShowTranslationList, true, false, true, "7"), (show.Command, show.EraseWindow, show.EraseNotifyIcon, show.EraseExitCommand, show.ParentProcessId));

            // a SolrevioProc command: its /Command: becomes /SolrevioProcCommandType:, the rest comes as given
            scheduler.InvokeJobScheduler(CommandType.SolrevioProcCommand, "Cancel",
                new[] { "SolrevioProc.exe", "/Command:Cancel", @"/TargetPath:C:\in\a b.prt", "/Identification:m1", "/FileTypeIndex:3" });
            var proc = Receive();
            Assert.Equal((CommandType.SolrevioProcCommand, "Cancel", @"C:\in\a b.prt", "m1", 3),
                (proc.Command, proc.SolrevioProcCommandType, proc.TargetPath, proc.Identification, proc.FileTypeIndex));

            // The final Exit, and the null after it, show that nothing extra was queued along the
            // way.
            scheduler.InvokeJobScheduler(CommandType.Exit);
            Assert.Equal(CommandType.Exit, Receive().Command);
            Assert.Null(_queue.Dequeue());
        }
    }
}

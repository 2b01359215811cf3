using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    /// <summary>
    /// Hands a command to the scheduler of the parent process, which runs it with its own
    /// connector (/Command:SolrevioProcCommand, Elysium.JobScheduler/src/Model/SolrevioProcCommand.cs).
    /// </summary>
    internal static class DelegateToJobScheduler
    {
        /// <summary>
        /// The commands the scheduler's SolrevioProcCommand runs.
        /// </summary>
        private static readonly string[] SchedulerCommands =
        {
            SolrevioProcOption.CommandType.Convert,
            SolrevioProcOption.CommandType.ImportDialog,
            SolrevioProcOption.CommandType.ExportDialog,
            SolrevioProcOption.CommandType.Cancel,
            SolrevioProcOption.CommandType.RunScenario,
        };

        /// <summary>
        /// True for a command the scheduler runs when the caller names its parent process
        /// (/ParentProcessId:). A caller that names one has a scheduler of its own for that process
        /// (ExecuteService or ShowTranslationList with the same id start it, TerminateService ends
        /// it), and a launch of JobScheduler.exe with that id reaches that scheduler. Without a
        /// parent process there is no such scheduler, and App runs the command itself, as its
        /// switch does for these same commands.
        /// </summary>
        internal static bool IsEnable(SolrevioProcOption option)
        {
            return !string.IsNullOrEmpty(option.ParentProcessId) && SchedulerCommands.Contains(option.Command);
        }

        /// <summary>
        /// Starts JobScheduler.exe with this command line (the switches of the argument file added)
        /// as /Command:SolrevioProcCommand. When the scheduler's connector call takes an
        /// Identification, it is added and this waits until the call ends: 0, or 1 when the
        /// scheduler never takes the command or ends without releasing it. Otherwise 0 once started.
        /// </summary>
        internal static int Execute(SolrevioProcOption option, List<string> addedArgList)
        {
            var args = CmdLine.CommandLine.CommandEnvironment.GetCommandLineArgs().Concat(addedArgList).ToList();

            string identification = null;
            if (TakesIdentification(option))
            {
                identification = Guid.NewGuid().ToString();
                args.Add("/Identification:" + identification);
            }

            var jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);
            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.SolrevioProcCommand, option.Command, args.ToArray());

            return identification == null ? 0 : WaitForCommandEnd(identification);
        }

        /// <summary>
        /// The scheduler's calls that take an Identification: ConvertFromJson (a job JSON without a
        /// CAD file), ImportDialog, ExportDialog and RunScenario. Convert of a CAD file and Cancel
        /// do not take it and would never release it.
        /// </summary>
        private static bool TakesIdentification(SolrevioProcOption option)
        {
            switch (option.Command)
            {
                case SolrevioProcOption.CommandType.Convert:
                    return option.TargetPath == null && option.InputFilePath != null;
                case SolrevioProcOption.CommandType.Cancel:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The scheduler creates the named mutex owned when it takes the command
        /// (NgxConnector.RegisterMutex) and the connector releases it when the call ends
        /// (NgxConnector.MutexReleaser). Waits, as NgxConnector.MonitorMutex does, about 100 s for
        /// it to appear, then for its release.
        /// </summary>
        private static int WaitForCommandEnd(string identification)
        {
            Mutex mutex = null;
            for (int count = 1000; count > 0 && !Mutex.TryOpenExisting(identification, out mutex); count--)
            {
                Thread.Sleep(100);
            }
            if (mutex == null)
            {
                return 1;
            }
            using (mutex)
            {
                var exitcode = 0;
                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    exitcode = 1;
                }
                mutex.ReleaseMutex();
                return exitcode;
            }
        }
    }
}

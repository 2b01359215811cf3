/*
 * Asks the job scheduler to exit, sending the given process id as ParentProcessId and false as the
 * last argument, whereas ExitCommand sends true and no parameters. ExecuteImpl is static and can
 * be called without a command instance.
 */
using System.Collections.Generic;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    internal class TerminateServiceCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            ExecuteImpl(Option.ParentProcessId);
        }

        public static void ExecuteImpl(string processId)
        {
            var jobParam = new Dictionary<string, string> { { "ParentProcessId", processId } };

            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.Exit, jobParam, false);
        }

    }
}

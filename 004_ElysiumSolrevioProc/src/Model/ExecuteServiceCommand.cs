using System.Collections.Generic;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    /// <summary>
    /// The partner of TerminateServiceCommand: starts the scheduler of the parent process, whose
    /// start starts the executor service; TerminateService's Exit ends both.
    /// </summary>
    internal class ExecuteServiceCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            // Only switches that were given are forwarded; the scheduler takes the product's name
            // and version from AppName and AppVersion when it starts.
            var jobParams = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(Option.ParentProcessId))
            {
                jobParams.Add("ParentProcessId", Option.ParentProcessId);
            }
            if (!string.IsNullOrEmpty(Option.AppName))
            {
                jobParams.Add("AppName", Option.AppName);
            }
            if (!string.IsNullOrEmpty(Option.AppVersion))
            {
                jobParams.Add("AppVersion", Option.AppVersion);
            }

            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            // "Start" runs nothing in the scheduler but its start-up, and the window stays hidden.
            // Does not wait: the scheduler keeps running for the parent process.
            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.Start, jobParams, false);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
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
            var jobParams = new Dictionary<string, string>
            {
                { "ParentProcessId", Option.ParentProcessId },
                { "AppName", Option.AppName },
                { "AppVersion", Option.AppVersion },
            }.Where(item => !string.IsNullOrEmpty(item.Value)).ToDictionary(item => item.Key, item => item.Value);

            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            // "Start" runs nothing in the scheduler but its start-up, and the window stays hidden.
            // Does not wait: the scheduler keeps running for the parent process.
            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.Start, jobParams, false);
        }
    }
}

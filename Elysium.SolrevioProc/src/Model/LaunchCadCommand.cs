using System.Collections.Generic;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;


namespace Elysium.SolrevioProc.Model
{
    internal class LaunchCadCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            // Starts the scheduler with its window hidden (EraseWindow) before the CAD is launched,
            // so translations requested from the CAD have a running scheduler.
            var jobParams = new Dictionary<string, string> { { "EraseWindow", "True" } };
            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            // Does not wait, so the CAD launch is not blocked by the scheduler.
            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.ShowTranslationList, jobParams, false);


            new NgxConnector().LaunchCad(Option.CadId, Option.CadVersion);
        }
    }
}

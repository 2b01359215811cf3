/*
 * Asks the job scheduler executable named in the preferences to exit, with no job parameters and
 * true as the final argument.
 */
using Elysium.SolrevioLite.Model;


namespace Elysium.SolrevioProc.Model
{
    internal class ExitCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.Exit, null, true);
        }
    }
}

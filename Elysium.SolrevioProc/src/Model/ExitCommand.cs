using Elysium.SolrevioLite.Model;


namespace Elysium.SolrevioProc.Model
{
    internal class ExitCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            string jobSchedulerExePath = Preference.JobSchedulerExePath;

            JobScheduler jobScheduler = new JobScheduler(jobSchedulerExePath);

            // Sends Exit with no parameters and waits, unlike TerminateServiceCommand, which
            // passes a ParentProcessId and does not wait.
            jobScheduler.InvokeJobScheduler("Exit", null, true);
        }
    }
}

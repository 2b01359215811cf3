/*
 * Starts the job scheduler's translation list and forwards only the options that are set.
 * ParentProcessId, AppName and AppVersion are added when non-empty. The three Erase flags are
 * added only when true. An unset option is absent from the dictionary, not sent empty or as False.
 * The final false matches the argument LaunchCadCommand passes.
 */
using System.Collections.Generic;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioProc.Model
{
    internal class ShowTranslationListCommand : SolrevioProcCommand
    {

        public override void Execute(object parameter)
        {
            JobScheduler jobScheduler = new JobScheduler(Preference.JobSchedulerExePath);

            Dictionary<string, string> jobParams = new Dictionary<string, string>();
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

            // bool.ToString returns "True", so every flag added here is sent with the value
            // "True".
            if (Option.EraseNotifyIcon) {
                jobParams.Add("EraseNotifyIcon", Option.EraseNotifyIcon.ToString());
            }

            if (Option.EraseWindow)
            {
                jobParams.Add("EraseWindow", Option.EraseWindow.ToString());
            }
            
            if (Option.EraseExitCommand)
            {
                jobParams.Add("EraseExitCommand", Option.EraseExitCommand.ToString());
            }
            
            jobScheduler.InvokeJobScheduler(JobSchedulerOption.CommandType.ShowTranslationList, jobParams, false);
        }
    }
}

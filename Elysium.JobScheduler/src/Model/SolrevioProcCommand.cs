/*
 * Routes a job-scheduler command to a SolrevioLite operation by matching the option's command-type
 * string. Each handler creates its own NgxConnector and passes it fields from the same
 * JobSchedulerOption. Cancel and RunScenario first copy that option into a SolrevioProcOption by
 * reflection. Handlers return an int status, but Execute discards it.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;

namespace Elysium.JobScheduler.Model
{
    /// <summary>
    /// A stateless holder of static command handlers that keeps no state between calls, so they can
    /// be called in any order.
    /// </summary>
    internal class SolrevioProcCommand
    {
        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="option">引数</param>
        public static void Execute(JobSchedulerOption option)
        {
            // String equality here is case-sensitive, so "convert" matches nothing; a null or
            // unknown type falls through every branch and nothing runs.
            if (option.SolrevioProcCommandType == "Convert")
            {

                Convert(option);
            }
            else if (option.SolrevioProcCommandType == "ImportDialog")
            {

                ImportDialogCommand(option);
            }
            else if (option.SolrevioProcCommandType == "ExportDialog")
            {

                ExportDialogCommand(option);
            }
            else if (option.SolrevioProcCommandType == "Cancel")
            {

                CancelCommand(option);
            }
            else if (option.SolrevioProcCommandType == "RunScenario")
            {

                RunScenarioCommand(option);
            }
        }

        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>Convert結果</returns>
        public static int Convert(JobSchedulerOption option)
        {

            // A new connector is created on each call, as in every handler below.
            var connector = new NgxConnector();

            // TargetPath takes priority, so when both paths are set the input file is ignored;
            // when both are null no conversion happens.
            if (option.TargetPath != null)
            {

                connector.Convert(option.TargetPath);
            }
            else if (option.InputFilePath != null)
            {

                connector.ConvertFromJson(option.InputFilePath, option.Identification);
            }

            // Returns 0 whether or not a conversion ran, so callers cannot detect the both-null
            // case from this value.
            return 0;
        }

        /// <summary>
        /// ImportDialogを実行する
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>ImportDialog結果</returns>
        public static int ImportDialogCommand(JobSchedulerOption option)
        {
            var connector = new NgxConnector();
            var result = connector.ImportDialog(
                option.CadId,
                option.ComponentModule,
                option.TargetPath,
                option.InputFilePath,
                option.FileTypeIndex,
                option.InitialDirPath,
                option.Identification
                );
            // Maps the connector's bool result onto the int convention used here: false becomes -1
            // and true becomes 0.
            if (!result)
            {

                return -1;
            }

            return 0;
        }

        /// <summary>
        /// ExportDialogを実行する
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>ExportDialog結果</returns>
        public static int ExportDialogCommand(JobSchedulerOption option)
        {
            var connector = new NgxConnector();

            // The argument order differs from ImportDialog, with InputFilePath first and
            // OutputFilePath added; the connector's int is returned unchanged.
            var result = connector.ExportDialog(
                option.InputFilePath,
                option.CadId,
                option.ComponentModule,
                option.TargetPath,
                option.OutputFilePath,
                option.FileTypeIndex,
                option.InitialDirPath,
                option.Identification
                );

            return result;
        }

        /// <summary>
        /// Cancelを実行する
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>Cancel結果</returns>
        public static int CancelCommand(JobSchedulerOption option)
        {
            var connector = new NgxConnector();

            // The connector gets a reflected copy of the whole option, not individual fields.
            return connector.Cancel(ConvertToSolrevioProcOption(option));
        }

        /// <summary>
        /// RunScenarioを実行する
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>RunScenario結果</returns>
        public static int RunScenarioCommand(JobSchedulerOption option)
        {
            var connector = new NgxConnector();

            // Identification is passed as its own argument in addition to the copied option.
            return connector.ExecuteRunScenarioCommand(ConvertToSolrevioProcOption(option), option.Identification);
        }

        /// <summary>
        /// SolrevioProcOptionに変換する
        /// </summary>
        /// <param name="option">引数</param>
        /// <returns>変換結果</returns>
        private static SolrevioProcOption ConvertToSolrevioProcOption(JobSchedulerOption option)
        {
            // A fresh instance is built on each call, so no values carry over between commands.
            var solrevioProcOption = new SolrevioProcOption();

            // Properties are copied by name only; a property missing on SolrevioProcOption is
            // skipped, and a same-named property of a different type or without a setter makes
            // SetValue throw.
            var properties = option.GetType().GetProperties();
            foreach (var property in properties)
            {

                // The lookup matches names exactly and case-sensitively, and only public
                // properties on either side take part.
                var copyProperty = solrevioProcOption.GetType().GetProperty(property.Name);
                if (copyProperty != null)
                {

                    // Null values are copied too, overwriting any default set by the
                    // SolrevioProcOption constructor.
                    copyProperty.SetValue(solrevioProcOption, property.GetValue(option));
                }
            }

            return solrevioProcOption;
        }
    }
}

/*
 * Defines an option type that adds only a parameterless constructor to its command-line parameter
 * base. It also nests a set of command-name string constants.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Properties;

namespace Elysium.SolrevioLite.Model
{
    public class SolrevioProcOption : SolrevioProcCommandLineParameter
    {

        public SolrevioProcOption () : base ()
        {}

        /// <summary>
        /// Each constant's value is exactly its own identifier, so text matches one, such as
        /// "RunScenario" matching CommandType.RunScenario, only with the same casing under ordinary
        /// string equality.
        /// </summary>
        public static class CommandType
        {
            public const String Convert = "Convert";
            public const String RunScenario = "RunScenario";
            public const String OpenWithCad = "OpenWithCad";
            public const String ShowTranslationList = "ShowTranslationList";
            public const String About = "About";
            public const String LaunchCad = "LaunchCad";
            public const String LaunchApplication = "LaunchApplication";
            public const String Preference = "Preference";
            public const String PreferenceSU = "PreferenceSU";
            public const String BatchConvert = "BatchConvert";
            public const String TranslationOption = "TranslationOption";
            public const String ImportDialog = "ImportDialog";
            public const String ExportDialog = "ExportDialog";
            public const String ExecuteService = "ExecuteService";
            public const String TerminateService = "TerminateService";
            public const String Cancel = "Cancel";
            public const String Exit = "Exit";
        }
    }
}

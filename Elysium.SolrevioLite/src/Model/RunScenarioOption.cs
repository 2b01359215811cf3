/*
 * Carries the inputs for one scenario run. Every constructor parameter is optional, defaulting to
 * null or false, so callers can name only the arguments they need. All properties stay settable
 * afterwards.
 */
using System.Collections.Generic;

namespace Elysium.SolrevioLite.Model
{
    public class RunScenarioOption
    {
        /// <summary>
        /// Parameter order differs from property order, since additionalArgument comes before
        /// outputDir, so positional callers must follow this list rather than the property list.
        /// </summary>
        public RunScenarioOption(string inputFilePath = null, string secondInputFilePath = null, string scenarioPath = null, string scenarioParameterSet = null, string scenarioLabel = null,
                string additionalArgument = null, string outputDir = null, string outputFilePath = null, Dictionary<string, string> additionalJsonData = null,
                bool hidePresetValues = false, string workingDirectory = null, string inputFileCadIds = null, string outputFileCadIds = null)
        {
            InputFilePath = inputFilePath;
            SecondInputFilePath = secondInputFilePath;
            ScenarioPath = scenarioPath;
            ScenarioParameterSet = scenarioParameterSet;
            ScenarioLabel = scenarioLabel;
            OutputDirectory = outputDir;
            OutputFilePath = outputFilePath;
            AdditionalArgument = additionalArgument;
            AdditionalJsonData = additionalJsonData;
            HidePresetValues = hidePresetValues;
            WorkingDirectory = workingDirectory;
            // Comma-separated CAD id text becomes an array with no trimming. "a,b" gives two
            // entries, "a, b" keeps the space in " b", an empty string gives one empty entry, and
            // null stays null.
            InputFileCadIds = inputFileCadIds?.Split(',');
            OutputFileCadIds = outputFileCadIds?.Split(',');
        }

        public string InputFilePath { get; set; }
        public string SecondInputFilePath { get; set; }
        public string ScenarioPath { get; set; }
        public string ScenarioParameterSet { get; set; }
        public string ScenarioLabel { get; set; }
        public string OutputDirectory { get; set; }
        public string OutputFilePath { get; set; }
        public string AdditionalArgument { get; set; }
        /// <summary>
        /// The caller's dictionary reference is stored as is, so later changes the caller makes to
        /// that dictionary are seen through this property.
        /// </summary>
        public Dictionary<string, string> AdditionalJsonData { get; set; }
        public bool HidePresetValues { get; set; }
        public string WorkingDirectory { get; set; }
        public string[] InputFileCadIds { get; set; }
        public string[] OutputFileCadIds { get; set; }
    }
}

/*
 * Base class for view models that open an output result. It holds the preference, logger and
 * output file path given at construction. It declares Start, which subclasses implement to launch
 * the result, or in dry run to fill _openResultCommandForDebug instead.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using log4net;
using System.Collections.Generic;

namespace Elysium.SolrevioLite.ViewModel.OutputResult
{
    public abstract class OutputResultBaseViewModel : ViewModelBase
    {
        protected readonly Preference _preference;
        protected readonly ILog _logger;
        protected string? _outputFilePath;
        /// <summary>
        /// Null until a subclass's dry-run Start stores the command it would have run.
        /// </summary>
        protected string? _openResultCommandForDebug;
        public abstract bool Start(string filePath, string workingDirectory, Dictionary<string, string> additionalJsonData, bool dryRunForDebug = false);
        public OutputResultBaseViewModel(Preference preference, ILog logger, string? outputFilePath) {
            _preference = preference;
            _logger = logger;
            _outputFilePath = outputFilePath;
        }

        public string? OutputFilePath { get { return _outputFilePath; } }
    }
}

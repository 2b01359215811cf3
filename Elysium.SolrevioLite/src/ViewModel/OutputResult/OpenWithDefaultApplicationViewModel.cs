/*
 * Opens a result file with the system's handler by starting a process whose file name is the file
 * path itself.
 */
using Elysium.SolrevioLite.Model;
using log4net;
using System.Collections.Generic;
using System.Diagnostics;

namespace Elysium.SolrevioLite.ViewModel.OutputResult
{
    public class OpenWithDefaultApplicationViewModel : OutputResultBaseViewModel
    {
        public OpenWithDefaultApplicationViewModel(Preference preference, ILog logger, string outputFilePath) : base(preference, logger, outputFilePath) { }

        public override bool Start(string filePath, string workingDirectory, Dictionary<string, string> additionalJsonData, bool dryRunForDebug = false)
        {
            // Dry run only records the path as the debug command and returns true without starting
            // anything.
            if (dryRunForDebug)
            {
                _openResultCommandForDebug = filePath;
                return true;
            }

            // Nothing here catches exceptions, so any failure from Start reaches the caller.
            // Otherwise the method returns true.
            Process process = new Process();
            process.StartInfo.FileName = filePath;
            process.Start();
            process.Dispose();

            return true;
        }
    }
}

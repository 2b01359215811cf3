/*
 * Shows or silently fills the translation option dialog for one conversion pair, from FromCadId to
 * ToCadId, then saves the resulting files. Optional input and output file view models are built
 * only for the file paths given. The options load when the window renders, or at once in UI-less
 * mode. Accepted or UI-less runs save the option file, the translation configuration and the
 * UI-less configuration. The exit codes are 1 for missing CAD ids, 2 and 3 for missing file CAD
 * ids, 9 for a closed dialog and 999 for any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Solrevio.Model;
using Solrevio.Model.AdcSetting;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.View;
using Elysium.SolrevioLite.ViewModel;
using FileType = Elysium.SolrevioLite.Model.FileType;
using OptionViewModel = Elysium.SolrevioLite.ViewModel.OptionViewModel;

namespace Elysium.SolrevioProc.Model
{
    internal class TranslationOptionCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            var preference = NgxConnector.GetPreference();

            var userInteraction = new UserInteraction();
            var viewModel = new OptionViewModel(userInteraction, preference,
                            OptionViewModel.Modes.ExtraOption);

            // This check runs after the view model is created but before any window exists, so a
            // missing id only logs an error and returns 1.
            if (string.IsNullOrEmpty(Option.FromCadId) || string.IsNullOrEmpty(Option.ToCadId))
            {
                exitcode = 1;
                Logger.Error("/FromCadId or /ToCadId is not specified");
                return;
            }
            var solrevioConfiguration = preference.SolrevioConfiguration;
            // Both lists come from CreateInputFileTypeList and differ only in the CAD id filter:
            // the source CAD for input and the target CAD for output.
            List<FileType> inputFileTypeList = FileType.CreateInputFileTypeList(solrevioConfiguration)
                .FindAll(fileType => fileType.CadId == Option.FromCadId);
            List<FileType> outputFileTypeList = FileType.CreateInputFileTypeList(solrevioConfiguration)
                .FindAll(fileType => fileType.CadId == Option.ToCadId);

            // Without an InputFilePath no input view model is built, and SetToFromCadId receives
            // null.
            var directoryAndFileInputViewModel = !string.IsNullOrEmpty(Option.InputFilePath)
                ? new FileAndFileTypeViewModel(preference.CadConfigurationListList,
                    inputFileTypeList, userInteraction, false,
                    solrevioConfiguration, preference.SolrevioModuleDirectory,
                    null, true, null, true, null)
                : null;

            var directoryAndFileOutputViewModel = !string.IsNullOrEmpty(Option.OutputFilePath)
                ? new FileAndFileTypeViewModel(preference.CadConfigurationListList,
                    outputFileTypeList,
                    userInteraction,
                    true,
                    solrevioConfiguration, preference.SolrevioModuleDirectory, null, true,
                    null, true, null)
                : null;

            viewModel.SetToFromCadId(Option.FromCadId, Option.ToCadId,
                directoryAndFileInputViewModel, directoryAndFileOutputViewModel);

            var window = new OptionWindow {DataContext = viewModel};

            // The handler is kept in a variable so the same delegate can be removed when the
            // dialog closes.
            EventHandler updateBasicHandler = (e, s) =>
            {
                window.GenerateBasicOptions();
            };

            viewModel.RequestClose += (e, s) =>
            {
                viewModel.UpdateViewBasic -= updateBasicHandler.Invoke;
                window.Close();
            };
            
            viewModel.UpdateViewBasic += updateBasicHandler.Invoke;

            // Options load only once the window has rendered. A failure closes the window before
            // showing its message, which leaves IsOk as the view model set it.
            window.ContentRendered += (s, e) =>
            {
                try
                {
                    viewModel.LoadOptionData();

                    viewModel.CadListItems = null;
                }
                catch (Exception ex)
                {
                    window.Close();
                    MessageBox.Show(ex.Message);
                }
            };
            try
            {
                // UI-less mode runs the same two loading steps as ContentRendered, but a failure
                // here reaches the outer catch and yields 999.
                if (Option.UILessMode)
                {

                    viewModel.LoadOptionData();

                    viewModel.CadListItems = null;
                }
                else
                {
                    window.ShowDialog();
                }

                if (Option.UILessMode || viewModel.IsOk)
                {
                    var outputSolrevioParameterPath = Option.OutputSolrevioParameterPath;
                    // Directory.GetParent needs a non-empty path, so the emptiness test must come
                    // first.
                    if (!string.IsNullOrEmpty(outputSolrevioParameterPath) &&
                        Directory.GetParent(outputSolrevioParameterPath).Exists)
                    {
                        viewModel.SaveOptionFile(outputSolrevioParameterPath);
                    }

                    viewModel.SaveTranslationConfigurationFile(Option.FromCadId, Option.ToCadId);

                    var inputFilePath = Option.InputFilePath ?? "";
                    var outputFilePath = Option.OutputFilePath ?? "";
                    // The option file and the translation configuration are already saved by this
                    // point, so exit codes 2 and 3 only skip the UI-less configuration file.
                    if (!string.IsNullOrEmpty(inputFilePath) &&
                        string.IsNullOrEmpty(Option.InputFileCadId))
                    {
                        exitcode = 2;
                        Logger.Error("/InputFileCadId must be specified");
                        return;
                    }

                    if (!string.IsNullOrEmpty(outputFilePath) &&
                        string.IsNullOrEmpty(Option.OutputFileCadId))
                    {
                        exitcode = 3;
                        Logger.Error("/OutputFileCadId must be specified");
                        return;
                    }

                    viewModel.SaveTranslationConfigurationFileForUILessMode(inputFilePath,
                        outputFilePath, Option.FromCadId, Option.ToCadId);
                }
                else
                {
                    // Exit code 9 means the dialog was shown and closed without IsOk being set.
                    exitcode = 9;
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading, showing or saving is shown to the user and gives
                // exit code 999, replacing any earlier code.
                MessageBox.Show(ex.Message);
                exitcode = 999;
            }
        }
    }
}

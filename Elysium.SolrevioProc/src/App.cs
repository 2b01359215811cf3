/*
 * Starts the WPF application as a command-line tool that runs one command and then shuts down. The
 * parsed options can be topped up from a JSON argument file, but values typed on the real command
 * line take priority. The run then either goes to the job scheduler or sets up logging and maps
 * the command name to a command object. Execute gives that object the shared option and logger,
 * runs it, and then deletes the target path list file. The resulting code is stored in
 * Environment.ExitCode before Shutdown.
 */
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioProc.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Elysium.SolrevioProc
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created in the constructor rather than in Initialize, so it is also usable for the
        /// service commands that skip SolrevioProcLogger.Initialize; Execute hands it to every
        /// command.
        /// </summary>
        private readonly ILog _logger;
        public App()
        {
            _logger = log4net.LogManager.GetLogger("SolrevioProc");
        }

        public void Initialize()
        {
            SolrevioProcLogger.Initialize();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Stays 0 when the argument file fails to parse or the command name is unknown,
            // because those paths only show a message.
            var exitcode = 0;
            try
            {
                // コマンドラインをパースする
                var option = CmdLine.CommandLine.Parse<SolrevioProcOption>();
                // The option is passed by ref so values from the file land in the same object the
                // dispatch reads. addedArgList collects the file-only arguments as command-line
                // tokens, which only the scheduler path receives.
                if (!ParseInputArgumentFile(ref option, out var addedArgList))
                {
                    MessageBox.Show($"Failed to parse argument file : \n {option.InputArgumentFilePath}");
                }
                else if (DelegateToJobScheduler.IsEnable(option))
                {
                    // Commands handed to the scheduler run neither the local dispatch nor logging
                    // initialization, and the scheduler's return value becomes the exit code.
                    exitcode = DelegateToJobScheduler.Execute(option, addedArgList);
                }
                else
                {
                    // ExecuteService and TerminateService run without
                    // SolrevioProcLogger.Initialize.
                    if (!IsSkipInitialize(option.Command))
                    {
                        this.Initialize();
                    }
                    // Logs the raw process arguments, so values merged in from the argument file
                    // do not appear here.
                    _logger.DebugFormat("Arguments : {0}", string.Join(" ", System.Environment.GetCommandLineArgs()));
                    // コマンドに応じて実行処理を切り替える
                    switch (option.Command)
                    {
                        case "Convert":
                            exitcode = Execute(new ConvertCommand(), option);
                            break;
                        case "LaunchCad":
                            exitcode = Execute(new LaunchCadCommand(), option);
                            break;
                        case "LaunchApplication":
                            exitcode = Execute(new LaunchApplicationCommand(), option);
                            break;
                        case "BatchConvert":
                            exitcode = Execute(new BatchConvertCommand(), option);
                            break;
                        case "RunScenario":
                            exitcode = Execute(new RunScenarioCommand(), option);
                            break;
                        case "OpenWithCad":
                            exitcode = Execute(new OpenWithCadCommand(), option);
                            break;
                        case "ShowTranslationList":
                            exitcode = Execute(new ShowTranslationListCommand(), option);
                            break;
                        // Both names run the same command class.
                        case "PreferenceSU":
                        case "Preference":
                            exitcode = Execute(new PreferenceCommand(), option);
                            break;
                        case "About":
                            exitcode = Execute(new AboutCommand(), option);
                            break;
                        case "TranslationOption":
                            exitcode = Execute(new TranslationOptionCommand(), option);
                            break;
                        case "ImportDialog":
                            exitcode = Execute(new ImportDialogCommand(), option);
                            break;
                        case "ExportDialog":
                            exitcode = Execute(new ExportDialogCommand(), option);
                            break;
                        case "ExecuteService":
                            exitcode = Execute(new ExecuteServiceCommand(), option);
                            break;
                        case "TerminateService":
                            exitcode = Execute(new TerminateServiceCommand(), option);
                            break;
                        case "Cancel":
                            exitcode = Execute(new CancelCommand(), option);
                            break;
                        case "Exit":
                            exitcode = Execute(new ExitCommand(), option);
                            break;
                        default:
                            MessageBox.Show($"Failed to detect command type : {string.Join(" ", System.Environment.GetCommandLineArgs())}");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Set to 999 for exceptions that escape the dispatch, which keeps them apart from
                // the 99 that Execute returns for failures inside a command.
                exitcode = 999;
                MessageBox.Show(ex.Message);
                _logger.Error(ex);
            }
            // Set before Shutdown so the process ends with this code.
            Environment.ExitCode = exitcode;
            Shutdown();
        }
        /// <summary>
        /// Only these two exact, case-sensitive names skip logger initialization.
        /// </summary>
        private bool IsSkipInitialize(string command)
        {
            if (command == "ExecuteService" ||
                command == "TerminateService")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true with an empty list when no file path is given. Returns false when the file
        /// is missing, when the JSON is rejected, or when any exception occurs, such as a value
        /// that cannot be converted. Properties already set before such an exception keep their new
        /// values.
        /// </summary>
        private bool ParseInputArgumentFile(ref SolrevioProcOption option, out List<string> addedArgList)
        {
            addedArgList = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(option.InputArgumentFilePath))
                {
                    return true;
                }
                if (!System.IO.File.Exists(option.InputArgumentFilePath))
                {
                    return false;
                }
                if (!NgxConnector.ParseArgumentJson(System.IO.File.ReadAllText(option.InputArgumentFilePath), out var addedArgs))
                {
                    return false;
                }
                // Re-reads the actual command line so that any key already present there is
                // skipped. For example, a file key K is ignored when the command line already
                // contains K.
                var argList = CmdLine.CommandLine.Tokenize();
                // オリジナル引数を優先して反映する(入力パラメータファイル上にオリジナル引数が有る場合は無視するため)
                var properties = typeof(SolrevioProcCommandLineParameter).GetProperties();
                foreach (var param in addedArgs)
                {
                    if (argList.Any(item => item.Command == param.Key))
                    {
                        continue;
                    }
                    // Keys that match no property of SolrevioProcCommandLineParameter are skipped
                    // silently.
                    var propInfo = properties.FirstOrDefault(item => item.Name == param.Key);
                    if (propInfo != null)
                    {
                        // Converts the file's value into the property's declared type before
                        // assigning it.
                        var converter = System.ComponentModel.TypeDescriptor.GetConverter(propInfo.PropertyType);
                        var value = converter.ConvertFrom(param.Value);
                        propInfo.SetValue(option, value);
                        // Rebuilds the argument in command-line form. A non-bool property K with
                        // value v gives "/K:v". A bool property gives only "/K", whatever its
                        // value.
                        var argText = $"/{param.Key}";
                        if (propInfo.PropertyType != typeof(bool))
                        {
                            argText += ":" + param.Value;
                        }
                        addedArgList.Add(argText);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Option and Logger must be set before CanExecute, because the command reads them. If
        /// CanExecute returns false, the command is skipped and the exit code stays 0. Any
        /// exception shows its message and yields 99.
        /// </summary>
        private int Execute(SolrevioProcCommand command, SolrevioProcOption option)
        {
            var exitcode = 0;
            try
            {
                command.Option = option;
                command.Logger = this._logger;
                if (command.CanExecute(null))
                {
                    command.Execute(null);
                    // The command reports its result through its exitcode field after Execute
                    // returns.
                    exitcode = command.exitcode;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                exitcode = 99;
            }
            finally
            {
                // Runs after every attempt, whether it succeeded, failed or was skipped, so the
                // target path list file does not outlive the command. A failed delete is only
                // logged as a warning and does not change the exit code.
                if (option.TargetPathList != null && System.IO.File.Exists(option.TargetPathList))
                {
                    try
                    {
                        System.IO.File.Delete(option.TargetPathList);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e);
                    }
                }
            }
            return exitcode;
        }

    }
}

/*
 * Launches a separate scheduler executable as a child process and builds its command line.
 * EnqueueJob picks an input file name from the command, writes the caller's data to that file in
 * the working directory, records its path as the InputFilePath option and hands off to
 * InvokeJobScheduler. Both InvokeJobScheduler overloads wrap their inputs in an Arguments object,
 * whose CreateString yields the quoted argument text. InvokeJobSchedulerImpl gives the child the
 * current environment minus a fixed set of variables, starts it, optionally waits, and disposes
 * the handle.
 */
using CmdLine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// JobScheduler の実行クラス
    /// </summary>
    public class JobScheduler
    {
        /// <summary>
        /// One On Memory Writer Task & One On Memory Reader Taskの進捗更新用入力JSONファイル名
        /// </summary>
        public const string UpdateProgressInputFileName = "progress.json";

        /// <summary>
        /// One On Memory Reader Taskの終了通知用入力JSONファイル名
        /// </summary>
        public const string NotifyOnMemoryReaderTerminationFileName = "on_memory_reader_termination.json";

        /// <summary>
        /// One On Memory Writer Taskの終了通知用入力JSONファイル名
        /// </summary>
        public const string NotifyOnMemoryWriterTerminationFileName = "on_memory_writer_termination.json";

        /// <summary>
        /// JobScheduler exeのパス
        /// </summary>
        private readonly string _jobSchedulerExePath;

        /// <summary>
        /// JobScheduler クラスの新しいインスタンスを初期化 (引数で指定した exe ファイルを利用) します。
        /// </summary>
        /// <param name="jobSchedulerExePath">JobScheduler exe のパス</param>
        public JobScheduler(string jobSchedulerExePath)
        {
            // The path is not checked here; a wrong path only shows up when Process.Start runs.
            _jobSchedulerExePath = jobSchedulerExePath;
        }

        /// <summary>
        /// ジョブの実行を試みます。
        /// </summary>
        /// <param name="workingDirectory">作業ディレクトリ</param>
        /// <param name="command">実行するコマンド</param>
        /// <param name="inputData">入力データ</param>
        /// <param name="additionalArguments">追加の引数</param>
        /// <returns>ジョブの実行に成功時は true。それ以外は false</returns>
        public bool EnqueueJob(string workingDirectory, string command, string inputData, Dictionary<string, string> additionalArguments = null)
        {
            // fileName stays null for any command not matched below, such as SolrevioProcCommand
            // or Start, and then no input file is written and inputData is ignored.
            string fileName = null;
            switch (command)
            {
                case JobSchedulerOption.CommandType.CadToCad:
                    fileName = CadToCadTranslation.InputFileName;
                    break;

                case JobSchedulerOption.CommandType.CadToCadResume:
                    fileName = CadToCadTranslation.RestartInputFileName;
                    break;

                case JobSchedulerOption.CommandType.RunScript:
                    fileName = ScriptExecution.InputFileName;
                    break;

                case JobSchedulerOption.CommandType.RunAtsScenario:
                    fileName = Solrevio.Model.AtsScenarioExecution.InputFileName;
                    break;

                // Both progress commands use progress.json, so two such jobs sharing one working
                // directory write the same file and the later write replaces the earlier one.
                case JobSchedulerOption.CommandType.UpdateOnMemoryReaderProgress:
                    fileName = UpdateProgressInputFileName;
                    break;

                case JobSchedulerOption.CommandType.UpdateOnMemoryWriterProgress:
                    fileName = UpdateProgressInputFileName;
                    break;

                case JobSchedulerOption.CommandType.NotifyOnMemoryReaderTermination:
                    fileName = NotifyOnMemoryReaderTerminationFileName;
                    break;

                case JobSchedulerOption.CommandType.NotifyOnMemoryWriterTermination:
                    fileName = NotifyOnMemoryWriterTerminationFileName;
                    break;
            }

            // The directory is created even when no input file will be written; CreateDirectory
            // also makes any missing parent directories.
            if (!Directory.Exists(workingDirectory))
            {
                Directory.CreateDirectory(workingDirectory);
            }

            // When the caller passes a dictionary, that same instance is used, so the
            // InputFilePath entry added below stays in the caller's dictionary after the call.
            var arguments = additionalArguments ?? new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(fileName))
            {
                string inputFilePath = Path.Combine(workingDirectory, fileName);
                // Any earlier file of that name in the directory is replaced.
                File.WriteAllText(inputFilePath, inputData);
                // The indexer sets or replaces the key, so a caller-supplied InputFilePath is
                // overwritten; CreateOptionString later renders it as a "/InputFilePath:path"
                // switch unless JobSchedulerOption has a bool property of that name.
                arguments["InputFilePath"] = inputFilePath;
            }

            // The started process is not awaited here, because waitForExit keeps its default of
            // false.
            return InvokeJobScheduler(command, arguments);
        }

        /// <summary>
        /// JobScheduler プロセスを起動します。
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="option">起動時のオプション</param>
        /// <param name="waitForExit">起動した JobScheduler プロセスの終了を待つなら True。待たないなら False。</param>
        /// <returns>起動成功時は True。それ以外は False。</returns>
        public bool InvokeJobScheduler(string command, Dictionary<string, string> option = null, bool waitForExit=false)
        {
            // A null option means no option switches follow the /Command: switch.
            return InvokeJobSchedulerImpl(new Arguments(command, option), waitForExit);
        }

        /// <summary>
        /// JobScheduler プロセスを起動します。
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="apCommand">SolrevioProcCommand 時の SolrevioProc 側のコマンド。例 "/Command:SelectTranslationTempDir" など</param>
        /// <param name="apArgs">SolrevioProcCommand 時の SolrevioProc 側の引数</param>
        /// <param name="waitForExit">起動した JobScheduler プロセスの終了を待つなら True。待たないなら False。</param>
        /// <returns>起動成功時は True。それ以外は False。</returns>
        public bool InvokeJobScheduler(string command, string apCommand, string[] apArgs, bool waitForExit=false)
        {
            // The option part stays null here, so the string holds only /Command: plus the
            // converted forwarded arguments.
            return InvokeJobSchedulerImpl(new Arguments(command, apCommand, apArgs), waitForExit);
        }

        /// <summary>
        /// JobScheduler プロセスを起動します。
        /// </summary>
        /// <param name="args">起動時の引数</param>
        /// <param name="waitForExit">起動した JobScheduler プロセスの終了を待つなら True。待たないなら False。</param>
        /// <returns></returns>
        private bool InvokeJobSchedulerImpl(Arguments args, bool waitForExit)
        {
            // UseShellExecute must be false for the EnvironmentVariables edits below to apply to
            // the child process.
            var startInfo = new ProcessStartInfo()
            {
                FileName = _jobSchedulerExePath,
                Arguments = args.CreateString(),
                UseShellExecute = false,
            };

            // Names are lowered once so that the check below matches a variable whatever casing it
            // has in the environment.
            List<string> cadTypeEnvironmentVariable = new[]
            {
                "CATInstallPath",
                "CATDLLPath",
                "CATICPath",
                "CATCommandPath",
                "CATDictionaryPath",
                "CATDocView",
                "CATReffilesPath",
                "CATFontPath",
                "CATGalaxyPath",
                "CATGraphicPath",
                "CATMsgCatalogPath",
                "CATFeatureCatalogPath",
                "CATDefaultCollectionStandard",
                "CATKnowledgePath",
                "CATStartupPath",
                "CATW3ResourcesPath",
                "CATReconcilePath",
                "CATReferenceSettingPath",
                "CATUserSettingPath",
                "CATCollectionStandard",
                "CATTemp",
                "CATMetasearchPath",
                "CATW3PublishPath",
                "CATSharedWorkbookPath",
                "CATErrorLog",
                "CATReport",
                "CATDisciplinePath"
            }.ToList().ConvertAll(x => x.ToLower());

            // startInfo.EnvironmentVariables starts from this process's environment, so removing
            // keys from it strips them only from the child, not from the current process.
            foreach (DictionaryEntry item in Environment.GetEnvironmentVariables())
            {
                string key = item.Key.ToString();

                // Listed names match in any case, while ELY_NGX_PRODUCT_MODE must match exactly;
                // every other variable is inherited unchanged.
                if (cadTypeEnvironmentVariable.Contains(key.ToLower()) || key.Equals("ELY_NGX_PRODUCT_MODE"))
                {
                    startInfo.EnvironmentVariables.Remove(key);
                }
            }

            // A launch failure, such as a missing executable, surfaces as an exception from
            // Process.Start, so the method returns true on every path that returns.
            var process = Process.Start(startInfo);

            if (waitForExit)
            {
                // With waitForExit true the call blocks until the child ends; its exit code is not
                // read.
                process.WaitForExit();
            }
            // Disposing releases only the handle held here; an unawaited child keeps running.
            process.Dispose();

            return true;
        }

        /// <summary>
        /// JobScheduler の引数を取り扱うクラスです。
        /// </summary>
        public class Arguments
        {
            /// <summary>
            /// Job Scheduler 側コマンド
            /// </summary>
            private readonly string _command;

            /// <summary>
            /// CAD to CAD 翻訳コマンドの場合の Job Scheduler 側オプション
            /// </summary>
            private readonly Dictionary<string, string> _option;

            /// <summary>
            /// SolrevioProc コマンドの場合の SolrevioProc 側コマンド
            /// </summary>
            private readonly string _apCommand;

            /// <summary>
            /// SolrevioProc コマンドの場合の SolrevioProc 側引数
            /// </summary>
            private readonly string[] _apArgs;

            /// <summary>
            /// CAD to CAD 翻訳実行の場合に使用するコンストラクタ
            /// </summary>
            /// <param name="command">コマンド</param>
            /// <param name="option">オプション</param>
            public Arguments(string command, Dictionary<string, string> option)
            {
                // _apCommand stays null with this constructor, so CreateString adds no forwarded
                // part.
                _command = command;
                _option = option;
            }

            /// <summary>
            /// 各プロセスへのコマンド転送実行する場合に使用するコンストラクタ
            /// </summary>
            /// <param name="command">Job Scheduler 側コマンド。"SolrevioProcCommand" のいずれか。</param>
            /// <param name="apCommand">SolrevioProc 側コマンド。"/Command:CmdEncodeQuotationMarkFalse"</param>
            /// <param name="apArgs">SolrevioProc 側引数。["/Command:CmdEncodeQuotationMarkFalse"] や ["/Command:SelectTranslationTempDir", @"/TempDirList:C:\temp;C:\test"]</param>
            public Arguments(string command, string apCommand, string[] apArgs)
            {
                // _option stays null with this constructor, so no option switches are emitted.
                _command = command;
                _apCommand = apCommand;
                _apArgs = apArgs;
            }

            /// <summary>
            /// 引数を取り扱うコレクションから引数文字列を作成します。
            /// </summary>
            /// <returns>引数文字列</returns>
            public string CreateString()
            {
                // Each piece is quoted on its own and each one after the first is preceded by a
                // space; for example command CadToCad with option {Identification: abc} gives
                // "/Command:CadToCad" "/Identification:abc".
                var stringBuilder = new System.Text.StringBuilder();

                // The command is quoted too, so a command containing spaces stays a single
                // argument for the child.
                stringBuilder.Append(AddDoubleQuotation("/Command:" + _command));

                if (_option != null)
                {
                    stringBuilder.Append(CreateOptionString());
                }

                // SolrevioProc への処理はTextだけ追加すれば、後はこのJobSchedulerで
                // SolrevioProcが呼ばれ処理される
                if (!string.IsNullOrEmpty(_apCommand))
                {
                    stringBuilder.Append(ConvertSolrevioProcToJobScheduler());
                }

                return stringBuilder.ToString();
            }

            /// <summary>
            /// 引数の文字列を二重引用符で括ります。
            /// </summary>
            /// <param name="arg">引数の文字列</param>
            /// <returns>二重引用符で括られた文字列</returns>
            private string AddDoubleQuotation(string arg)
            {
                // Follows the Windows argument-quoting convention: the counter holds the length of
                // the pending backslash run, which is written unchanged unless a double quote or
                // the closing quote follows it.
                int backslashCounter = 0;

                var sb = new System.Text.StringBuilder();
                sb.Append("\"");
                foreach (char c in arg)
                {
                    if (c == '\\')
                    {
                        backslashCounter++;
                    }
                    else if (c == '"')
                    {
                        // Example: a\"b has one pending backslash before the quote, so two
                        // backslashes and an escaped quote are written, giving "a\\\"b", which
                        // parses back to a\"b.
                        sb.Append(new string('\\', backslashCounter * 2));
                        backslashCounter = 0;
                        sb.Append("\\\"");
                    }
                    else
                    {
                        // Backslashes before any other character are read literally, so the run is
                        // written unchanged; C:\temp keeps its single backslash.
                        if (backslashCounter > 0)
                        {
                            sb.Append(new string('\\', backslashCounter));
                            backslashCounter = 0;
                        }
                        sb.Append(c);
                    }
                }

                // Trailing backslashes are doubled before the closing quote is added, so Windows
                // argument parsing reads them as literal. Example: C:\temp\ gives "C:\temp\\".
                if (backslashCounter > 0)
                {
                    sb.Append(new string('\\', backslashCounter * 2));
                }

                sb.Append("\"");
                return sb.ToString();
            }

            /// <summary>
            /// オプション部分を文字列化します。
            /// </summary>
            /// <returns>オプション部分を文字列化した値</returns>
            private string CreateOptionString()
            {
                var sb = new System.Text.StringBuilder();

                foreach (var keyValue in _option)
                {
                    // The match is an exact, case-sensitive name among JobSchedulerOption's public
                    // properties, inherited ones included; a key with no such property yields
                    // null.
                    var propertyInfo = typeof(JobSchedulerOption).GetProperties().FirstOrDefault(item => item.Name == keyValue.Key);

                    // The null-conditional sends an unmatched key to the key:value branch, the
                    // same as a string-typed property.
                    if (propertyInfo?.PropertyType == typeof(bool))
                    {
                        // A bool property becomes a bare flag only when its value parses as true:
                        // a bool property X with "True" gives "/X", while "False" or text such as
                        // "yes" drops the key entirely.
                        if (bool.TryParse(keyValue.Value, out var boolValue) && boolValue)
                        {
                            sb.Append(" ");
                            sb.Append(AddDoubleQuotation("/" + keyValue.Key));
                        }
                    }
                    else
                    {
                        sb.Append(" ");
                        // Example: {Identification: "a b"} gives "/Identification:a b" inside
                        // quotes, so the space stays within one argument; a null value yields
                        // "/Key:".
                        sb.Append(AddDoubleQuotation("/" + keyValue.Key + ":" + keyValue.Value));
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// SolrevioProc の引数を JobScheduler 引数に変換します。
            /// </summary>
            /// <returns></returns>
            private string ConvertSolrevioProcToJobScheduler()
            {
                // The first element is always skipped, so an array with fewer than two elements
                // contributes nothing, even when _apCommand is set; for example ["/Command:X"]
                // adds no switch.
                if (_apArgs.Length < 2)
                {
                    return "";
                }

                // _apArgs は、下記のような形式
                // /Command:SetTemporarySettings
                // /Command:CmdEncodeQuotationMarkFalse
                // /Command:SelectTranslationTempDir /TempDirList:"C:\temp;C:\test"

                var stringBuilder = new System.Text.StringBuilder();

                // _apArgs[0] は exe 名なので含めない
                for (int index = 1; index < _apArgs.Length; ++index)
                {
                    stringBuilder.Append(" ");

                    // The trimmed and quote-stripped copy is used only for the /Command: test
                    // below.
                    var arg = _apArgs[index].Trim();

                    // Trim('"') removes all leading and trailing quotes in one pass, so the loop
                    // normally exits after a single iteration.
                    while (arg.StartsWith("\"") && arg.EndsWith("\""))
                    {
                        arg = arg.Trim('\"');
                    }

                    // Any element starting with /Command: is replaced by /SolrevioProcCommandType:
                    // with _apCommand, whatever command name that element held.
                    if (arg.StartsWith("/Command:"))
                    {
                        stringBuilder.Append(AddDoubleQuotation("/SolrevioProcCommandType:" + _apCommand));
                    }
                    else
                    {
                        // The original element, untrimmed and with its quotes, is passed on, so
                        // inner quotes are escaped rather than removed:
                        // /TempDirList:"C:\temp;C:\test" becomes
                        // "/TempDirList:\"C:\temp;C:\test\"".
                        stringBuilder.Append(AddDoubleQuotation(_apArgs[index]));
                    }
                }

                return stringBuilder.ToString();
            }
        }
    }
}

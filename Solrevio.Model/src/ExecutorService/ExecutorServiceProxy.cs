/*
 * Starts an external executor service through a batch file, forwards conversion requests to it
 * over an IConnector, and shuts it down. Create prepares an "ExecutorService" log subfolder,
 * normalizes the timeout and calls Start, which launches the batch with the service id,
 * directories and a timestamp as arguments. Convert sends a synchronous request only when the
 * proxy is not terminated, has a connector and sees a live process. Terminate sets the terminated
 * flag first, asks the service to stop without waiting for a reply, waits for the process to exit
 * and, if it is still running, kills it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// 実行処理サービスのプロキシ(クライアント側)
    /// </summary>
    class ExecutorServiceProxy : IExecutorService
    {
        #region 定数
        /// <summary>
        /// 実行処理サービス起動バッチファイル名
        /// </summary>
        private const string _startupFileName = "run_executor_service.bat";

        /// <summary>
        /// 終了タイムアウト既定値
        /// </summary>
        private const int _defaultTerminationTimeoutSec = 1;
        #endregion

        #region プライベートフィールド

        /// <summary>
        /// 実行処理サービスの実行結果確認コネクタ
        /// </summary>
        private readonly IConnector _connector;

        /// <summary>
        /// ruby.exeのプロセス
        /// </summary>
        private Process _process;

        /// <summary>
        /// 一つの変換プロセス識別子(複数のCAD起動中にサービスが一つ起動中の場合などに変換元を特定するため)
        /// </summary>
        private readonly string _serviceId;

        /// <summary>
        /// 起動バッチファイルのパス
        /// </summary>
        private readonly string _batchPath;

        /// <summary>
        /// ログ出力先ディレクトリ
        /// </summary>
        private readonly string _logOutputDir;

        /// <summary>
        /// カスタムコンポーネントディレクトリ
        /// </summary>
        private readonly string _customComponentDir;

        /// <summary>
        /// 補正定義ファイル保存先ディレクトリ
        /// </summary>
        private readonly string _definitionDir;

        /// <summary>
        /// 終了要求時にプロセス終了完了まで待つタイムアウト（ミリ秒)
        /// </summary>
        private readonly int _terminationTimeoutMil;

        /// <summary>
        /// 終了要求済みか
        /// </summary>
        private bool _terminated;

        /// <summary>
        /// プロセスは起動中か
        /// </summary>
        private bool IsProcessAlive
        {
            get
            {
                // _process is null before a launch and when the batch file was missing. HasExited
                // covers a process that was launched and has since ended.
                return (null != _process) && (!_process.HasExited);
            }
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// プロキシ生成
        /// </summary>
        /// <param name="connector">実行処理サービスの実行結果確認コネクタ</param>
        /// <param name="process">rubyプロセス</param>
        /// <param name="serviceId">サービス識別子(複数のCAD起動中にサービスが一つ起動中の場合などに変換元を特定するため)</param>
        /// <param name="batchPath">起動バッチファイルのパス</param>
        /// <param name="logOutputDir">ログ出力先ディレクトリ</param>
        /// <param name="customComponentDir">カスタムコンポーネントディレクトリ</param>
        /// <param name="definitionDir">補正定義ファイル保存先ディレクトリ</param>
        /// <param name="terminationTimeoutSec">終了要求時にプロセス終了完了まで待つタイムアウト（秒)</param>
        private ExecutorServiceProxy(IConnector connector, Process process, string serviceId, string batchPath, string logOutputDir, string customComponentDir,
                                     string definitionDir, int terminationTimeoutSec)
        {
            _connector            = connector;
            _process              = process;
            _serviceId            = serviceId;
            _batchPath            = batchPath;
            _logOutputDir         = logOutputDir;
            _customComponentDir   = customComponentDir;
            _definitionDir        = definitionDir;
            // Converted once here for Process.WaitForExit. For example, the default of 1 second
            // becomes 1000 ms, and 0 seconds gives a zero wait, so Terminate checks once and then
            // kills.
            _terminationTimeoutMil = terminationTimeoutSec * 1000;
            _terminated           = false;
        }
        #endregion

        #region ファクトリメソッド
        /// <summary>
        /// プロキシ生成+実行処理サービス起動プロセスの生成
        /// </summary>
        /// <param name="connector">実行処理サービスの実行結果確認コネクタ</param>
        /// <param name="serviceId">実行処理サービス識別子</param>
        /// <param name="binDir">binディレクトリ</param>
        /// <param name="logOutputDir">ログ出力先ディレクトリ</param>
        /// <param name="customComponentDir">カスタムコンポーネントディレクトリ</param>
        /// <param name="definitionDir">補正定義ファイル保存先ディレクトリ</param>
        /// <param name="terminationTimeoutSec">終了要求時にプロセス終了完了まで待つタイムアウト（秒指定、マイナスでデフォルト値設定)</param>
        /// <returns>ExecutorServiceProxyのインスタンス、起動成功時はnull以外（<see cref="IsProcessAlive"/>でTrueが取得）</returns>
        internal static ExecutorServiceProxy Create(IConnector connector, string serviceId, string binDir, string logOutputDir, string customComponentDir,
                                                    string definitionDir, int terminationTimeoutSec)
        {
            // An empty path makes Start return false, so the proxy is still created, but it has no
            // process.
            string batchPath = "";
            if (!string.IsNullOrEmpty(binDir))
            {
                batchPath = Path.Combine(binDir, _startupFileName);      
            }

            // Service logs go into their own subfolder, and Directory.CreateDirectory also creates
            // any missing parent folders.
            string serviceLogOutputDir = Path.Combine(logOutputDir, "ExecutorService");
            if (!Directory.Exists(serviceLogOutputDir))
            {
                Directory.CreateDirectory(serviceLogOutputDir);
            }

            // Only negative values fall back to 1 second; zero is kept as given.
            if (0 > terminationTimeoutSec) terminationTimeoutSec = _defaultTerminationTimeoutSec;

            // The process is passed as null so that Start performs the first launch.
            ExecutorServiceProxy proxy = new ExecutorServiceProxy(connector, null, serviceId, batchPath, serviceLogOutputDir, customComponentDir, definitionDir, terminationTimeoutSec);
            // The result of Start is ignored, so Create never returns null. A failed launch shows
            // up later, when Convert reports that the process does not exist.
            proxy.Start();
            return proxy;
        }
        #endregion

        #region プライベートメソッド
        
        /// <summary>
        /// 実行処理サービス起動プロセスの生成を起動する。<see cref="Create"/>でも起動している。
        /// </summary>
        /// <returns>起動中はtrue、そうではない場合はfalse(<see cref="IsProcessAlive"/>でも取得可能)</returns>
        private bool Start()
        {
            // Calling Start again while the process runs does nothing and returns true.
            if (IsProcessAlive)   return true;
            if (string.IsNullOrEmpty(_batchPath) || !File.Exists(_batchPath))  return false;
            ProcessStartInfo rubyProcessInfo = new ProcessStartInfo
            {
                FileName        = _batchPath,       //実行可能なファイルを示す
                Arguments       = CreateArguments(),//起動プロセスの引数 
                CreateNoWindow  = true,             //バッチファイル(cmd.exe)を実行するコンソールの新規ウィンドウを作らない
                UseShellExecute = false             //コマンドの実行前にシェル(コマンド)を使用するならtrue
            };

            // The process is kept so that IsProcessAlive, the exit wait and taskkill in Terminate
            // all refer to this process and its id.
            _process = Process.Start(rubyProcessInfo);

            // Reports whether the process is alive at this moment, so a batch that exits
            // immediately yields false.
            return IsProcessAlive;
        }

        /// <summary>
        /// 実行処理サービス起動プロセスの引数を生成する
        /// </summary>
        /// <returns>実行処理サービス起動プロセスの引数</returns>
        private string CreateArguments()
        {
            // A 17-digit stamp down to the millisecond, used both as an argument and in the log
            // file name, so a run's log can be matched to its launch.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // 標準出力、標準エラー出力をログファイルに出力する
            string logPath = Path.Combine(_logOutputDir, timestamp + "_run.log");
            // The arguments are, in order: service id, log folder, timestamp, custom component
            // folder and definition folder. The folders are quoted so that spaces survive, while
            // the id and the stamp are not quoted. The trailing redirections append standard
            // output and standard error to the same log file.
            return $"{_serviceId} \"{_logOutputDir}\" {timestamp} \"{_customComponentDir}\" \"{_definitionDir}\" 1>>\"{logPath}\" 2>>&1";
        }

        #endregion

        #region パブリックメソッド

        /// <summary>
        /// インスタンスのコマンド変換依頼、結果待ち受け処理
        /// </summary>
        /// <param name="command">コマンド - ComponentLib.Command<see cref="ComponentLib.Command"/></param>
        /// <param name="inputFilePath">インポートファイルパス</param>
        /// <param name="message">エラーメッセージが返る</param>
        /// <returns>TRUE:成功、FALSE:失敗</returns>
        public bool Convert(string command, string inputFilePath, out string message)
        {
            // Early false returns leave the message empty. Only a dead process produces
            // explanatory text.
            message = "";

            // After Terminate, every Convert call fails, even if the process is still alive.
            if (_terminated) return false;
            if (null == _connector) return false;

            if (!IsProcessAlive)
            {
                message = Properties.Resource.MessageRubyProcessDoesNotExist;
                return false;
            }
            
            // Whatever the connector returns as its response is passed back as message, on success
            // and on failure alike.
            return _connector.Sync(ExecutorServiceRequest.ConvertRequest(command, inputFilePath), out message);
        }

        /// <summary>
        /// 実行処理サービス起動プロセスを終了要求する（念のためプロセスの終了待ちもする）
        /// </summary>
        /// <returns>true : 終了コマンド送信成功＋プロセス終了、false : 終了＋プロセス終了確認に失敗</returns>
        public bool Terminate()
        {
            // Set before any check, so even a failed shutdown blocks later conversions.
            _terminated = true;
            // A process that has already exited, or was never started, counts as successfully
            // terminated.
            if (!IsProcessAlive)  return true;

            bool terminated = false;
            // If the connector is missing or the stop request cannot be sent, the wait is skipped
            // and forced termination follows.
            if (null != _connector && _connector.Async(ExecutorServiceRequest.TerminateRequest()))
            {
                // WaitForExit returns false when the timeout expires, which leads to the kill
                // steps below.
                terminated = _process.WaitForExit(_terminationTimeoutMil);
            }

            if (!terminated)
            {
                // Any failure here is swallowed so that Kill below is still tried.
                try
                {
                    // Kill below ends only the batch file's cmd.exe, not the service it started, so
                    // under Windows taskkill ends the whole tree first, while cmd.exe still links it.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        using (Process taskkill = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), $"/F /T /PID {_process.Id}") { CreateNoWindow = true, UseShellExecute = false }))
                        {
                            // Waits with no time limit for taskkill itself to finish.
                            taskkill.WaitForExit();
                        }
                    }
                }
                catch
                {
                }
                try                
                {
                    // Also the only forced stop on platforms other than Windows; any exception is
                    // ignored.
                    _process.Kill();
                }
                catch
                {
                }
            }

            // The result is the process state at return, not whether the stop request was
            // delivered.
            return !IsProcessAlive;
        }
        #endregion
    }
}

/*
 * Sends text requests to a named pipe server on the local machine, opening one connection per
 * request and optionally reading a reply. Create returns null for an empty pipe name and replaces
 * a negative timeout with 60 seconds. Sync and Async both go through Send, which checks that the
 * pipe is listed, then connects, writes, flushes and waits for the pipe to drain. In the
 * synchronous case the reply is read to the end of the stream, and only the exact text "Succeeded"
 * counts as success; any other reply is returned as the response together with false.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// 名前付きパイプでのやり取りを提供
    /// </summary>
    public class NamedPipeConnector : IConnector
    {
        #region 定数
        /// <summary>
        /// 名前付きパイプへの接続タイムアウト既定値
        /// </summary>
        private const int _defaultConnectionTimeoutSec = 60;

        #endregion

        #region プライベートフィールド

        /// <summary>
        /// 名前付きパイプ名
        /// </summary>
        private readonly string  _pipeName;

        /// <summary>
        /// 名前付きパイプへの接続タイムアウト(ミリ秒)
        /// </summary>
        private readonly int _connectionTimeoutMil;

        #endregion

        #region コンストラクタ
        private NamedPipeConnector(string name, int connectionTimeoutSec)
        {
            _pipeName             = name;
            // Converted here to milliseconds for Connect; for example, the default of 60 seconds
            // becomes 60000.
            _connectionTimeoutMil = connectionTimeoutSec * 1000;
        }
        #endregion

        #region ファクトリメソッド

        /// <summary>
        /// 生成
        /// </summary>
        /// <param name="name">名前付きパイプ名</param>
        /// <param name="connectionTimeoutSec">名前付きパイプへの接続タイムアウト(秒)</param>
        /// <returns></returns>
        public static NamedPipeConnector Create(string name, int connectionTimeoutSec)
        {
            // With a null connector, ExecutorServiceProxy.Convert returns false and Terminate
            // skips the stop request.
            if (string.IsNullOrEmpty(name)) return null;
            if (0 > connectionTimeoutSec) connectionTimeoutSec = _defaultConnectionTimeoutSec;
            return new NamedPipeConnector(name, connectionTimeoutSec);
        }
        #endregion

        #region プライベートメソッド

        /// <summary>
        /// 名前付きパイプの存在チェックをする
        /// </summary>
        /// <param name="errorMessage">失敗時にはエラーメッセージがセットされる</param>
        /// <returns>true:存在する、false:存在しない</returns>
        private bool PipeExists(out string errorMessage)
        {
            errorMessage = null;

            try
            {
                // Pipe names are listed as paths under \\.\pipe\ and compared by exact,
                // case-sensitive string equality.
                return Directory.GetFiles( @"\\.\pipe\" ).Any( x => @"\\.\pipe\" + _pipeName == x );
            }
            catch (Exception ex)
            {
                errorMessage = "Error checking pipe : " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 実行依頼を送信する
        /// </summary>
        /// <param name="request">実行依頼情報</param>
        /// <param name="sync">動作同期指定(true：完了まで待つ。false:完了を待たない）</param>
        /// <param name="response">成功時は動作同期指定時の完了結果情報、失敗時はエラーメッセージがセットされる</param>
        /// <returns>true:成功、false:失敗</returns>
        private bool Send(string request, bool sync, out string response)
        {
            if (!PipeExists(out response))
            {
                // A null errorMessage means the listing succeeded but had no such pipe; otherwise
                // the exception text is kept.
                if (string.IsNullOrEmpty(response))
                {
                    response = Properties.Resource.MessagePipeDoesNotExist;
                }
                return false;
            }

            response = "";

            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            StreamWriter writer = new StreamWriter(pipeClient);
            try
            {
                // Connect throws when the timeout expires, and the catch below turns that into the
                // response text.
                pipeClient.Connect(_connectionTimeoutMil);
                writer.Write(request);
                writer.Flush();
                // Blocks until the server has read all written bytes before reading the reply or
                // closing.
                pipeClient.WaitForPipeDrain();
                if (sync)
                {
                    var reader = new StreamReader(pipeClient);
                    // ReadToEnd returns only when the server closes its end, so the server must
                    // close after replying.
                    response = reader.ReadToEnd();
                    if (response == "Succeeded")
                    {
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                response = ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit path, including the returns from inside the synchronous
                // branch.
                pipeClient?.Close();
            }

            // Reached only in asynchronous mode: true means the request was written and drained,
            // not that it was processed.
            return true;
        }
        #endregion

        #region パブリックメソッド

        /// <summary>
        /// 実行依頼を送信し、処理の完了を待って結果を返す
        /// </summary>
        /// <param name="request">実行前確認依頼を示す文字列</param>
        /// <param name="response">出力解析結果を示す文字列</param>
        /// <returns>true : 成功、false : 失敗</returns>
        public bool Sync(string request, out string response)
        {
            return Send(request, true, out response);
        }

        /// <summary>
        /// 実行依頼を送信し、結果を待たずに終了する
        /// </summary>
        /// <param name="request">実行依頼を示す文字列</param>
        /// <returns>true : 依頼送信成功、false : 依頼送信失敗</returns>
        public bool Async(string request)
        {
            string response;
            // The error text is discarded; the caller of Async sees only the boolean.
            return Send(request, false, out response);
        }
        #endregion
    }
}

namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// 実行処理サービスへの依頼文字列
    /// </summary>
    /// <remarks>
    /// The client writes a request without a terminator and waits until the service has read it,
    /// so each request is one line that ends with a line feed: its name, then its arguments
    /// separated by tabs. Windows paths and command names hold no tab or line break.
    /// </remarks>
    public static class ExecutorServiceRequest
    {
        /// <summary>
        /// 変換依頼名
        /// </summary>
        private const string _convert = "Convert";

        /// <summary>
        /// 終了依頼名
        /// </summary>
        private const string _terminate = "Terminate";

        /// <summary>
        /// コマンド変換依頼
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="inputFilePath">インポートファイルパス</param>
        /// <returns>依頼文字列</returns>
        public static string ConvertRequest(string command, string inputFilePath)
        {
            return $"{_convert}\t{command}\t{inputFilePath}\n";
        }

        /// <summary>
        /// 終了依頼
        /// </summary>
        /// <returns>依頼文字列</returns>
        public static string TerminateRequest()
        {
            return $"{_terminate}\n";
        }
    }
}

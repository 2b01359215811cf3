/*
 * Holds the process-wide executor service behind a single static instance. Initialize builds a
 * named-pipe connector and gives it to a proxy, which becomes the ExecutorService; until then
 * ExecutorService is null.
 */
namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// 実行処理サービスの生成と保持(プロセスに一つ)
    /// </summary>
    public class ExecutorServiceFactory
    {
        /// <summary>
        /// 唯一のインスタンス
        /// </summary>
        public static ExecutorServiceFactory Instance { get; } = new ExecutorServiceFactory();

        /// <summary>
        /// 実行処理サービス(<see cref="Initialize"/>までnull)
        /// </summary>
        public IExecutorService ExecutorService { get; private set; }

        /// <summary>
        /// A private constructor leaves Instance as the only object of this class.
        /// </summary>
        private ExecutorServiceFactory()
        {
        }

        /// <summary>
        /// 名前付きパイプのコネクタとプロキシを生成し、実行処理サービスを起動する
        /// </summary>
        /// <param name="serviceName">サービス識別子(名前付きパイプ名)</param>
        /// <param name="executableDirectory">起動バッチファイルのあるbinディレクトリ</param>
        /// <param name="logDirectory">ログ出力先ディレクトリ</param>
        /// <param name="customComponentDirectory">カスタムコンポーネントディレクトリ</param>
        /// <param name="definitionDirectory">補正定義ファイル保存先ディレクトリ</param>
        /// <param name="serverConnectTimeout">名前付きパイプへの接続タイムアウト(秒)</param>
        /// <param name="forceTimeout">終了要求時にプロセス終了完了まで待つタイムアウト(秒)</param>
        public void Initialize(string serviceName, string executableDirectory, string logDirectory, string customComponentDirectory,
                               string definitionDirectory, int serverConnectTimeout, int forceTimeout)
        {
            // The connector is created first because the proxy is built around it; the connect
            // timeout is given in seconds.
            IConnector connector = NamedPipeConnector.Create(serviceName, serverConnectTimeout);
            // Calling Initialize again replaces the ExecutorService reference with a new proxy.
            ExecutorService = ExecutorServiceProxy.Create(connector, serviceName, executableDirectory, logDirectory, customComponentDirectory,
                                                          definitionDirectory, forceTimeout);
        }
    }
}

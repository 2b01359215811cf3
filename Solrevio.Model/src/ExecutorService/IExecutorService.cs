namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// The client side of the conversion service. Once Terminate has been called, Convert returns
    /// false.
    /// </summary>
    public interface IExecutorService
    {
        /// <summary>
        /// インスタンスのコマンド変換依頼、結果待ち受け処理
        /// </summary>
        /// <param name="command">コマンド - ComponentLib.Command<see cref="ComponentLib.Command"/></param>
        /// <param name="inputFilePath">インポートファイルパス</param>
        /// <param name="message">エラーメッセージが返る</param>
        /// <returns>TRUE:成功、FALSE:失敗</returns>
        bool Convert(string command, string inputFilePath, out string message);

        /// <summary>
        /// 実行処理サービス起動プロセスを終了要求する（念のためプロセスの終了待ちもする）
        /// </summary>
        /// <returns>true : 終了コマンド送信成功＋プロセス終了、false : 終了＋プロセス終了確認に失敗</returns>
        bool Terminate();
    }
}

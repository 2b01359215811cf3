namespace Solrevio.Model.ExecutorService
{
    /// <summary>
    /// 名前付きパイプでのやり取りを提供
    /// </summary>
    public interface IConnector
    {
        /// <summary>
        /// 実行依頼を送信し、処理の完了を待って結果を返す
        /// </summary>
        /// <param name="request">実行前確認依頼を示す文字列</param>
        /// <param name="response">出力解析結果を示す文字列</param>
        /// <returns>true : 成功、false : 失敗</returns>
        bool Sync(string request, out string response);

        /// <summary>
        /// 実行依頼を送信し、結果を待たずに終了する
        /// </summary>
        /// <param name="request">実行依頼を示す文字列</param>
        /// <returns>true : 依頼送信成功、false : 依頼送信失敗</returns>
        bool Async(string request);
    }
}

using System;

namespace Solrevio.Model
{
    /// <summary>
    /// 変換ジョブ
    /// </summary>
    public static class Job
    {
        /// <summary>
        /// 新しいセッションID (作業フォルダー名に使う)
        /// </summary>
        public static string GenerateSessionId()
        {
            return Guid.NewGuid().ToString();
        }
    }
}

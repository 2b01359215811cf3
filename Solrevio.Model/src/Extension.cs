namespace Solrevio.Model
{
    /// <summary>
    /// 補正用拡張子情報
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// PreEnf補正拡張子
        /// </summary>
        public const string Enf = "enf";
    }
}

using System.Collections.Generic;
using System.Linq;
using Elysium.ComponentLib;

namespace Solrevio.Model
{
    /// <summary>
    /// CAD ID の補助メソッド
    /// </summary>
    public static class CadId
    {
        /// <summary>
        /// CAD ID とシステム名 (SourceSystemName の名前)
        /// </summary>
        private static readonly Dictionary<string, string> CadIdToSystemNameMap = new Dictionary<string, string>
        {
            { "100", SourceSystemName.Enf },
            { "114", SourceSystemName.Nx },
            { "117", SourceSystemName.CatiaV5 },
            { "175", SourceSystemName.Stepbom },
            { "184", SourceSystemName.Jt },
            { "194", SourceSystemName.Plmxml },
        };

        /// <summary>
        /// ヒーリングだけで出力するCAD ID (STEP、IGES)
        /// </summary>
        private static readonly string[] HealingOnlyCadIds = { "198", "199" };

        public static bool IsHealingOnly(string cadId)
        {
            return HealingOnlyCadIds.Contains(cadId);
        }

        /// <summary>
        /// システム名のCAD ID (大文字小文字は区別しない: ImportDialog は "Enf" を渡す)、無ければnull
        /// </summary>
        public static string SystemNameToCadId(SourceSystemName systemName)
        {
            return CadIdToSystemNameMap.FirstOrDefault(pair => string.Equals(pair.Value, systemName?.Name, System.StringComparison.OrdinalIgnoreCase)).Key;
        }

        /// <summary>
        /// CAD IDのシステム名 (バージョンはシステム名に含めない)、無ければnull
        /// </summary>
        public static string CadIdToSystemName(string cadId, string cadVersion)
        {
            return cadId != null && CadIdToSystemNameMap.TryGetValue(cadId, out var systemName) ? systemName : null;
        }
    }
}

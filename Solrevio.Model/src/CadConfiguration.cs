/*
 * Plain data carrying a CAD version, its install folder and component settings.
 */
using System.Collections.Generic;

namespace Solrevio.Model
{
    /// <summary>
    /// 変換コンポーネントに渡すCADの設定 (バージョン、インストールフォルダー、コンポーネントの設定値)
    /// </summary>
    public class CadConfiguration
    {
        public string CadVersion { get; set; }

        public string CadInstallationDirectory { get; set; }

        public Dictionary<string, string> ElybatchConfig { get; set; }
    }
}

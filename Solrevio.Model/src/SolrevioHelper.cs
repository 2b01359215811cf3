using System.IO;

namespace Solrevio.Model
{
    /// <summary>
    /// 定義ファイルの場所を求める補助メソッド
    /// </summary>
    public static class SolrevioHelper
    {
        /// <summary>
        /// 言語別のXMLファイル "{相対パス}_{lang}.xml" を探し、無ければ "{相対パス}_{fallbackLang}.xml" を返す。
        /// 相対パスは baseLocation (ファイルまたはフォルダー) からの相対で、"..\" はそのファイルの
        /// フォルダーを指す。どちらも無いときは lang のパスを返す (呼び出し側が存在を確認する)。
        /// </summary>
        public static string GetAvailableXmlFile(string baseLocation, string relativePathWithoutLang, string lang, string fallbackLang)
        {
            string basePath = Path.GetFullPath(Path.Combine(baseLocation, ToLocalPath(relativePathWithoutLang)));
            string path = $"{basePath}_{lang}.xml";
            if (!File.Exists(path))
            {
                string fallbackPath = $"{basePath}_{fallbackLang}.xml";
                if (File.Exists(fallbackPath))
                {
                    return fallbackPath;
                }
            }
            return path;
        }

        /// <summary>
        /// 定義ファイルに "\" で書かれた相対パスを、この環境の区切り文字にする
        /// </summary>
        internal static string ToLocalPath(string path)
        {
            return path?.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}

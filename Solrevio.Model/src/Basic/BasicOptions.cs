using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Solrevio.Model.Basic
{
    /// <summary>
    /// 基本オプションXML構造
    /// </summary>
    [XmlRoot("BasicOptions")]
    public class BasicOptions
    {
        private static string OptionXmlFile(string cad, string step, string lang)
        {
            // Spaces in the CAD name become underscores in the file name; for example, "Open CAD"
            // becomes BasicOption_Open_CAD.
            return SolrevioHelper.GetAvailableXmlFile(Assembly.GetExecutingAssembly().Location, $@"..\config\{step}\BasicOption_{cad.Replace(' ', '_')}", lang, "en");
        }

        /// <summary>
        /// A process-wide static cache with no locking. Entries are never evicted, so file changes
        /// are not picked up until restart.
        /// </summary>
        private static Dictionary<string, BasicOptions> _basicOptionMap = new Dictionary<string, BasicOptions>();

        /// <summary>
        /// デシリアライズ
        /// </summary>
        /// <param name="cad">CAD名</param>
        /// <param name="step">対応ステップ</param>
        /// <param name="lang">言語名（cadParams.toolLanguage）</param>
        /// <returns>成功時はBasicOptionsのインスタンス、失敗時はnull</returns>
        public static BasicOptions Deserialize(string cad, string step, string lang)
        {
            BasicOptions basicOptions = null;

            // One entry per cad, step and language; the tab keeps, for example, "ab"+"c" and
            // "a"+"bc" apart.
            string cacheKey = cad + "\t" + step + "\t" + lang;
            // Failed or missing loads are not cached, so they are retried on each call.
            if (_basicOptionMap.ContainsKey(cacheKey))
            {
                return _basicOptionMap[cacheKey];
            }

            string path = OptionXmlFile(cad, step, lang);
            try
            {
                // A missing file returns null without any message, unlike BasicOptionCategories.
                if (File.Exists(path))
                {
                    string xmlString = File.ReadAllText(path);
                    XmlSerializer serializer = new XmlSerializer(typeof(BasicOptions));
                    basicOptions = (BasicOptions)serializer.Deserialize(new StringReader(xmlString));
                    // If a parse throws, nothing is added, so only successfully parsed results are
                    // stored.
                    _basicOptionMap.Add(cacheKey,basicOptions);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return basicOptions;
        }

        /// <summary>
        /// 基本設定
        /// </summary>
        [XmlElement("BasicOption")]
        public ObservableCollection<BasicOption> BasicOptionList { get; set; }
    }

    /// <summary>
    /// 基本設定
    /// </summary>
    public class BasicOption
    {
        /// <summary>
        /// 基本設定キー ※アプリで使用する識別キー
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }

        /// <summary>
        /// 値タイプ ※text/integer/float/checkbox/傾向選択(trendSelector:OpenCADのplatformによって変わるタイプ)
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// 設定ラベル ※アプリに表示する内容
        /// </summary>
        [XmlAttribute("label")]
        public string Label { get; set; }

        /// <summary>
        /// cadSupport ※CADの対応オプション（装備無しの場合は空）
        /// </summary>
        [XmlAttribute("cadSupport")]
        public string CadSupport { get; set; }

        /// <summary>
        /// cadパラ参照キー ※cad_params.xmlのキー指定（装備無しの場合は空）
        /// </summary>
        [XmlAttribute("cadParamKey")]
        public string CadParamKey { get; set; }

        /// <summary>
        /// 固定値 ※変更不可の場合は固定値を保持しておく
        /// </summary>
        [XmlAttribute("fixedValue")]
        public string FixedValue { get; set; }
        
        /// <summary>
        /// 依存する基本設定キー ※指定の基本設定値に依存する場合に基本設定のキー文字列を保持（依存しない場合は空）
        /// </summary>
        [XmlAttribute("dependentBasicKey")]
        public string DependentBasicKey { get; set; }

        /// <summary>
        /// 依存する基本設定キーが非活性の場合に制御されるコントロール
        /// </summary>
        [XmlAttribute("parentControl")]
        public string ParentControl { get; set; }

        /// <summary>
        /// マッピング設定
        /// </summary>
        [XmlElement("MappingRule")]
        public MappingRule Rule { get; set; }

        /// <summary>
        /// バインド設定
        /// </summary>
        [XmlElement("ForceBindBasicOptions")]
        public ForceBindBasicOptions ForceBindBasicOptions { get; set; }
    }

    /// <summary>
    /// マッピング設定
    /// </summary>
    public class MappingRule
    {

        [XmlElement("From")]
        public ObservableCollection<From> FromList { get; set; }
       
    }

    /// <summary>
    /// マッピング元
    /// </summary>
    public class From
    {
        /// <summary>
        /// マッピング元の値 ※from なし、それ以外
        /// </summary>
        [XmlAttribute("value")]
        public string Value { get; set; }

        /// <summary>
        /// マッピング先情報
        /// </summary>
        [XmlElement("To")]
        public ObservableCollection<To> ToList { get; set; }
    }

    /// <summary>
    /// マッピング先
    /// </summary>
    public class To
    {
        /// <summary>
        /// マッピング先の制御対象コントロールキー
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }

        /// <summary>
        /// マッピング先の値  ※on/off/その他
        /// </summary>
        [XmlAttribute("value")]
        public string Value { get; set; }
       
    }

    /// <summary>
    /// バインド設定
    /// </summary>
    public class ForceBindBasicOptions
    {
        [XmlElement("ForceBindBasicOption")]
        public ObservableCollection<ForceBindBasicOption> ForceBindBasicOptionList { get; set; }
    }

    /// <summary>
    ///　バインド対象の制御コントロール
    /// </summary>
    public class ForceBindBasicOption
    {
        /// <summary>
        /// 基本設定キー
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }
    }
}

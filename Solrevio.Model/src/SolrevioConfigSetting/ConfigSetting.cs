/*
 * Maps the definition pack's XML settings file onto objects through XmlSerializer: CAD entries
 * with their versions, settings and localized labels, and conversion services with output
 * extensions, settings and nested internal services. Deserialize reads the file from a given
 * folder, or from the folder shipped beside the assembly. It then fills the two XML-ignored
 * properties, that folder and the current UI language. Label and description getters resolve text
 * through LocalizedText.Find, trying the requested language, then English, then a name or key.
 * Most flags are read as strings, while isBasic and isParameter are parsed as booleans.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace Solrevio.Model.SolrevioConfigSetting
{
    /// <summary>
    /// 定義パックの ConfigSetting.xml: CADとサービス (ライタ: CAD→ENF、リーダ: ENF→CAD、オプティマイザ)
    /// </summary>
    [XmlRoot("ConfigSetting")]
    public class ConfigSetting
    {
        /// <summary>
        /// 定義パック内のファイル名
        /// </summary>
        public const string FileName = "ConfigSetting.xml";

        /// <summary>
        /// 定義パックのフォルダーが指定されないときに使う、アセンブリと共に配布されるパック
        /// </summary>
        private const string ShippedDefinitionDirectory = @"..\definition";

        /// <summary>
        /// デシリアライズ。definitionDirectory が空のときはアセンブリと共に配布されたパックを読む。
        /// </summary>
        /// <param name="definitionDirectory">定義パックのフォルダー</param>
        public static ConfigSetting Deserialize(string definitionDirectory)
        {
            if (string.IsNullOrEmpty(definitionDirectory))
            {
                // Location is the assembly file's own path, so the leading .. steps off the file
                // name; for example, C:\app\bin\Solrevio.Model.dll with ..\definition resolves to
                // C:\app\bin\definition.
                definitionDirectory = Path.GetFullPath(Path.Combine(Assembly.GetExecutingAssembly().Location, SolrevioHelper.ToLocalPath(ShippedDefinitionDirectory)));
            }
            // A missing folder or file throws here; no empty setting is returned.
            using (var reader = new StreamReader(Path.Combine(definitionDirectory, FileName)))
            {
                var configSetting = (ConfigSetting)new XmlSerializer(typeof(ConfigSetting)).Deserialize(reader);
                // These two properties are XML-ignored, so they are filled in after
                // deserialization.
                configSetting.DefinitionDirectory = definitionDirectory;
                // Taken from the calling thread's UI culture at load time; for example, a Japanese
                // UI gives "ja".
                configSetting.ApplicationLang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                return configSetting;
            }
        }

        /// <summary>
        /// 定義ファイルの言語 (UIカルチャの2文字の言語名)
        /// </summary>
        [XmlIgnore]
        public string ApplicationLang { get; set; }

        /// <summary>
        /// 読み込んだ定義パックのフォルダー
        /// </summary>
        [XmlIgnore]
        public string DefinitionDirectory { get; set; }

        /// <summary>
        /// The initializer gives an empty list when the element is absent from the XML.
        /// </summary>
        [XmlElement("CadInfoList")]
        public CadInfoList CadInfoList { get; set; } = new CadInfoList();

        [XmlElement("ServiceList")]
        public ServiceList ServiceList { get; set; } = new ServiceList();

        /// <summary>
        /// CAD情報のIDからCAD IDを求める (CAD情報のIDがCAD ID)。無ければnull。
        /// </summary>
        public string FindCadIdByCadInfoId(string cadInfoId)
        {
            // Returns the matched Id itself, so the result equals the argument when a CAD entry
            // has that id (compared case-sensitively) and is null otherwise.
            return CadInfoList.Items.FirstOrDefault(cadInfo => cadInfo.Id == cadInfoId)?.Id;
        }
    }

    /// <summary>
    /// 言語別の文字列
    /// </summary>
    public class LocalizedText
    {
        /// <summary>
        /// Compared exactly with the requested language and with "en" in Find.
        /// </summary>
        [XmlAttribute("lang")]
        public string Lang { get; set; }

        [XmlText]
        public string Text { get; set; }

        /// <summary>
        /// lang の文字列、無ければ "en" の文字列、それも無ければ fallback
        /// </summary>
        internal static string Find(List<LocalizedText> texts, string lang, string fallback)
        {
            // For lang "ja" with only an "en" entry, the English text is returned; with neither,
            // the fallback is returned. A matching "ja" entry whose text is null also gives the
            // fallback, not the English text.
            return (texts.FirstOrDefault(text => text.Lang == lang) ?? texts.FirstOrDefault(text => text.Lang == "en"))?.Text ?? fallback;
        }
    }

    public class CadInfoList
    {
        /// <summary>
        /// XmlElement on a list reads the CadInfo elements directly under CadInfoList, with no
        /// extra wrapper element.
        /// </summary>
        [XmlElement("CadInfo")]
        public List<CadInfo> Items { get; set; } = new List<CadInfo>();
    }

    /// <summary>
    /// CAD情報
    /// </summary>
    public class CadInfo
    {
        /// <summary>
        /// CAD ID
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Also serves as the label when no Label element matches the language or "en".
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 入力拡張子 (ドット無し、カンマ区切り。"*" で終わるものは前方一致)
        /// </summary>
        [XmlAttribute("ext")]
        public string Ext { get; set; }

        /// <summary>
        /// 専用リーダ無しで出力するときのパーツ拡張子
        /// </summary>
        [XmlAttribute("outputPartExtension")]
        public string OutputPartExtension { get; set; }

        /// <summary>
        /// Kept as the raw attribute string; it is not parsed here.
        /// </summary>
        [XmlAttribute("isOnMemoryModeSupported")]
        public string IsOnMemoryModeSupported { get; set; }

        [XmlAttribute("isWriterOnMemoryModeSupported")]
        public string IsWriterOnMemoryModeSupported { get; set; }

        /// <summary>
        /// スタンドアロンアダプタのCAD ID
        /// </summary>
        [XmlAttribute("standaloneCadId")]
        public string StandaloneCadId { get; set; }

        /// <summary>
        /// "1" ならCADのインストールフォルダーの設定が要る
        /// </summary>
        [XmlAttribute("installDirectoryRequired")]
        public string InstallDirectoryRequired { get; set; }

        [XmlElement("Label")]
        public List<LocalizedText> Labels { get; set; } = new List<LocalizedText>();

        /// <summary>
        /// Has no initializer, unlike ConfigList, so it stays null when the CAD entry has no
        /// version list.
        /// </summary>
        [XmlElement("CadVersionList")]
        public CadVersionList CadVersionList { get; set; }

        /// <summary>
        /// Empty when absent, so callers can enumerate it without a null check.
        /// </summary>
        [XmlElement("ConfigList")]
        public ConfigList ConfigList { get; set; } = new ConfigList();

        /// <summary>
        /// Falls back to Name when no label matches the language or "en".
        /// </summary>
        public string GetLabel(string lang)
        {
            return LocalizedText.Find(Labels, lang, Name);
        }
    }

    public class CadVersionList
    {
        [XmlElement("CadVersion")]
        public List<CadVersion> Items { get; set; } = new List<CadVersion>();
    }

    /// <summary>
    /// CADのバージョン
    /// </summary>
    public class CadVersion
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("label")]
        public string Label { get; set; }

        /// <summary>
        /// インストール情報を探すキー (空ならId)
        /// </summary>
        [XmlAttribute("installationKey")]
        public string InstallationKey { get; set; }
    }

    public class ConfigList
    {
        /// <summary>
        /// Config elements sit directly under ConfigList.
        /// </summary>
        [XmlElement("Config")]
        public Collection<Config> Items { get; set; } = new Collection<Config>();
    }

    /// <summary>
    /// CADまたはサービスの設定項目の定義
    /// </summary>
    public class Config
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        /// <summary>
        /// 値の種類 (directory/file/...)
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// 対象 (writer/reader、null なら両方)
        /// </summary>
        [XmlAttribute("target")]
        public string Target { get; set; }

        /// <summary>
        /// Parsed as an XML boolean, so only true, false, 1 or 0 are accepted; other text makes
        /// deserialization of the whole file fail.
        /// </summary>
        [XmlAttribute("isBasic")]
        public bool IsBasic { get; set; }

        /// <summary>
        /// Parsed the same way as IsBasic.
        /// </summary>
        [XmlAttribute("isParameter")]
        public bool IsParameter { get; set; }

        [XmlElement("Description")]
        public List<LocalizedText> Descriptions { get; set; } = new List<LocalizedText>();

        /// <summary>
        /// Falls back to Key when no description matches.
        /// </summary>
        public string GetDescription(string lang)
        {
            return LocalizedText.Find(Descriptions, lang, Key);
        }
    }

    public class ServiceList
    {
        [XmlElement("Service")]
        public List<Service> Items { get; set; } = new List<Service>();
    }

    /// <summary>
    /// 変換サービス
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Matched exactly and case-sensitively against Type, so "Writer" would count as neither
        /// writer nor reader.
        /// </summary>
        public const string Writer = "writer";
        public const string Reader = "reader";

        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// 対応するCAD ID (オプティマイザは空)
        /// </summary>
        [XmlAttribute("cadId")]
        public string CadId { get; set; }

        /// <summary>
        /// writer (CAD→ENF)、reader (ENF→CAD)、それ以外はオプティマイザ
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// 変換コンポーネントの実行ファイル (コンポーネントフォルダーからの相対パス)
        /// </summary>
        [XmlAttribute("module")]
        public string Module { get; set; }

        /// <summary>
        /// パラメータファイルのセクション名
        /// </summary>
        [XmlAttribute("parameterSection")]
        public string ParameterSection { get; set; }

        [XmlAttribute("useSpecifiedExtension")]
        public string UseSpecifiedExtension { get; set; }

        [XmlAttribute("defaultOutputExtension")]
        public string DefaultOutputExtension { get; set; }

        [XmlElement("Label")]
        public List<LocalizedText> Labels { get; set; } = new List<LocalizedText>();

        /// <summary>
        /// Empty when absent from the XML.
        /// </summary>
        [XmlElement("OutputExtensionList")]
        public OutputExtensionList OutputExtensionList { get; set; } = new OutputExtensionList();

        [XmlElement("ConfigList")]
        public ConfigList ConfigList { get; set; } = new ConfigList();

        /// <summary>
        /// 内部サービス (アセンブリ内の別形式のパーツを変換するサービス)
        /// </summary>
        [XmlElement("InternalServiceList")]
        public ServiceList InternalServiceList { get; set; }

        public string GetLabel(string lang)
        {
            // Falls back to Id when no label matches.
            return LocalizedText.Find(Labels, lang, Id);
        }
    }

    public class OutputExtensionList
    {
        [XmlElement("OutputExtension")]
        public List<OutputExtension> Items { get; set; } = new List<OutputExtension>();
    }

    /// <summary>
    /// リーダの出力拡張子 (フラグは "0"/"1")
    /// </summary>
    public class OutputExtension
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// A "0"/"1" string, left unparsed here like the other flags of this type.
        /// </summary>
        [XmlAttribute("isTop")]
        public string IsTop { get; set; }

        [XmlAttribute("isAssemblyDefault")]
        public string IsAssemblyDefault { get; set; }

        [XmlAttribute("isPartDefault")]
        public string IsPartDefault { get; set; }

        [XmlAttribute("extname")]
        public string Extname { get; set; }
    }
}

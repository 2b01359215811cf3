/*
 * Maps the definition pack's per-language ControllerSetting XML onto a tree of classes through
 * XmlSerializer. The tree holds a CAD list, components whose per-CAD types carry parameter
 * definitions and choices, and a table of return codes with messages. Deserialize may fall back to
 * English, while Serialize always writes the file named for the given language, so saving after a
 * fallback creates that language's file. Collection properties start non-null, so an omitted
 * element still yields an empty list; ParamValueList and ValueList have no initializer and can
 * stay null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Solrevio.Model.AdcSetting
{
    /// <summary>
    /// 定義パックの ControllerSetting_{lang}.xml: オプション画面のCAD一覧、コンポーネントごとのパラメータ定義、
    /// 変換コンポーネントの戻り値のメッセージ
    /// </summary>
    [XmlRoot("ControllerSetting")]
    public class ControllerSetting
    {
        /// <summary>
        /// Base name shared by reading and writing; an underscore, the language code and .xml are
        /// appended.
        /// </summary>
        private const string FileNameWithoutLang = "ControllerSetting";

        /// <summary>
        /// デシリアライズ (lang のファイルが無ければ "en")
        /// </summary>
        public static ControllerSetting Deserialize(string lang, string definitionDirectory)
        {
            string path = SolrevioHelper.GetAvailableXmlFile(definitionDirectory, FileNameWithoutLang, lang, "en");
            using (var reader = new StreamReader(path))
            {
                return (ControllerSetting)new XmlSerializer(typeof(ControllerSetting)).Deserialize(reader);
            }
        }

        /// <summary>
        /// シリアライズ (lang のファイルに書く)
        /// </summary>
        public void Serialize(string lang, string definitionDirectory)
        {
            // For example, lang "ja" gives ControllerSetting_ja.xml in the definition directory;
            // an existing file is overwritten.
            using (var writer = new StreamWriter(Path.Combine(definitionDirectory, $"{FileNameWithoutLang}_{lang}.xml")))
            {
                new XmlSerializer(typeof(ControllerSetting)).Serialize(writer, this);
            }
        }

        /// <summary>
        /// CadList and ComponentList are wrapper elements holding repeated children, while
        /// ErrorList uses XmlArray so every Error sits under one ErrorList element.
        /// </summary>
        [XmlElement("CadList")]
        public CadList CadList { get; set; } = new CadList();

        [XmlElement("ComponentList")]
        public ComponentList ComponentList { get; set; } = new ComponentList();

        [XmlArray("ErrorList")]
        [XmlArrayItem("Error")]
        public List<ElybatchError> ErrorList { get; set; } = new List<ElybatchError>();

        /// <summary>
        /// 変換コンポーネントの戻り値のメッセージ (定義が無ければ空文字列)
        /// </summary>
        public string GetErrorMessageFromElybatchRc(int rc)
        {
            // When codes repeat, the first entry wins. An unknown code, or a matching entry
            // without a message attribute, gives an empty string.
            return ErrorList.FirstOrDefault(error => error.Rc == rc)?.Message ?? "";
        }
    }

    /// <summary>
    /// 変換コンポーネントの戻り値とそのメッセージ
    /// </summary>
    public class ElybatchError
    {
        /// <summary>
        /// Read from the rc attribute; a value that is not an integer makes XmlSerializer fail the
        /// whole read.
        /// </summary>
        [XmlAttribute("rc")]
        public int Rc { get; set; }

        [XmlAttribute("message")]
        public string Message { get; set; }
    }

    public class CadList
    {
        /// <summary>
        /// Each Cad element is a direct child of CadList, and the observable collection lets bound
        /// views follow additions and removals.
        /// </summary>
        [XmlElement("Cad")]
        public ObservableCollection<CadListItem> Items { get; set; } = new ObservableCollection<CadListItem>();
    }

    /// <summary>
    /// オプション画面のCAD
    /// </summary>
    public class CadListItem
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 基本オプションのファイル名に使う名前 (空白は "_" になる)
        /// </summary>
        [XmlAttribute("internalName")]
        public string InternalName { get; set; }
    }

    public class ComponentList
    {
        [XmlElement("Component")]
        public List<Component> Components { get; set; } = new List<Component>();
    }

    /// <summary>
    /// 変換ステップ (Key: cad2enf/enf2cad/dek)
    /// </summary>
    public class Component
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("label")]
        public string Label { get; set; }

        [XmlElement("TypeList")]
        public TypeList TypeList { get; set; } = new TypeList();
    }

    public class TypeList
    {
        [XmlElement("Type")]
        public List<ComponentType> Types { get; set; } = new List<ComponentType>();
    }

    /// <summary>
    /// ステップ内のCAD (Key: CAD ID、ComponentName: サービスID) とそのパラメータ
    /// </summary>
    public class ComponentType
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("componentName")]
        public string ComponentName { get; set; }

        [XmlElement("ParamList")]
        public ParamList ParamList { get; set; } = new ParamList();
    }

    public class ParamList
    {
        [XmlElement("Param")]
        public List<Param> Params { get; set; } = new List<Param>();
    }

    /// <summary>
    /// 変換パラメータの定義 (値はすべて文字列、"1" が真)
    /// </summary>
    public class Param
    {
        /// <summary>
        /// Every attribute is kept as a string, so defaults, levels and flags such as showByDefault
        /// are parsed by whatever uses them.
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("category")]
        public string Category { get; set; }

        [XmlAttribute("default")]
        public string Default { get; set; }

        /// <summary>
        /// single_select/multi_select/free_input
        /// </summary>
        [XmlAttribute("inputType")]
        public string InputType { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("level")]
        public string Level { get; set; }

        /// <summary>
        /// 単位換算する量 (空なら換算しない)
        /// </summary>
        [XmlAttribute("quantity")]
        public string Quantity { get; set; }

        [XmlAttribute("showByDefault")]
        public string ShowByDefault { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        /// <summary>
        /// Neither read from nor written to the XML, so it stays null after Deserialize until
        /// something assigns it.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<string> ValueList { get; set; }

        /// <summary>
        /// Null when the Param has no ParamValueList element.
        /// </summary>
        [XmlElement("ParamValueList")]
        public ParamValueList ParamValueList { get; set; }
    }

    public class ParamValueList
    {
        [XmlElement("ParamValue")]
        public ParamValue[] ParamValues { get; set; }
    }

    /// <summary>
    /// パラメータの選択肢
    /// </summary>
    public class ParamValue
    {
        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlAttribute("desc")]
        public string Desc { get; set; }
    }
}

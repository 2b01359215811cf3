/*
 * Loads the category tree of basic settings from a language-specific XML file into these
 * XmlSerializer classes. Deserialize gets the path from SolrevioHelper.GetAvailableXmlFile,
 * passing the language and "en". It reads the file and deserializes the root element. Categories
 * can nest through their own BasicCategoryList and refer to settings only by key, through
 * BasicOptionRefs. Any failure is printed to the console and gives a null result instead of an
 * exception, so callers must check for null.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Solrevio.Model.Basic
{
    /// <summary>
    /// 基本設定分類XML構造
    /// </summary>
    [XmlRoot("BasicOptionCategories")]
    public class BasicOptionCategories
    {
        private static string OptionXmlFile(string lang)
        {
            // The base for the relative "..\config" stem is the location of the executing
            // assembly, not the current working directory.
            return SolrevioHelper.GetAvailableXmlFile(Assembly.GetExecutingAssembly().Location, @"..\config\BasicOption_Category", lang, "en");
        }

        /// <summary>
        /// デシリアライズ
        /// </summary>
        /// <param name="lang">言語名（cadParams.toolLanguage）</param>
        /// <returns>成功時はBasicOptionCategoriesのインスタンス、失敗時はnull</returns>
        public static BasicOptionCategories Deserialize(string lang)
        {
            // Stays null unless deserialization completes, and null is the failure result.
            BasicOptionCategories basicOptionCategories = null;
            
            string path = OptionXmlFile(lang);
            try
            {
                // A missing file is raised as an exception so that it follows the same logged,
                // null-returning path as a parse error.
                if (!File.Exists(path))
                {
                    throw new Exception($"File not exist: {path}");
                }
                string xmlString = File.ReadAllText(path);
                XmlSerializer serializer = new XmlSerializer(typeof(BasicOptionCategories));
                // The file was read whole and closed by File.ReadAllText, so parsing from the
                // StringReader holds no file handle.
                basicOptionCategories = (BasicOptionCategories) serializer.Deserialize(new StringReader(xmlString));
            }
            catch (Exception e)
            {
                // Only the message is printed, and nothing is rethrown.
                Console.WriteLine(e.Message);
            }
            
            return basicOptionCategories;
        }

        /// <summary>
        /// 分類リスト　※これが無いと複数設定することができない
        /// </summary>
        [XmlElement("BasicOptionCategory")]
        public ObservableCollection<BasicOptionCategory> BasicCategoryList { get; set; }
    }

    /// <summary>
    /// 分類
    /// </summary>
    public class BasicOptionCategory
    {
        /// <summary>
        /// 分類キー ※アプリで使用する識別キー
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }
        
        /// <summary>
        /// 分類ラベル ※アプリに表示する内容
        /// </summary>
        [XmlAttribute("label")]
        public string Label { get; set; }

        /// <summary>
        /// 基本設定取得
        /// </summary>
        [XmlElement("BasicOptionRefs")]
        public BasicOptionRefs BasicOptionRefs { get; set; }
        
        /// <summary>
        /// 分類リスト　※これが無いと複数設定することができない
        /// </summary>
        [XmlElement("BasicOptionCategory")]
        public ObservableCollection<BasicOptionCategory> BasicCategoryList { get; set; }

    }

    /// <summary>
    /// 基本設定参照リスト取得
    /// </summary>
    public class BasicOptionRefs
    {
        /// <summary>
        /// Repeated BasicOptionRef elements are collected directly under BasicOptionRefs, with no
        /// extra wrapper element per reference.
        /// </summary>
        [XmlElement("BasicOptionRef")]
        public ObservableCollection<BasicOptionRef> BasicOptionRefList { get; set; }
    }

    /// <summary>
    /// 基本設定参照キー
    /// </summary>
    public class BasicOptionRef
    {
        /// <summary>
        /// 基本設定参照キー
        /// </summary>
        [XmlAttribute("key")]
        public string Key { get; set; }
    }
}

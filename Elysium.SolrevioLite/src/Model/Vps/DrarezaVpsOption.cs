using Newtonsoft.Json;

namespace Elysium.SolrevioLite.Model.Vps
{
    /// <summary>
    /// E-FOLDER\Dispr1\DrarezaVpsOption.json のデータ構造
    /// </summary>
    public class DrarezaVpsOption
    {
        /// <summary>
        /// creo2vpsPre.exe のファイルパス        
        /// 相対パスの場合はDiproModuleディレクトリからの相対パス        
        /// 例 "bin\\creo2vpsPre.exe"        
        /// </summary>
        [JsonProperty("Creo2vpsPreExePath")]
        public string Creo2vpsPreExePath { get; set; }
        /// <summary>
        /// creo2vpsEdit.exe のファイルパス        
        /// 相対パスの場合はDiproModuleディレクトリからの相対パス        
        /// 例 "bin\\creo2vpsEdit.exe"        
        /// </summary>
        [JsonProperty("Creo2vpsEditExePath")]
        public string Creo2vpsEditExePath { get; set; }
        /// <summary>
        /// creo2vpsAfter.exe のファイルパス
        /// 相対パスの場合はDiproModuleディレクトリからの相対パス        
        /// 例 "bin\\creo2vpsAfter.exe"        
        /// </summary>
        [JsonProperty("Creo2vpsAfterExePath")]
        public string Creo2vpsAfterExePath { get; set; }
        /// <summary>
        /// vpsDefault.iniのファイルパス
        /// 相対パスの場合はDiproVpsOption.jsonファイルの存在するディレクトリからの相対パス
        /// 例　"Mold2\\vpsDefault.ini"
        /// </summary>
        [JsonProperty("Creo2vpsDefaultIniPath")]
        public string Creo2vpsDefaultIniPath { get; set; }
        /// <summary>
        /// ED2vpsDefault.iniのファイルパス
        /// 相対パスの場合はDiproVpsOption.jsonファイルの存在するディレクトリからの相対パス
        /// 例　"Mold2\\ED2vpsDefault.ini"
        /// </summary>
        [JsonProperty("CreoED2vpsDefaultIniPath")]
        public string CreoED2vpsDefaultIniPath { get; set; }

        /// <summary>
        /// E-FOLDER\Drareza サブフォルダの相対パス
        /// </summary>
        [JsonProperty("SettingsDirectoryRelativePath")]
        public string SettingsDirectoryRelativePath { get; set; }
    }
}

/*
 * Answers lookups against a loaded definition pack: it finds services by id or by CAD and type,
 * derives CAD ids from services and from file extensions, and checks whether component executables
 * exist. The constructor also loads the controller settings from the same folder and language as
 * the ConfigSetting it is given, so the ConfigSetting must already carry both. Lookups take the
 * first match in definition order and return null when nothing matches. The static path helpers
 * strip a trailing numeric revision suffix before working on extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Solrevio.Model.AdcSetting;
using Solrevio.Model.SolrevioConfigSetting;

namespace Solrevio.Model
{
    /// <summary>
    /// 定義パック (ConfigSetting と ControllerSetting) への問い合わせ
    /// </summary>
    public class SolrevioConfiguration
    {
        public SolrevioConfiguration(ConfigSetting configSetting)
        {
            ConfigSetting = configSetting;
            // Requires DefinitionDirectory and ApplicationLang, which ConfigSetting.Deserialize
            // fills after reading the XML.
            ControllerSetting = ControllerSetting.Deserialize(configSetting.ApplicationLang, configSetting.DefinitionDirectory);
            SolrevioConfigSettingXmlPath = Path.Combine(configSetting.DefinitionDirectory, ConfigSetting.FileName);
        }

        public ConfigSetting ConfigSetting { get; set; }

        public ControllerSetting ControllerSetting { get; set; }

        /// <summary>
        /// 読み込んだ ConfigSetting.xml のパス (変換コンポーネントに渡す)
        /// </summary>
        public string SolrevioConfigSettingXmlPath { get; set; }

        /// <summary>
        /// 定義されたCAD
        /// </summary>
        public IEnumerable<CadInfo> CadList
        {
            get { return ConfigSetting.CadInfoList.Items; }
        }

        private Service FindService(string serviceId)
        {
            // The first service with this id wins if ids repeat; ids are compared
            // case-sensitively.
            return ConfigSetting.ServiceList.Items.FirstOrDefault(service => service.Id == serviceId);
        }

        private Service FindServiceByCadId(string cadId, string type)
        {
            // Used for writers and readers only; for example, ("114", "writer") finds the first
            // service with cadId 114 and type writer.
            return ConfigSetting.ServiceList.Items.FirstOrDefault(service => service.CadId == cadId && service.Type == type);
        }

        /// <summary>
        /// CADのライタ (CAD→ENF) のサービスID、無ければnull
        /// </summary>
        public string FindWriterServiceByCadId(string cadId)
        {
            return FindServiceByCadId(cadId, Service.Writer)?.Id;
        }

        /// <summary>
        /// CADのリーダ (ENF→CAD) のサービスID、無ければnull
        /// </summary>
        public string FindReaderServiceByCadId(string cadId)
        {
            return FindServiceByCadId(cadId, Service.Reader)?.Id;
        }

        /// <summary>
        /// ControllerSetting の cad2enf (isWriter) または enf2cad のコンポーネントにあるCADの定義、無ければnull
        /// </summary>
        public ComponentType FindServiceInControllerSetting(bool isWriter, string cadId)
        {
            string key = isWriter ? "cad2enf" : "enf2cad";
            // Types are gathered from every component with the key, and the first type whose key
            // equals the CAD id is returned.
            return ControllerSetting.ComponentList.Components.Where(component => component.Key == key)
                .SelectMany(component => component.TypeList.Types).FirstOrDefault(type => type.Key == cadId);
        }

        /// <summary>
        /// ライタまたはリーダのサービスのCAD ID。isWriter はライタなら true、リーダなら false、
        /// それ以外のサービスではCAD IDと共に null。
        /// </summary>
        public string FindAdapterCadIdByServiceId(string serviceId, out bool? isWriter)
        {
            // Set before the early return because an out parameter must be assigned on every path.
            isWriter = null;
            var service = FindService(serviceId);
            // Services of any other type, including optimizers, return null with isWriter null.
            if (service == null || (service.Type != Service.Writer && service.Type != Service.Reader))
            {
                return null;
            }
            isWriter = service.Type == Service.Writer;
            return service.CadId;
        }

        /// <summary>
        /// サービスのCAD ID、無ければnull
        /// </summary>
        public string GuessCadIdByServiceId(string serviceId)
        {
            // Same lookup as FindAdapterCadIdByServiceId with the writer flag discarded, so an
            // optimizer service yields null.
            return FindAdapterCadIdByServiceId(serviceId, out _);
        }

        /// <summary>
        /// CADのスタンドアロンアダプタのCAD ID、無ければnull
        /// </summary>
        public string FindStandaloneCadId(string cadId)
        {
            // Null both when the CAD is unknown and when it has no standaloneCadId attribute.
            return CadList.FirstOrDefault(cad => cad.Id == cadId)?.StandaloneCadId;
        }

        /// <summary>
        /// サービスの内部サービス、無ければnull
        /// </summary>
        public ServiceList GetInternalServiceList(string serviceId)
        {
            var internalServiceList = FindService(serviceId)?.InternalServiceList;
            // An empty list is turned into null, so callers only need to test for null.
            return internalServiceList != null && internalServiceList.Items.Any() ? internalServiceList : null;
        }

        /// <summary>
        /// サービスのパラメータファイルのセクション名、無ければnull
        /// </summary>
        public string GetParameterSectionByServiceId(string serviceId)
        {
            return FindService(serviceId)?.ParameterSection;
        }

        /// <summary>
        /// ファイルの拡張子からCAD IDの候補を定義順に求める
        /// </summary>
        public List<string> GuessCadIdListByFile(string filePath)
        {
            // The revision suffix is stripped first; for example, part.prt.3 gives ".prt", and
            // then "prt".
            string extension = GetExtension(filePath).TrimStart('.');
            // A file with no extension gives an empty list. A null Ext is treated as empty, and
            // list entries are compared untrimmed and case-insensitively; for example, with Ext
            // "prt,asm*", the extension "asm1" matches through the prefix rule.
            return CadList.Where(cad => !string.IsNullOrEmpty(extension) && (cad.Ext ?? "").Split(',').Any(ext =>
                    ext.EndsWith("*")
                    ? extension.StartsWith(ext.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : extension.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                .Select(cad => cad.Id).ToList();
        }

        /// <summary>
        /// ファイルの拡張子から推測したCAD ID、無ければnull
        /// </summary>
        public string GuessCadIdByFile(string filePath)
        {
            // First candidate in definition order, or null when the list is empty.
            return GuessCadIdListByFile(filePath).FirstOrDefault();
        }

        /// <summary>
        /// サービスの変換コンポーネントがコンポーネントフォルダーにあるか。フォルダーが空なら見ない (false)。
        /// </summary>
        private static bool IsComponentInstalled(string moduleDirectory, Service service)
        {
            // Returns false without touching the disk when there is no folder or the service is
            // unknown or has no module.
            if (string.IsNullOrEmpty(moduleDirectory) || string.IsNullOrEmpty(service?.Module))
            {
                return false;
            }
            // The module path is relative to the component folder.
            return File.Exists(Path.Combine(moduleDirectory, SolrevioHelper.ToLocalPath(service.Module)));
        }

        public bool IsWriterAdapterComponentInstalled(string moduleDirectory, string cadId)
        {
            return IsComponentInstalled(moduleDirectory, FindServiceByCadId(cadId, Service.Writer));
        }

        public bool IsReaderAdapterComponentInstalled(string moduleDirectory, string cadId)
        {
            return IsComponentInstalled(moduleDirectory, FindServiceByCadId(cadId, Service.Reader));
        }

        /// <summary>
        /// CADのライタかリーダのコンポーネントがあるか (コンポーネントはバージョン共通なので cadVersion は見ない)
        /// </summary>
        public bool IsAdapterComponentInstalled(string moduleDirectory, string cadId, string cadVersion)
        {
            // The reader is checked only when no writer component is found.
            return IsWriterAdapterComponentInstalled(moduleDirectory, cadId) || IsReaderAdapterComponentInstalled(moduleDirectory, cadId);
        }

        public bool IsOptimizerComponentInstalled(string moduleDirectory, string serviceId)
        {
            // Looks the service up by id alone, so it works for any service type, not only
            // optimizers.
            return IsComponentInstalled(moduleDirectory, FindService(serviceId));
        }

        /// <summary>
        /// CADのインストールフォルダーの設定が要るか
        /// </summary>
        public bool IsInstallDirectorySettingRequired(string cadId)
        {
            // Only the exact string "1" counts; an unknown CAD or a missing attribute gives false.
            return CadList.FirstOrDefault(cad => cad.Id == cadId)?.InstallDirectoryRequired == "1";
        }

        /// <summary>
        /// Creoのリビジョン番号 ("part.prt.3" の ".3") を除いたパス
        /// </summary>
        public static string RemoveCreoRevisionNumber(string path)
        {
            // A trailing dot followed by digits is removed only when an extension comes right
            // before it in the same path segment: part.prt.3 becomes part.prt, while file.3 is
            // unchanged.
            return Regex.Replace(path, @"(\.[^.\\/]+)\.\d+$", "$1");
        }

        public static string GetExtension(string path)
        {
            // For example, part.prt.3 gives ".prt" rather than ".3".
            return Path.GetExtension(RemoveCreoRevisionNumber(path));
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            // For example, part.prt.3 gives "part".
            return Path.GetFileNameWithoutExtension(RemoveCreoRevisionNumber(path));
        }

        public static string ChangeExtension(string path, string extension)
        {
            // The revision suffix is dropped before the change, so part.prt.3 with "stp" becomes
            // part.stp.
            return Path.ChangeExtension(RemoveCreoRevisionNumber(path), extension);
        }
    }
}

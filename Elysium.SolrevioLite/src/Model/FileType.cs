/*
 * Builds, from a SolrevioConfiguration, the output and input file type entries shown for each CAD.
 * For output, each CAD takes its extensions from one of four sources: a fixed rule for CAD "100",
 * its own part extension, the extension items of a dedicated reader service, or its
 * comma-separated Ext string. Part and assembly defaults are then filled in and the default
 * extension is moved to the front, and typed reader extensions may split into one entry per Type.
 * Duplicates are dropped, and the result is ordered by CAD name with first-extension entries
 * ahead. For input, each CAD's first Ext value becomes the part extension, and a mapped assembly
 * extension is added. SortExtensionList reorders the instance's own list in place, so it runs only
 * after DefaultExtension is settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solrevio.Model;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// ファイルタイプクラスです
    /// </summary>
    public class FileType
    {
        /// <summary>
        /// 出力拡張子(パーツ)
        /// </summary>
        public string ExtensionForPart { get; set; }

        /// <summary>
        /// 出力拡張子(アセンブリ)
        /// </summary>
        public string ExtensionForAssembly { get; set; }

        /// <summary>
        /// CAD名
        /// </summary>
        public string CadName { get; set; }

        /// <summary>
        /// 表示名
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// CAD ID
        /// </summary>
        public string CadId { get; set; }

        /// <summary>
        /// 出力拡張子リスト
        /// </summary>
        public List<string> ExtensionList { get; set; }

        /// <summary>
        /// 出力ファイル形式リストの先頭のファイルタイプかどうかを判定するフラグです
        /// </summary>
        public bool IsFirstExtension { get; set; }

        /// <summary>
        /// アドオンのデフォルト拡張子
        /// </summary>
        public string DefaultExtension { get; private set; }

        /// <summary>
        /// アドオンにデフォルト拡張子が存在するかどうかのフラグ
        /// </summary>
        public bool HasOutputDefault { get { return !string.IsNullOrEmpty(DefaultExtension); } }

        /// <summary>
        /// Elysiumのデフォルト拡張子を無視するかどうかのフラグ
        /// </summary>
        public bool UseSpecifiedExtension { get; private set; }

        /// <summary>
        /// AdcSettingの出力拡張子の内容を参照して出力ファイルタイプ情報リストを生成するメソッドです
        /// </summary>
        /// <param name="solrevioConfiguration">アドオン設定情報</param>
        /// <returns></returns>
        public static List<FileType> CreateOutputFileTypeList(SolrevioConfiguration solrevioConfiguration)
        {
            // Read once here and used later to turn a reader service id into that service's
            // settings.
            Solrevio.Model.SolrevioConfigSetting.ServiceList serviceList = solrevioConfiguration.ConfigSetting.ServiceList;

            List<FileType> fileTypes = new List<FileType>();
            
            // Each CAD yields zero, one or several entries. IsFirstExtension starts true, so an
            // unsplit entry ranks ahead of its siblings when the result is sorted.
            solrevioConfiguration.CadList.ToList().ForEach(cad =>
            {
                var fileType = new FileType()
                {
                    CadName = cad.Name,
                    DisplayName = cad.Name,
                    CadId = cad.Id,
                    ExtensionList = new List<string>(),
                    IsFirstExtension = true
                
                };

                // Groups listed extension names by their Type, with key "" for untyped items. It
                // is filled only in the reader-service branch, so splitting can only happen there.
                Dictionary<string, List<string>> fileTypeExtensions = new Dictionary<string, List<string>>();

                // 専用ライタでない場合
                if (fileType.CadId == "100")
                {
                    // eCADではEPDM形式で出力する
                    fileType.ExtensionList.Add("enf");
                    fileType.DefaultExtension = "enf";
                }
                else if (!string.IsNullOrEmpty(cad.OutputPartExtension))
                {
                    // A CAD's own OutputPartExtension takes precedence over any service and
                    // becomes the sole list entry. The assembly extension later falls back to it.
                    fileType.ExtensionForPart = cad.OutputPartExtension;
                    fileType.ExtensionList.Add(cad.OutputPartExtension);
                }
                else
                {
                    // With neither the fixed rule nor an own part extension, the CAD's dedicated
                    // reader service settings decide the extensions.
                    string serviceId = solrevioConfiguration.FindReaderServiceByCadId(fileType.CadId);
                    // 専用リーダがある場合
                    if (serviceId != null)
                    {
                        var service = serviceList.Items.FirstOrDefault(srv => srv.Id == serviceId);
                        // 専用リーダの設定がある場合
                        if (service != null)
                        {
                            int value;
                            // The flag is a string: "1" gives true, while "0", an empty value or a
                            // non-numeric value gives false.
                            fileType.UseSpecifiedExtension = int.TryParse(service.UseSpecifiedExtension, out value) && value != 0;
                            // Leading dots are trimmed, so ".stp" compares equal to an item Name
                            // of "stp". A null setting stays null, and then no item matches.
                            string defaultExtension = service.DefaultOutputExtension?.TrimStart('.');

                            foreach (var ext in service.OutputExtensionList.Items.ToList())
                            {
                                // Any IsTop other than "0", including null, puts the item in the
                                // list and in its Type group.
                                if (ext.IsTop != "0")
                                {
                                    fileType.ExtensionList.Add(ext.Name);
                                    string type = ext.Type == null ? "" : ext.Type;
                                    if (!fileTypeExtensions.ContainsKey(type))
                                    {
                                        fileTypeExtensions.Add(type, new List<string>());
                                    }
                                    fileTypeExtensions[type].Add(ext.Name);
                                }
                                // These defaults use Extname rather than Name. When several items
                                // are marked, the last one wins.
                                if (ext.IsAssemblyDefault == "1")
                                {
                                    fileType.ExtensionForAssembly = ext.Extname;
                                }
                                if (ext.IsPartDefault == "1")
                                {
                                    fileType.ExtensionForPart = ext.Extname;
                                }
                                // This check runs for every item, including those with IsTop "0".
                                if (ext.Name == defaultExtension)
                                {
                                    fileType.DefaultExtension = defaultExtension;
                                }

                            }
                        }
                    }
                    // 専用リーダがない場合
                    else if (solrevioConfiguration.FindWriterServiceByCadId(fileType.CadId) == null)
                    {
                        // Used only when the CAD has neither a reader nor a writer service, e.g.
                        // "stp,igs" becomes ["stp","igs"]. With only a writer service, the list
                        // stays empty and no part extension is set, so the CAD gets no entry.
                        fileType.ExtensionList = cad.Ext.Split(',').ToList();
                        fileType.UseSpecifiedExtension = true;
                    }
                }

                if (fileType.ExtensionList != null && fileType.ExtensionList.Any())
                {
                    // Fallbacks: a list of ["stp","igs"] with no marked defaults gives part "stp"
                    // and assembly "stp".
                    if (fileType.ExtensionForPart == null)
                    {
                        fileType.ExtensionForPart = fileType.ExtensionList[0];
                    }
                    if (fileType.ExtensionForAssembly == null)
                    {
                        fileType.ExtensionForAssembly = fileType.ExtensionForPart;
                    }
                    // Sorting before the split fixes ExtensionList[0] as the default. Each split
                    // entry's IsFirstExtension tests its group against that value.
                    fileType.SortExtensionList();

                    if (fileTypeExtensions != null)
                    {
                        // The entry is split only when at least one extension has a named Type. If
                        // all items are untyped, the single combined entry is added.
                        if (fileTypeExtensions.Any(type_map => type_map.Key != ""))
                        {
                            foreach (var type_map in fileTypeExtensions)
                            {
                                var splitFileType = new FileType()
                                {
                                    CadName = cad.Name,
                                    DisplayName = cad.Name + " " + type_map.Key,
                                    CadId = cad.Id,
                                    ExtensionList = type_map.Value,
                                    ExtensionForPart = fileType.ExtensionForPart,
                                    ExtensionForAssembly = fileType.ExtensionForAssembly,
                                    IsFirstExtension = type_map.Value.Exists(ext => ext == fileType.ExtensionList[0]),
                                    UseSpecifiedExtension = fileType.UseSpecifiedExtension
                                };

                                // For CAD "177", the four known Types get localized names based on
                                // the current UI culture ("ja" gives Japanese, anything else
                                // English), and only "Text" ranks first. Any other Type, including
                                // "", is skipped and produces no entry.
                                if (splitFileType.CadId == "177")
                                {
                                    string ui_culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                                    if (type_map.Key == "Text")
                                    {                                        
                                        splitFileType.DisplayName = ui_culture == "ja" ? "アセンブリファイル" : "Assembly file";
                                        splitFileType.IsFirstExtension = true;
                                    }
                                    else if (type_map.Key == "Binary")
                                    {
                                        splitFileType.DisplayName = ui_culture == "ja" ? "アセンブリアーカイブ" : "Assembly archive";
                                        splitFileType.IsFirstExtension = false;
                                    }
                                    else if (type_map.Key == "DMU File")
                                    {
                                        splitFileType.DisplayName = ui_culture == "ja" ? "DMUファイル" : "DMU file"; ;
                                        splitFileType.IsFirstExtension = false;
                                    }
                                    else if (type_map.Key == "DMU Archive")                                        
                                    {
                                        splitFileType.DisplayName = ui_culture == "ja" ? "DMUアーカイブ" : "DMU archive";
                                        splitFileType.IsFirstExtension = false;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }

                                // The inherited part extension is kept only if this group contains
                                // it. For example, a parent part of "stp" with the group
                                // ["igs","iges"] gives "igs". The assembly extension follows the
                                // same rule.
                                if (!splitFileType.ExtensionList.Exists(ext => ext == fileType.ExtensionForPart))
                                {
                                    splitFileType.ExtensionForPart = splitFileType.ExtensionList[0];
                                }
                                if (!splitFileType.ExtensionList.Exists(ext => ext == fileType.ExtensionForAssembly))
                                {
                                    splitFileType.ExtensionForAssembly = splitFileType.ExtensionList[0];
                                }

                                // The default is inherited only when the group contains it.
                                // Otherwise the group's part extension becomes its default, and
                                // the list is then reordered to lead with it.
                                if (fileType.HasOutputDefault || fileType.UseSpecifiedExtension)
                                {
                                    if (splitFileType.ExtensionList.Any(ext => ext == fileType.DefaultExtension))
                                    {
                                        splitFileType.DefaultExtension = fileType.DefaultExtension;
                                    }
                                    else
                                    {
                                        splitFileType.DefaultExtension = splitFileType.ExtensionForPart;
                                    }
                                    splitFileType.SortExtensionList();
                                }

                                fileTypes.Add(splitFileType);
                            }
                        }
                        else
                        {
                            fileTypes.Add(fileType);
                        }
                    }
                    else
                    {
                        fileTypes.Add(fileType);
                    }

                }
                else if (!string.IsNullOrEmpty(fileType.ExtensionForPart))
                {
                    if (string.IsNullOrEmpty(fileType.ExtensionForAssembly))
                    {
                        fileType.ExtensionForAssembly = fileType.ExtensionForPart;
                    }
                    fileTypes.Add(fileType);
                }
            });

            // The first entry wins for each CadId whose lists hold the same items in the same
            // order. ["stp","igs"] and ["igs","stp"] are both kept.
            List<FileType> distinctFileTypes = new List<FileType>();
            foreach (var fileType in fileTypes)
            {
                var found = distinctFileTypes.Find(added => fileType.CadId == added.CadId && fileType.ExtensionList.SequenceEqual(added.ExtensionList));
                if (found == null)
                {
                    distinctFileTypes.Add(fileType);
                }
            }

            // OrderBy is stable, so within one CAD name the entries with IsFirstExtension true
            // come first and the rest keep their insertion order.
            return distinctFileTypes.OrderBy(fileType => fileType.CadName).ThenByDescending(fileType => fileType.IsFirstExtension).ToList();
        }

        /// <summary>
        /// 出力拡張子リストの出力拡張子順を調整する
        /// </summary>
        private void SortExtensionList()
        {
            // Nothing changes when there is no default or the list is empty or null.
            if (!string.IsNullOrEmpty(DefaultExtension) && ExtensionList?.Count > 0)
            {
                if (ExtensionList[0] != DefaultExtension)
                {
                    // Remove drops only the first occurrence. With default "igs",
                    // ["stp","igs","x_t"] becomes ["igs","stp","x_t"]. If the default is absent,
                    // Insert still adds it, so the list grows by one.
                    ExtensionList.Remove(DefaultExtension);
                    ExtensionList.Insert(0, DefaultExtension);
                }
            }
        }

        /// <summary>
        /// AdcSettingの入力拡張子の内容を参照して入力ファイルタイプ情報を生成するメソッドです
        /// </summary>
        /// <param name="solrevioConfiguration"></param>
        /// <returns></returns>
        public static List<FileType> CreateInputFileTypeList(SolrevioConfiguration solrevioConfiguration)
        {
            // Input entries set only DisplayName, CadId, the extension list and the part and
            // assembly extensions. CadName stays null.
            List<FileType> fileTypes = new List<FileType>();

            // CAD拡張子を設定
            solrevioConfiguration.CadList.ToList().ForEach(cad =>
            {
                // ファイルタイプにCAD名を設定
                var fileType = new FileType()
                {
                    DisplayName = cad.Name,
                    CadId = cad.Id
                };

                // CAD拡張子リストを取得
                var extList = cad.Ext.Split(',');

                // 拡張子が存在する
                if (extList.Any())
                {
                    // 拡張子を設定
                    string ext = "." + extList[0];

                    // Only the first value is used, with a dot prefixed. Four known part
                    // extensions map to their assembly counterparts, matched case-sensitively. Any
                    // other extension serves for both part and assembly.
                    fileType.ExtensionForPart = ext;

                    // アセンブリの場合は上書き
                    if (ext == ".CATPart")
                    {
                        fileType.ExtensionForAssembly = ".CATProduct";
                    }
                    else if (ext == ".prt*")
                    {
                        fileType.ExtensionForAssembly = ".asm*";
                    }
                    else if (ext == ".sldprt")
                    {
                        fileType.ExtensionForAssembly = ".sldasm";
                    }
                    else if (ext == ".ipt")
                    {
                        fileType.ExtensionForAssembly = ".iam";
                    }
                    else
                    {
                        fileType.ExtensionForAssembly = ext;
                    }
                }

                // The list keeps the values without dots. For example, "CATPart,CATProduct" gives
                // part ".CATPart", assembly ".CATProduct" and the list ["CATPart","CATProduct"].
                fileType.ExtensionList = extList.ToList();

                fileTypes.Add(fileType);
            });

            // Input entries are ordered only by display name, unlike the output list's two-key
            // ordering.
            return fileTypes.OrderBy(fileType => fileType.DisplayName).ToList();
        }
    }
}

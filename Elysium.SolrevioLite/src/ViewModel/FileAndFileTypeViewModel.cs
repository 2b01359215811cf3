/*
 * Backs a file and file-format choice for an open or save dialog. The constructor filters the
 * given file types, picks an initial type and builds the dialog's extension filters in the same
 * order as FileTypeList. Selecting a type cascades: on save the file name's extension is
 * rewritten, dependent properties are notified, and a CAD configuration is chosen from the
 * matching configuration list, preferring the version remembered in the translation configuration.
 * The lazily created file selection command reads Directory and FileName to seed its dialog and
 * writes back the chosen type, directory and name. On open, setting a file name while no type is
 * selected guesses the type from the file.
 */
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using Elysium.SolrevioLite.Model;
using static Elysium.SolrevioLite.Model.Preference;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elysium.SolrevioLite.ViewModel
{
    public sealed class FileAndFileTypeViewModel : ViewModelBase
    {
        private readonly ILog _logger;
        readonly List<CadConfigurationList> _cadConfigurationListList;
        readonly UserInteraction _userInteraction;
        private readonly bool _forSave;
        private readonly Solrevio.Model.SolrevioConfiguration _solrevioConfiguration;
        private readonly bool _isPart;
        private readonly TranslationConfiguration _translationConfiguration;
        private FileSelectionCommandViewModel _fileSelectionCommandViewModel;
        /// <summary>
        /// The assignment order matters: _forSave and _translationConfiguration must be set before
        /// SelectedFileType, because its setter calls SelectConfigurationCad, which reads both.
        /// </summary>
        public FileAndFileTypeViewModel(List<CadConfigurationList> cadConfigurationListList, List<FileType> fileTypeList, UserInteraction userInteraction, bool forSave,
            Solrevio.Model.SolrevioConfiguration solrevioConfiguration, string moduleDirectory, string defaultCadId = null, bool onlyInstalledComponent = true,
            string cadIdToAvoid = null, bool isPart = true, TranslationConfiguration translationConfiguration = null,
            IEnumerable<string> skipInstallCheckCadIdList = null) // componentをアンインストールした直後の状態でのPLMXMLControl試験を可能にするために、特定CadIdのみインストール済みチェックを無視する
        {
            _logger = LogManager.GetLogger(typeof(FileAndFileTypeViewModel));
            _isPart = isPart;
            _cadConfigurationListList = cadConfigurationListList;
            // Type "100" is always kept, and on save healing-only CAD ids are kept too. When
            // onlyInstalledComponent is set, every other type needs an installed adapter
            // component: the reader component when saving, the writer component when opening.
            FileTypeList = fileTypeList.FindAll(fileType =>
            {
                if (fileType.CadId == "100")
                    return true;
                if (forSave && Solrevio.Model.CadId.IsHealingOnly(fileType.CadId))
                {
                    return true;
                }
                if (onlyInstalledComponent)
                {
                    // A null skip list makes this condition true, so every remaining type goes
                    // through the installation check.
                    if (!skipInstallCheckCadIdList?.Contains(fileType.CadId) ?? true)
                    {
                        return forSave ?
                        solrevioConfiguration.IsReaderAdapterComponentInstalled(moduleDirectory, fileType.CadId) :
                        solrevioConfiguration.IsWriterAdapterComponentInstalled(moduleDirectory, fileType.CadId);
                    }
                }
                return true;
            });
            _userInteraction = userInteraction;
            _forSave = forSave;
            _solrevioConfiguration = solrevioConfiguration;
            _translationConfiguration = translationConfiguration ?? TranslationConfiguration.Load(true);
            // The first type whose id differs from cadIdToAvoid is chosen; this is null if the
            // list is empty or every type is avoided. A matching defaultCadId then overrides it,
            // and if several types match, the last one wins because ForEach keeps assigning.
            SelectedFileType = FileTypeList.FirstOrDefault(fileType => fileType.CadId != cadIdToAvoid);
            if (!string.IsNullOrEmpty(defaultCadId))
            {
                FileTypeList.ForEach(fileType =>
                {
                    if (fileType.CadId == defaultCadId)
                        SelectedFileType = fileType;
                });
            }
            // This call is needed even though the SelectedFileType setter runs the same method,
            // because the setter skips everything when the selection stays null.
            SelectConfigurationCad();
            // Entry i must describe FileTypeList[i], because the dialog callback maps the chosen
            // extension index straight back into FileTypeList.
            FileSelectionCommandViewModel.DisplayNameToExtensionList = new List<KeyValuePair<string, List<string>>>();

            for (var i = 0; i < FileTypeList.Count; i++)
            {
                var fileType = FileTypeList[i];
                // When saving, each entry carries a single extension, the part or assembly one,
                // and the selected index points at the current type. When opening, each entry
                // carries all of its type's extensions.
                if (forSave)
                {
                    FileSelectionCommandViewModel.DisplayNameToExtensionList.Add(
                    new KeyValuePair<string, List<string>>(
                        fileType.DisplayName, new List<string> { _isPart ? fileType.ExtensionForPart : fileType.ExtensionForAssembly }));
                    if (SelectedFileType != null && fileType.CadId == SelectedFileType.CadId)
                    {
                        FileSelectionCommandViewModel.SelectedExtensionIndex = i;
                    }
                }
                else
                {
                    FileSelectionCommandViewModel.DisplayNameToExtensionList.Add(
                        new KeyValuePair<string, List<string>>(
                            fileType.DisplayName, fileType.ExtensionList));
                }
            }
        }

        public bool IsPart
        {
            get { return _isPart; }
        }

        public Visibility CadVersionSelectionVisibility
        {
            get
            {
                if (SelectedConfigurationCadList == null || !SelectedConfigurationCadList.Any()) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Tries a type that matches both the id and the exact extension string (a case-sensitive
        /// comparison), then falls back to the first type with the id. Returns false and leaves the
        /// selection unchanged when neither is found. Example: "2" with "igs" picks a type with id
        /// "2" whose list holds "igs", otherwise any type with id "2".
        /// </summary>
        public bool SetFileTypeByCadId(string cadId, string fileExtension = null)
        {
            if (fileExtension != null)
            {
                var selectedByExt = FileTypeList.FirstOrDefault(fileType =>
                    fileType.CadId == cadId && fileType.ExtensionList.Exists(ext => ext == fileExtension));
                if (selectedByExt != null)
                {
                    SelectedFileType = selectedByExt;
                    return true;
                }
            }
            var selected = FileTypeList.FirstOrDefault(fileType => fileType.CadId == cadId);
            if (selected != null)
            {
                SelectedFileType = selected;
                return true;
            }
            return false;
        }

        // 出力形式ダイアログで選んだフォーマットに対応するサービスIdを探す。
        internal string FindSelectedServiceId()
        {
            // Uses the same save-to-reader and open-to-writer pairing as the installation filter
            // in the constructor.
            if (_forSave)
            {
                return _solrevioConfiguration.FindReaderServiceByCadId(SelectedFileType.CadId);
            }
            else
            {
                return _solrevioConfiguration.FindWriterServiceByCadId(SelectedFileType.CadId);
            }
        }

        /// <summary>
        /// Returns a reordered shallow copy: the type for cadId first, then type "100", then the
        /// rest. Example: [A(1), B(100), C(2)] with cadId "2" gives [C, B, A].
        /// </summary>
        public List<FileType> GetFileTypeListForSelectionDialog(string cadId)
        {
            var copiedFileTypeList = FileTypeList.ToList();
            var healAndExportFileType = copiedFileTypeList.FirstOrDefault(type => type.CadId == "100");
            if (healAndExportFileType != null)
            {
                if (_forSave)
                {
                    // The copy is shallow, so trimming this list to "enf" also changes the
                    // FileType object held in FileTypeList.
                    healAndExportFileType.ExtensionList.RemoveAll(ext => ext != "enf");
                }
                copiedFileTypeList.RemoveAll(type => type.CadId == "100");
                copiedFileTypeList.Insert(0, healAndExportFileType);
            }

            if (!string.IsNullOrEmpty(cadId))
            {
                var targetFileType = copiedFileTypeList.FirstOrDefault(type => type.CadId == cadId);
                if (targetFileType != null)
                {
                    // This also removes targetFileType itself, which is then reinserted at the
                    // front; types with the same id but a different display name stay where they
                    // are.
                    copiedFileTypeList.RemoveAll(type => type.CadId == cadId && type.DisplayName == targetFileType.DisplayName);
                    copiedFileTypeList.Insert(0, targetFileType);
                }
            }

            return copiedFileTypeList;
        }

        public FileSelectionCommandViewModel FileSelectionCommandViewModel
        {
            get
            {
                if (_fileSelectionCommandViewModel == null)
                {
                    // Created on first access; the constructor depends on this when it fills
                    // DisplayNameToExtensionList.
                    _fileSelectionCommandViewModel = new FileSelectionCommandViewModel(
                            "...",
                            _userInteraction,
                            () =>
                            {
                                // Supplies the dialog's initial path: the full path when both
                                // parts are known; otherwise, on save, the directory plus "output"
                                // (or null without a directory); on open, just the directory.
                                if (!string.IsNullOrEmpty(Directory) && !string.IsNullOrEmpty(FileName))
                                {
                                    return Path.Combine(Directory, FileName);
                                }
                                if (_forSave)
                                {
                                    return string.IsNullOrEmpty(Directory) ? null : Path.Combine(Directory, "output");
                                }
                                return Directory;
                            },
                            (path, extensionIndex) =>
                            {
                                // The type is set before FileName, so on save the new name is
                                // normalized against the newly chosen type, and on open no guess
                                // runs because a type is already selected.
                                SelectedFileType = FileTypeList[extensionIndex];
                                Directory = Path.GetDirectoryName(path);
                                FileName = Path.GetFileName(path);
                            },
                            _forSave,
                            true);
                }
                return _fileSelectionCommandViewModel;
            }
        }

        private ConfigurationCad _selectedConfigurationCad;
        public ConfigurationCad SelectedConfigurationCad
        {
            get
            {
                return _selectedConfigurationCad;
            }
            set
            {
                // Only non-null selections are logged; null is still stored and notified.
                if (_selectedConfigurationCad != value)
                {
                    if (value != null)
                    {
                        _logger.DebugFormat("Set configuration CAD : {0}/{1}", value.CadId, value.CadVersion);
                    }
                    _selectedConfigurationCad = value;
                    OnPropertyChanged("SelectedConfigurationCad");
                }
            }
        }

        /// <summary>
        /// Builds a new list on each call containing the available entries of the first
        /// configuration list with the selected type's id. It is null when there is no type or no
        /// matching list, and may be empty.
        /// </summary>
        public List<ConfigurationCad> SelectedConfigurationCadList
        {
            get
            {
                if (_selectedFileType != null)
                {
                    foreach (var configurationList in _cadConfigurationListList)
                    {
                        if (configurationList.CadId == _selectedFileType.CadId)
                        {
                            return configurationList.ConfigurationList.ToList().FindAll(c => c.IsAvailable);
                        }
                    }
                }
                return null;
            }
        }

        public List<FileType> FileTypeList
        {
            get;
            private set;
        }

        private FileType _selectedFileType;

        public FileType SelectedFileType
        {
            get
            {
                return _selectedFileType;
            }
            set
            {
                if (_selectedFileType != value)
                {
                    // The old extension list is captured before the swap so the previous format's
                    // extension can be stripped from the file name.
                    var prevExtList = _selectedFileType?.ExtensionList;
                    _selectedFileType = value;
                    if (_forSave && !string.IsNullOrEmpty(_fileName))
                    {
                        ChangeFileNameBySelectedFileType(prevExtList);
                        OnPropertyChanged("FileName");
                    }
                    OnPropertyChanged("SelectedFileType");
                    OnPropertyChanged("SelectedConfigurationCadList");
                    OnPropertyChanged("CadVersionSelectionVisibility");
                    SelectConfigurationCad();
                }
            }
        }

        /// <summary>
        /// If the current configuration belongs to another CAD id, the last configured entry is
        /// picked, which may be null. The version remembered for this id and direction then
        /// overrides it when present in the list. A null list clears the selection; an empty list
        /// leaves it untouched.
        /// </summary>
        public void SelectConfigurationCad()
        {
            if (SelectedConfigurationCadList != null && SelectedConfigurationCadList.Any())
            {
                if (SelectedConfigurationCad == null || SelectedConfigurationCad.CadId != SelectedFileType.CadId)
                {
                    SelectedConfigurationCad = SelectedConfigurationCadList.LastOrDefault(configuration => configuration.IsConfigured);
                }

                // Export history is used when saving and import history when opening.
                var previousCadIdToElVersion = _forSave ? _translationConfiguration.PreviousExportCadIdToElVersion : _translationConfiguration.PreviousImportCadIdToElVersion;
                if (previousCadIdToElVersion.ContainsKey(SelectedFileType.CadId))
                {
                    var elVersion = previousCadIdToElVersion[SelectedFileType.CadId];
                    if (!string.IsNullOrEmpty(elVersion))
                    {
                        var prevCad = SelectedConfigurationCadList.FirstOrDefault(cad => cad.CadVersion == elVersion);
                        if (prevCad != null && prevCad.IsAvailable)
                        {
                            SelectedConfigurationCad = prevCad;
                        }
                    }
                }
            }
            if (SelectedConfigurationCadList == null)
            {
                SelectedConfigurationCad = null;
            }
        }

        private string SelectedFileTypeExtension
        {
            get
            {
                // Returns "" rather than null when nothing is selected, so
                // ChangeFileNameBySelectedFileType then treats the extension as present but empty.
                if (_selectedFileType == null) return "";
                return _selectedFileType.DefaultExtension;
            }
        }

        /// <summary>
        /// Example: previous list [stp, step], new type with DefaultExtension "igs" and list [igs,
        /// iges], name "part.stp": "stp" is not in the new list, so the base becomes "part" and the
        /// result is "part.igs". A DefaultExtension of "*" turns into "" and leaves only the base
        /// name.
        /// </summary>
        void ChangeFileNameBySelectedFileType(IEnumerable<string> prevExtList = null)
        {
            var extension = SelectedFileTypeExtension;  // 拡張子が*.*等のときは強制的に変えない 
            extension = extension?.Replace("*", "");
            // Only a null DefaultExtension without UseSpecifiedExtension blocks adding an
            // extension; the name is then just stripped of both the old and the new extensions.
            var canChangeName = (extension != null || _selectedFileType?.UseSpecifiedExtension == true);
            if (canChangeName)
            {
                // A name that already carries one of the new type's extensions is kept exactly as
                // it is.
                if (IsExtensionIncluded(_fileName, _selectedFileType?.ExtensionList))
                {
                    return;
                }
            }
            var baseName = GetFileBaseName(_fileName, prevExtList);
            if (!canChangeName)
            {
                _fileName = GetFileBaseName(baseName, _selectedFileType?.ExtensionList);
            }
            else
            {
                if (string.IsNullOrEmpty(extension))
                {
                    _fileName = baseName;
                }
                else
                {
                    // A base name that still ends in a supported extension (for example
                    // "a.igs.stp" becoming "a.igs") is not given a second one.
                    if (!IsExtensionIncluded(baseName, _selectedFileType?.ExtensionList))
                    {
                        _fileName = baseName + "." + extension;
                    }
                    else
                    {
                        _fileName = baseName;
                    }
                }
            }
        }

        private string _fileName;
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    // On save the assigned value is normalized to the selected type's extension
                    // before the notification is raised, so bindings see the adjusted name.
                    if (_forSave)
                    {
                        if (SelectedFileType != null)
                        {
                            ChangeFileNameBySelectedFileType();
                        }
                    }
                    else
                    {
                        // FileName here already returns the new value. The type is guessed only on
                        // open, with nothing selected yet and a directory known.
                        if (SelectedFileType == null && !string.IsNullOrEmpty(Directory) && !string.IsNullOrEmpty(FileName)) // 入力ファイルの拡張子を判断する
                        {
                            var cadId = _solrevioConfiguration.GuessCadIdByFile(Path.Combine(Directory, FileName));
                            if (cadId != null)
                            {
                                var fileType = FileTypeList.Find(type => type.CadId == cadId);
                                if (fileType != null)
                                {
                                    SelectedFileType = fileType;
                                }
                            }
                        }
                    }
                    OnPropertyChanged("FileName");
                }
            }
        }

        /// <summary>
        /// Writes the backing field directly, with no notification and no extension normalization.
        /// With a type, only an extension supported by that type is removed; without one, any
        /// extension is. Example: "C:\in\model.stp" with list [stp] gives "model".
        /// </summary>
        public void SetOutputFileNameFromInputFile(string inputFilePath, FileType fileType)
        {
            if (string.IsNullOrEmpty(inputFilePath))
            {
                _fileName = "";
                return;
            }
            var inputFileNameWithoutCreoRevision = Solrevio.Model.SolrevioConfiguration.RemoveCreoRevisionNumber(inputFilePath);
            if (fileType != null)
            {
                _fileName = GetFileBaseName(Path.GetFileName(inputFileNameWithoutCreoRevision), fileType.ExtensionList);
            }
            else
            {
                _fileName = Path.GetFileNameWithoutExtension(inputFileNameWithoutCreoRevision);
            }
        }

        /// <summary>
        /// ファイル名から、対応する拡張子があればそれを削った文字列
        /// </summary>
        public string FileBaseName
        {
            get
            {
                // With no type selected, the extension list is null, so the name comes back
                // unchanged.
                return GetFileBaseName(_fileName, _selectedFileType?.ExtensionList);
            }
        }

        /// <summary>
        /// 選択されているフォーマットの拡張子を追加したファイル名
        /// </summary>
        public string FileNameWithExtension
        {
            get
            {
                // Without a selected type the name is returned as it is.
                if (_selectedFileType == null) return _fileName;
                if (IsExtensionIncluded(_fileName, _selectedFileType.ExtensionList))
                {
                    return _fileName;
                }
                // DefaultExtension is preferred, then the first listed extension; if both are
                // empty, the name is returned unchanged. Example: "model" with DefaultExtension
                // "stp" gives "model.stp".
                var extension = _selectedFileType.DefaultExtension ?? _selectedFileType.ExtensionList?.First();
                if (string.IsNullOrEmpty(extension)) return _fileName;
                return FileBaseName + "." + extension;
            }
        }

        /// <summary>
        /// A null name passes through as null. Only the last extension is removed, and only when it
        /// is supported; Path.GetFileNameWithoutExtension also drops any directory part.
        /// </summary>
        private string GetFileBaseName(string fileName, IEnumerable<string> extList)
        {
            if (fileName == null) return null;
            var name = fileName;
            if (IsExtensionIncluded(fileName, extList)) // サポートしてる拡張子だったら取る
            {
                name = Path.GetFileNameWithoutExtension(name);
            }
            return name;
        }

        private bool IsExtensionIncluded(string fileName, IEnumerable<string> extList)
        {
            if (fileName == null || extList == null) return false;
            // An entry ".*" makes every name count as having a supported extension.
            if (extList.Contains(".*")) return true;
            var extensionWithoutDot = Solrevio.Model.SolrevioConfiguration.GetExtension(fileName).Replace(".", "");
            // Any extension starting with "enf_" counts as "enf", so these files match types that
            // list "enf".
            if (extensionWithoutDot.StartsWith("enf_", StringComparison.OrdinalIgnoreCase))
            {
                extensionWithoutDot = "enf";
            }
            // The double negation is equivalent to Any: true when some listed extension equals the
            // file's extension, ignoring case.
            return !extList.All(ext => !ext.Equals(extensionWithoutDot, StringComparison.OrdinalIgnoreCase));
        }

        private string _directory;

        public string Directory
        {
            get
            {
                return _directory;
            }
            set
            {
                if (_directory != value)
                {
                    _directory = value;
                    OnPropertyChanged("Directory");
                }
            }
        }

        public string FilePath
        {
            get
            {
                // Both Directory and FileName must be set, since Path.Combine rejects null
                // arguments.
                return Path.Combine(Directory, FileName);
            }
        }
    }
}

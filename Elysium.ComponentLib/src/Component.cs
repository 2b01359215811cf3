/*
 * Models one CAD component as a node in a graph, with parent/child links, two-way references,
 * one-way external references with per-path statuses, instances, attributes, properties,
 * configuration names and file paths. AddParent/RemoveParent and AddReference/RemoveReference
 * update both components, and the Replace methods are built from them. Static helpers read a
 * numeric revision suffix on file names such as "bracket.prt.3" and scan a folder for the highest
 * revision. DataContract serialization keeps only the members marked DataMember, and
 * OnDeserialized rebuilds everything else as empty collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;


namespace Elysium.ComponentLib
{
    [DataContract]
    public class Component
    {
        /// <summary>
        /// String values for TranslationMode. Updated returns true only for NeedsUpdate and New.
        /// Synchronized, null or any other string gives false.
        /// </summary>
        public class TranslationModeType
        {
            public const string Synchronized = "TS_SYNCHRONIZED";
            public const string NeedsUpdate = "TS_NEEDS_UPDATE";
            public const string New = "TS_NEW";

            public static bool Updated(string type)
            {
                return (type == NeedsUpdate || type == New);
            }
        }

        /// <summary>
        /// Describes a suppressed child, stored in SuppressedChildren. It can only be created
        /// inside this assembly.
        /// </summary>
        public class SuppressedComponent
        {
            public string FilePath { get; private set; }
            public string PreviousComponentName { get; private set; }
            public bool IsValidPreviousComponentName { get; private set; }
            public string ConfigurationA { get; private set; }

            internal SuppressedComponent(string filePath, string previousComponentName, bool isValidPreviousComponentName, string configName)
            {
                FilePath = filePath;
                PreviousComponentName = previousComponentName;
                IsValidPreviousComponentName = isValidPreviousComponentName;
                ConfigurationA = configName;
            }
        }

        /// <summary>
        /// A type/value pair stored in UserAttributes or ConfigAttributes. It is created only
        /// through AddUserAttribute and AddConfigAttribute.
        /// </summary>
        [DataContract]
        public class ComponentAttribute
        {
            [DataMember]
            public string Type { get; private set; }
            [DataMember]
            public string Value { get; private set; }

            internal ComponentAttribute(string type, string value)
            {
                Type = type;
                Value = value;
            }
        }

        // type
        public enum ComponentType
        {
            ElPart,
            ElAssembly,
            ElDrawing,
            ElSimulation,
            ElSimulationResults,
            Unknown
        };

        public enum ComponentSubType
        {
            Unknown,
            GenericPart
        }

        // external reference status
        public enum ExternalReferenceStatus
        {
            Unknown,
            InContext,
            OutOfContext,
            Broken,
            UnLoaded
        };

        // related file type
        public enum RelatedFileType
        {
            AssemblyDesignTable,
            PartDesignTable,
            SimulationModel,
            AssemblyConfiguration
        };

        // properties

        #region relation properties
        public List<Component> Parents { get; set; }

        /// <summary>
        /// Children mirrors other components' Parents only when links go through
        /// AddParent/RemoveParent. Assigning or editing the list directly leaves the other side
        /// unchanged.
        /// </summary>
        public List<Component> Children { get; set; }

        public List<Component> References { get; set; }

        /// <summary>
        /// One-directional, unlike References. Each entry's status lives in
        /// ExternalReferenceStatuses, keyed by that component's SourceCadFilePath.
        /// </summary>
        public List<Component> ExternalReferences { get; private set; }

        public List<Instance> Instances { get; private set; }

        /// <summary>
        /// Keyed by file path rather than by component, so two components with the same path share
        /// one status.
        /// </summary>
        public Dictionary<string, ExternalReferenceStatus> ExternalReferenceStatuses { get; private set; }

        public List<SuppressedComponent> SuppressedChildren { get; set; }

        #endregion relation properties

        /// <summary>
        /// Only the DataMember members survive serialization. The relation lists, configurations,
        /// materials and ConfigAttributes do not.
        /// </summary>
        [DataMember]
        public string ComponentName { get; private set; }

        public List<string> Materials { get; set; }

        public Dictionary<string, RelatedFileType> RelatedFiles { get; set; }

        public string ConfigurationA { get; private set; }
        public string ConfigurationB { get; private set; }

        public string DefaultConfigurationName { get; private set; }

        [DataMember]
        public ComponentType Type { get; internal set; }

        public ComponentType SecondaryType { get; set; }

        public ComponentSubType SubType { get; set; }

        public bool Modified { get; set; }

        // PDU 拡張
        [DataMember]
        public Dictionary<string, string> Properties { get; set; }


        // @return UserFileName (without format .prt.1 .asm.1 or .drw.1)
        public string UserFileName
        {
            // Strips both the revision and the type extension, e.g. "C:\w\bracket.prt.3" gives
            // "bracket". With no source path it returns null.
            get
            {
                if (SourceCadFilePath != null)
                    return Component.GetProeSpecName(SourceCadFilePath);
                else
                    return null;
            }
        }

        [DataMember]
        public Dictionary<string, ComponentAttribute> UserAttributes { get; set; }
        public Dictionary<string, ComponentAttribute> ConfigAttributes { get; set; }

        /// <summary>
        /// Overwrites any attribute already stored under the same key and returns the stored
        /// object.
        /// </summary>
        public ComponentAttribute AddUserAttribute(string key, string value, string type = "ElString")
        {
            UserAttributes[key] = new ComponentAttribute(type, value);
            return UserAttributes[key];
        }

        public ComponentAttribute AddConfigAttribute(string key, string value, string type = "ElString")
        {
            ConfigAttributes[key] = new ComponentAttribute(type, value);
            return ConfigAttributes[key];
        }

        // file paths
        [DataMember]
        public string SourceSystemName { get; private set; }

        /// <summary>
        /// Backing field, so the property setter can also derive FileName and
        /// FileNameWithoutExtension.
        /// </summary>
        string _sourceCadFilePath;
        [DataMember]
        public string SourceCadFilePath
        {
            get
            {
                return _sourceCadFilePath;
            }
            // FileNameWithoutExtension drops only the last extension, so "bracket.prt.3" yields
            // "bracket.prt". If Path throws on the value, the path is still stored and the two
            // names keep their earlier values.
            private set
            {
                _sourceCadFilePath = value;
                try
                {
                    this.FileName = Path.GetFileName(_sourceCadFilePath);
                    this.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(this.FileName);
                }
                catch
                {
                }
            }
        }

        public string FileName { get ; private set; }
        public string FileNameWithoutExtension { get; private set; }

        public void SetSourceCadFilePath(string path)
        {
            this.SourceCadFilePath = path;
        }

        /// <summary>
        /// Set once during construction. Unlike FileName, SetSourceCadFilePath does not update it.
        /// </summary>
        public string OriginalCadFileName { get; set; }



        [DataMember]
        public string TargetCadFilePath { get; internal set; }

        // list file paths of child components
        [DataMember]
        internal List<string> ChildComponentFilePathList { get; set; }

        [DataMember]
        public string TranslationMode { get; set; }

        public string EpfName { get; set; }

        // constructor/initializer

        public Component(string componentName, string componentType, string sourceSystemName,
                         string sourceCadFilePath, string configurationA, string configurationB, string defaultConfigurationName, string translationMode)
        {
            // The name must match a member exactly, including case. For example, "ElPart" gives
            // ElPart, while "part" or "ElPart2" fall back to Unknown.
            ComponentType type = ComponentType.Unknown;
            if (Enum.IsDefined(typeof(ComponentType), componentType))
                type = (ComponentType)Enum.Parse(typeof(ComponentType), componentType);

            initialize(componentName, type, sourceSystemName, sourceCadFilePath, configurationA, configurationB, defaultConfigurationName, translationMode);
        }

        public Component(string componentName, ComponentType componentType, string sourceSystemName,
                         string sourceCadFilePath, string configurationA, string configurationB, string defaultConfigurationName)
        {
            // Passing null for the translation mode makes initialize set TS_NEW.
            initialize(componentName, componentType, sourceSystemName, sourceCadFilePath, configurationA, configurationB, defaultConfigurationName, null);
        }

        /// <summary>TranslationMode を指定しない場合は, TS_NEW が設定されています.</summary>
        private void initialize(string componentName, ComponentType componentType,
                                string sourceSystemName, string sourceCadFilePath, string configurationA, string configurationB, string defaultConfigurationName, string translationMode)
        {
            ComponentName = componentName;
            Type = componentType;
            SecondaryType = ComponentType.Unknown;

            SourceSystemName = sourceSystemName;
            // Assigning through the property runs its setter, which fills FileName and
            // FileNameWithoutExtension as well.
            SourceCadFilePath = sourceCadFilePath;

            // If GetFileName throws, the name falls back to an empty string instead of failing
            // construction.
            try {
                OriginalCadFileName = Path.GetFileName(sourceCadFilePath);
            } catch (Exception) {
                OriginalCadFileName = "";
            }

            ConfigurationA = configurationA;
            ConfigurationB = configurationB;
            DefaultConfigurationName = defaultConfigurationName;

            // Must run before any Add method, because all of them write into these collections.
            initializeCollections();

            if (translationMode == null)
                TranslationMode = TranslationModeType.New;
            else
                TranslationMode = translationMode;
        }

        /// <summary>
        /// Shared by construction and OnDeserialized. It replaces every collection with a new empty
        /// one and discards whatever was there before.
        /// </summary>
        private void initializeCollections()
        {
            Parents = new List<Component>();
            Children = new List<Component>();
            References = new List<Component>();

            ExternalReferences = new List<Component>();
            Instances = new List<Instance>();
            ExternalReferenceStatuses = new Dictionary<string, ExternalReferenceStatus>();
            SuppressedChildren = new List<SuppressedComponent>();
            Materials = new List<string>();

            RelatedFiles = new Dictionary<string, RelatedFileType>();


            Properties = new Dictionary<string, string>();

            UserAttributes = new Dictionary<string, ComponentAttribute>();
            ConfigAttributes = new Dictionary<string, ComponentAttribute>();
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // DataContract deserialization skips constructors, so the collections must be rebuilt
            // here; the deserialized Properties and UserAttributes are kept.
            var properties = Properties;
            // UserAttributes is saved alongside Properties because initializeCollections would
            // otherwise replace both. If either deserialized value is null, the new empty
            // collection stays.
            var userAttributes = UserAttributes;
            initializeCollections();
            Properties = properties ?? Properties;
            UserAttributes = userAttributes ?? UserAttributes;

            // Every deserialization overwrites this key with ComponentName, not with the
            // path-derived UserFileName property.
            Properties["UserFileName"] = ComponentName;
        }

        // public methods
        public bool AddParent(Component parent)
        {
            // There is no duplicate check, so adding the same parent twice creates two entries on
            // each side. The method always returns true.
            Parents.Add(parent);
            parent.Children.Add(this);
            return true;
        }

        public bool RemoveParent(Component parent)
        {
            // List.Remove drops only the first matching entry on each side and ignores an absent
            // one. It still returns true.
            Parents.Remove(parent);
            parent.Children.Remove(this);
            return true;
        }

        public bool ReplaceParent(Component parentOld, Component parentNew)
        {
            // Returns false only for null arguments. It does not check that parentOld is actually
            // a parent.
            if (parentOld == null || parentNew == null)
                return false;

            RemoveParent(parentOld);
            AddParent(parentNew);
            return true;
        }

        public bool ReplaceChild(Component childOld, Component childNew)
        {
            if (childOld == null || childNew == null)
                return false;

            // Called from the child's side, so the child's Parents and this component's Children
            // both change.
            childOld.RemoveParent(this);
            childNew.AddParent(this);

            return true;
        }

        public bool AddReference(Component reference)
        {
            // The link is symmetric: each component lists the other. No duplicate check is made.
            References.Add(reference);
            reference.References.Add(this);
            return true;
        }

        public bool RemoveReference(Component reference)
        {
            References.Remove(reference);
            reference.References.Remove(this);
            return true;
        }

        public bool ReplaceReference(Component referenceOld, Component referenceNew)
        {
            if (referenceOld == null || referenceNew == null)
                return false;

            RemoveReference(referenceOld);
            AddReference(referenceNew);
            return true;
        }

        public bool AddExternalReference(Component reference)
        {
            // Contains uses reference equality here, because Component does not override Equals.
            if (ExternalReferences.Contains(reference)) return false;

            ExternalReferences.Add(reference);
            // A new link always starts InContext, replacing any status already stored for that
            // path.
            ExternalReferenceStatuses[reference.SourceCadFilePath] = ExternalReferenceStatus.InContext;
            return true;
        }

        public bool ReplaceExternalReference(Component referenceOld, Component referenceNew)
        {
            if (referenceOld == null || referenceNew == null)
                return false;

            // Both components must share a source path, so the status entry keyed by that path
            // stays correct and is left untouched. referenceNew is added even if referenceOld was
            // not in the list.
            if (referenceOld.SourceCadFilePath != referenceNew.SourceCadFilePath)
                return false;

            ExternalReferences.Remove(referenceOld);
            ExternalReferences.Add(referenceNew);
            return true;
        }

        public bool AddInstance(Instance instance)
        {
            // Returns false when the same instance is already present.
            if (Instances.Contains(instance)) return false;

            Instances.Add(instance);
            return true;
        }

        public void SetExternalReferenceStatus(string filePath, ExternalReferenceStatus eStatus)
        {
            // Can record a status for a path that has no matching component in ExternalReferences.
            this.ExternalReferenceStatuses[filePath] = eStatus;
        }

        /// <summary>
        /// For example, if the folder holds bracket.prt.1 and bracket.prt.4, then "dir\bracket.prt"
        /// gives revisionNumber 5 and "dir\bracket.prt.5". If no versioned file or no folder is
        /// found, the latest revision is 0, so ".1" is produced.
        /// </summary>
        public static string GenerateNextRevisionNumberProeFilePath(string filePath, out int revisionNumber)
        {
            // find latest version
            int latestRevision;
            Component.FindLatestProeFile(filePath, out latestRevision);

            // generate new file path
            revisionNumber = latestRevision + 1;
            return Path.Combine(Path.GetDirectoryName(filePath),
                                Component.GetProeFileNameWithoutRevision(filePath) + "." + revisionNumber);
        }

        /// <summary>
        /// Returns the path of the highest revision found, or the input path unchanged when none
        /// matches.
        /// </summary>
        public static string FindLatestProeFile(string filePath, out int latestRevision)
        {
            string latestProeFilePath;
            Component.CollectProeVersionedFile(filePath, out latestRevision, out latestProeFilePath);

            return latestProeFilePath;
        }

        /// <summary>
        /// Returns a file name only, without the directory. "x\bracket.prt.3" and "x\bracket.prt"
        /// both give "bracket.prt".
        /// </summary>
        public static string GetProeFileNameWithoutRevision(string filePath)
        {
            if (IsProeFilePathWithRevision(filePath))
                return Path.GetFileNameWithoutExtension(filePath);
            else
                return Path.GetFileName(filePath);
        }

        /// <summary>
        /// Same rule as above but keeps the directory, e.g. "x\bracket.prt.3" gives
        /// "x\bracket.prt".
        /// </summary>
        public static string GetProeFilePathWithoutRevision(string filePath)
        {
            if (IsProeFilePathWithRevision(filePath))
                return Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
            else
                return filePath;
        }

        /// <summary>
        /// With a revision, two extensions are removed ("bracket.prt.3" gives "bracket"). Without
        /// one, only the last is removed ("bracket.prt" gives "bracket").
        /// </summary>
        public static string GetProeSpecName(string filePath)
        {
            if (Component.IsProeFilePathWithRevision(filePath))
                return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(filePath));
            else
                return Path.GetFileNameWithoutExtension(filePath);
        }

        public static int GetProeFileRevision(string filePath)
        {
            // Matches digits after the final dot of the whole path, e.g. "x.prt.12" gives 12. A
            // path without such a suffix gives -1.
            Match match = Regex.Match(filePath, @"\.(\d+)$");
            if (match.Success)
                return Int32.Parse(match.Groups[1].Value);
            else
                return -1;
        }

        public static bool IsProeFilePathWithRevision(string filePath)
        {
            // The pattern is not anchored, so any extension beginning with a dot and a digit
            // counts, such as ".3" or ".3a".
            return Regex.IsMatch(Path.GetExtension(filePath), @"\.\d+");
        }

        /// <summary>
        /// Public form that returns only the list of matching files and drops the latest-revision
        /// outputs.
        /// </summary>
        public static List<string> CollectProeVersionedFile(string filePath)
        {
            int latestRevision;
            string latestProeFile;

            return CollectProeVersionedFile(filePath, out latestRevision, out latestProeFile);
        }

        private static List<string> CollectProeVersionedFile(string filePath, out int latestRevision, out string latestProeFile)
        {
            List<string> proeFileList = new List<string>();
            // These defaults are what callers receive when nothing matches.
            latestRevision = 0;
            latestProeFile = filePath;

            // If the specified folder does not exist, it returns.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                return proeFileList;
            }

            string specName = Component.GetProeSpecName(filePath);
            string fileNameWithoutRevision = Component.GetProeFileNameWithoutRevision(filePath);

            int revision = 0;

            // The wildcard is only a prefilter. "bracket*" also returns files like
            // "bracket_v2.prt.1" or "bracket.asm.2", which the comparison below rejects.
            Directory.GetFiles(Path.GetDirectoryName(filePath), specName + "*").ToList().FindAll(
                delegate(string path)
                {
                    return Component.IsProeFilePathWithRevision(path);
                }
                ).ForEach(
                delegate(string path)
                {
                    // Both comparisons ignore case. The candidate must have the same spec name and
                    // the same name without revision, so "bracket.asm.2" is excluded when scanning
                    // for "bracket.prt".
                    if (String.Compare(Component.GetProeSpecName(path), specName, true) == 0 &&
                        String.Compare(Component.GetProeFileNameWithoutRevision(path), fileNameWithoutRevision, true) == 0)
                    {
                        proeFileList.Add(path);
                        int r = GetProeFileRevision(path);
                        // The comparison is strict and revision starts at 0, so a ".0" file is
                        // listed but never becomes the latest. Ties keep the first file seen.
                        // Reassigning filePath feeds the next step.
                        if (r > revision)
                        {
                            revision = r;
                            filePath = path;
                        }
                    }
                });

            // Strips the revision from the latest match (or the input) to find the unversioned
            // file in the same folder. If it exists, it is appended after the versioned files.
            string fileWithoutRevision = Component.GetProeFilePathWithoutRevision(filePath);
            if (File.Exists(fileWithoutRevision))
            {
                proeFileList.Add(fileWithoutRevision);
            }

            latestRevision = revision;
            latestProeFile = filePath;
            return proeFileList;
        }
    }
}

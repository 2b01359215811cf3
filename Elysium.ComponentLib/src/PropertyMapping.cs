/*
 * Describes how one property is carried between a PDM key and either a CAD key, a configuration
 * key or the configuration name. It also records which direction the value flows, which file kinds
 * the mapping applies to, and how its values translate. The constructor chosen decides which of
 * the three sources is set, and the two shorter constructors always build a CAD-to-PDM mapping for
 * 3D files. An optional PDM-to-user dictionary is stored together with a reverse table built once
 * from it, and ConvertToPdmValue and ConvertToUserValue read those two tables.
 * IsMatchingTargetType and the IsToCad and IsToPdm flags let callers filter mappings by component
 * kind and direction.
 */
using System.Collections.Generic;

namespace Elysium.ComponentLib
{
    public class PropertyMapping
    {
        /// <summary>
        /// _2D_3D counts as both 2D and 3D in IsTo2D and IsTo3D, so a mapping with it matches
        /// drawings and non-drawing components alike.
        /// </summary>
        public enum FileType
        {
            _2D_3D, _2D, _3D
        }
        public enum OrientationType
        {
            /// <summary>
            /// 双方向
            /// </summary>
            TwoWay,
            /// <summary>
            /// 3次元から2次元
            /// </summary>
            PdmToCadOnly,
            /// <summary>
            /// 2次元から3次元
            /// </summary>
            CadToPdmOnly
        }

        /// <summary>
        /// A fresh list is built on each read, so a caller that edits it changes nothing shared;
        /// the order is CadToPdmOnly, PdmToCadOnly, TwoWay.
        /// </summary>
        public static List<OrientationType> OrientationTypeList
        {
            get
            {
                return new List<OrientationType>()
                {
                    OrientationType.CadToPdmOnly,
                    OrientationType.PdmToCadOnly,
                    OrientationType.TwoWay,
                };
            }
        }

        /// <summary>
        /// Only the two exact lowercase tokens select a one-way direction; any other text,
        /// including "both", an empty string or null, falls to TwoWay. ConvertFromOrientationType
        /// writes the same tokens, so a round trip keeps every value.
        /// </summary>
        public static OrientationType ConvertToOrientationType(string orientation)
        {
            switch (orientation)
            {
                case "to_pdm_only":
                    return OrientationType.CadToPdmOnly;
                case "to_cad_only":
                    return OrientationType.PdmToCadOnly;
                default:
                    return OrientationType.TwoWay;
            }
        }

        /// <summary>
        /// TwoWay is written as "both", which ConvertToOrientationType reads back through its
        /// default branch.
        /// </summary>
        public static string ConvertFromOrientationType(OrientationType type)
        {
            switch (type)
            {
                case OrientationType.CadToPdmOnly:
                    return "to_pdm_only";
                case OrientationType.PdmToCadOnly:
                    return "to_cad_only";
                default:
                    return "both";
            }
        }
        /// <summary>
        /// Unlike the other properties, this key can be changed after construction.
        /// </summary>
        public string PdmKey
        {
            get;
            set;
        }
        /// <summary>
        /// Left null by the two shorter constructors.
        /// </summary>
        public string CadKey
        {
            get;
            private set;
        }
        /// <summary>
        /// Set only by the constructor that takes configKey; null otherwise.
        /// </summary>
        public string ConfigurationKey
        {
            get;
            private set;
        }
        public OrientationType Orientation
        {
            get;
            private set;
        }
        public FileType TargetType
        {
            get;
            private set;
        }
        public bool FileNameWithoutExtension
        {
            get;
            private set;
        }
        public bool CopyFromTemplate
        {
            get;
            private set;
        }
        /// <summary>
        /// Set only by the constructor that takes a bool flag; false otherwise.
        /// </summary>
        public bool FromConfigurationName
        {
            get;
            private set;
        }

        /// <summary>
        /// Both tables stay null when no dictionary was given, and the conversion methods then pass
        /// values through unchanged.
        /// </summary>
        public Dictionary<string, string> UserValueToPdmValue
        {
            get;
            private set;
        }
        public Dictionary<string, string> PdmValueToUserValue
        {
            get;
            private set;
        }

        /// <summary>
        /// In this general form FileNameWithoutExtension defaults to false and CopyFromTemplate to
        /// true, while ConfigurationKey stays null and FromConfigurationName stays false.
        /// </summary>
        public PropertyMapping(string pdmKey, string cadKey, OrientationType orientation, FileType targetType,
            bool fileNameWithoutExtension = false, bool copyFromTemplate = true,
            Dictionary<string, string> pdmValueToUserValue = null)
        {
            this.PdmKey = pdmKey;
            this.CadKey = cadKey;
            this.Orientation = orientation;
            this.TargetType = targetType;
            this.FileNameWithoutExtension = fileNameWithoutExtension;
            this.CopyFromTemplate = copyFromTemplate;
            this.SetConverter(pdmValueToUserValue);
        }

        /// <summary>
        /// Direction is fixed to CadToPdmOnly and the target to _3D; CadKey stays null, and
        /// FileNameWithoutExtension and CopyFromTemplate are false.
        /// </summary>
        public PropertyMapping(string pdmKey, string configKey, Dictionary<string, string> pdmValueToUserValue = null)
        {
            this.PdmKey = pdmKey;
            this.ConfigurationKey = configKey;
            this.Orientation = OrientationType.CadToPdmOnly;
            this.TargetType = FileType._3D;
            this.SetConverter(pdmValueToUserValue);
        }

        /// <summary>
        /// Uses the same fixed direction and target as the configuration-key constructor; only the
        /// flag it sets differs.
        /// </summary>
        public PropertyMapping(string pdmKey, bool fromConfigurationName, Dictionary<string, string> pdmValueToUserValue = null)
        {
            this.PdmKey = pdmKey;
            this.FromConfigurationName = fromConfigurationName;
            this.Orientation = OrientationType.CadToPdmOnly;
            this.TargetType = FileType._3D;
            this.SetConverter(pdmValueToUserValue);
        }

        /// <summary>
        /// The given dictionary is kept as passed, not copied, and the reverse table is filled from
        /// it. If two PDM values map to the same user value, for example {"A":"x","B":"x"}, the
        /// reverse table keeps whichever pair comes later in enumeration.
        /// </summary>
        private void SetConverter(Dictionary<string, string> pdmValueToUserValue)
        {
            if (pdmValueToUserValue == null)
            {
                return;
            }
            this.PdmValueToUserValue = pdmValueToUserValue;
            this.UserValueToPdmValue = new Dictionary<string, string>();
            foreach (var pair in pdmValueToUserValue)
            {
                this.UserValueToPdmValue[pair.Value] = pair.Key;
            }
        }

        /// <summary>
        /// 3次元から2次元への転送フラグ
        /// </summary>
        public bool IsToCad
        {
            get
            {
                // True for TwoWay and PdmToCadOnly.
                return this.Orientation != OrientationType.CadToPdmOnly;
            }
        }
        /// <summary>
        /// 2次元から3次元への転送フラグ
        /// </summary>
        public bool IsToPdm
        {
            get
            {
                // True for TwoWay and CadToPdmOnly.
                return this.Orientation != OrientationType.PdmToCadOnly;
            }
        }

        /// <summary>
        /// 2D target flag
        /// </summary>
        private bool IsTo2D
        {
            get
            {
                return this.TargetType != FileType._3D;
            }
        }

        /// <summary>
        /// 3D target flag
        /// </summary>
        private bool IsTo3D
        {
            get
            {
                return this.TargetType != FileType._2D;
            }
        }

        public bool IsMatchingTargetType(Component.ComponentType componentType)
        {
            return this.IsMatchingTargetType(componentType.ToString());
        }

        /// <summary>
        /// ファイルタイプが一致するかどうか
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns></returns>
        public bool IsMatchingTargetType(string componentType)
        {
            // Compares by name, so any string other than the ElDrawing name, including null or
            // unknown text, is treated as a 3D component.
            if (componentType == Component.ComponentType.ElDrawing.ToString())
            {
                return this.IsTo2D;
            }
            return this.IsTo3D;
        }

        /// <summary>
        /// ユーザー値をPDMの値に変換する
        /// </summary>
        /// <param name="userValue"></param>
        /// <returns></returns>
        public string ConvertToPdmValue(string userValue)
        {
            // Without a converter the input is returned as it is, even when it is null or empty.
            // With a converter, empty input and values absent from the table both give null, so
            // callers cannot tell the two apart. For example, the table {"1":"Yes"} turns "Yes"
            // into "1" and "No" into null.
            if (this.UserValueToPdmValue == null)
            {
                return userValue;
            }
            if (string.IsNullOrEmpty(userValue))
            {
                return null;
            }
            string pdmValue;
            if (this.UserValueToPdmValue.TryGetValue(userValue, out pdmValue))
            {
                return pdmValue;
            }
            return null;
        }

        /// <summary>
        /// PDMの値をユーザー値に変換する
        /// </summary>
        /// <param name="pdmValue"></param>
        /// <returns></returns>
        public string ConvertToUserValue(string pdmValue)
        {
            // Mirrors ConvertToPdmValue but uses the forward table: with {"1":"Yes"}, "1" gives
            // "Yes" and "2" gives null.
            if (this.PdmValueToUserValue == null)
            {
                return pdmValue;
            }
            if (string.IsNullOrEmpty(pdmValue))
            {
                return null;
            }
            string userValue;
            if (this.PdmValueToUserValue.TryGetValue(pdmValue, out userValue))
            {
                return userValue;
            }
            // PDM値が正しく設定されていない場合
            return null;
        }
    }
}

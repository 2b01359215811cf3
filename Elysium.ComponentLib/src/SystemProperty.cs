/*
 * Defines reserved component property keys as string constants, all starting with "$", plus
 * ComponentAttributeMap, which links three of them to attribute names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Elysium.ComponentLib
{
    public class SystemProperty
    {
        public const string ComponentName = "$ComponentName";
        public const string ComponentPartName = "$ComponentPartName";
        public const string ComponentDescription = "$ComponentDescription";
        public const string ComponentConfigName = "$ComponentConfigName";
        public const string ComponentPartNumber = "$ComponentPartNumber";
        public const string ComponentPartVersion = "$ComponentPartVersion";
        public const string ComponentPartRevision = "$ComponentPartRevision";
        public const string ComponentNativeFileName = "$ComponentNativeFileName";
        public const string ComponentTargetFileName = "$ComponentTargetFileName";
        public const string ComponentExternalFileName = "$ComponentExternalFileName";
        public const string ComponentPermanentId = "$ComponentPermanentId";
        public const string ComponentPartComment = "$ComponentPartComment";
        public const string ComponentPartDefinition = "$ComponentPartDefinition";
        public const string ComponentPartLayer = "$ComponentPartLayer";
        public const string ComponentChangeHistory = "$ComponentChangeHistory";
        public const string ComponentMaterial = "$ComponentMaterial";
        public const string ComponentBinName = "$ComponentBinName";

        public const string ComponentNativeFileSize = "$ComponentNativeFileSize";
        public const string ComponentNativeFileLastWriteTime = "$ComponentNativeFileLastWriteTime";
        public const string ComponentPartSource = "$ComponentPartSource";

        /// <summary>
        /// A new dictionary is built on every call, so callers may change it freely. It maps
        /// $ComponentDescription to "Description", $ComponentPartNumber to "ComponentNo" and
        /// $ComponentPartRevision to "Revision". Indexing it with any other key from this class
        /// throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> ComponentAttributeMap()
        {
            return new Dictionary<string, string>() { { SystemProperty.ComponentDescription, "Description" }, { SystemProperty.ComponentPartNumber, "ComponentNo" }, { SystemProperty.ComponentPartRevision, "Revision" } };
        }
    }
}

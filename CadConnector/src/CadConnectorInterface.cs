/*
 * Declares the operations a CAD connector must implement, as a MarshalByRefObject so another
 * application domain reaches it through a proxy, not a copy.
 */
using System;

namespace CadConnector
{
    public abstract class CadConnectorInterface : MarshalByRefObject
    {
        /// <summary>
        /// 加载TopFile
        /// </summary>
        public abstract int LoadFile(string topComponentFilePath, string mcxFilePath, string password, bool updateProperties, bool showSaveDialog, bool bLoadToCad, bool loadStructureOnly, bool onMemoryMode);
        public abstract int AddComponent(string filePath, string mcxFilePath, bool updateProperties, bool loadStructureOnly, bool onMemoryMode);
        public abstract int ReplaceComponent(string filePath, string mcxFilePath, bool updateProperties, bool loadStructureOnly, bool onMemoryMode);
        public abstract int CreateMcxFile(string mcxFilePath);
        /// <summary>
        /// Empty body, so a call only checks that the proxy still reaches the object.
        /// </summary>
        public void Ping() { }
        /// <summary>
        /// Returning null gives an unlimited lease, so remoting never disconnects the object when
        /// idle.
        /// </summary>
        public override object InitializeLifetimeService() {
            return null;
        }
    }
}

// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellObject of the Windows API Code Pack
// (not served here). Only what Elysium.SolrevioLite/src/NgxConnector.cs uses: the name of the picked file.
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// The file picked in a save dialog, seen as a shell item.
    /// </summary>
    public class ShellObject
    {
        internal ShellObject(string path)
        {
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// The file's name with its extension, without the directory.
        /// </summary>
        public string Name { get; }
    }
}

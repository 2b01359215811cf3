using System.IO;
using System.IO.Compression;
using System.Linq;

namespace InstallerHelper
{
    /// <summary>
    /// Reads the first bytes of a file, to tell apart formats that share an extension (.prt, .asm
    /// of Creo, NX and Solid Edge; a 3DEXPERIENCE export under another extension).
    /// </summary>
    internal static class FileHeader
    {
        /// <summary>OLE compound document (structured storage), the container of NX and Solid Edge models.</summary>
        internal static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        internal static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };

        internal static bool StartsWith(string path, byte[] signature)
        {
            var header = new byte[signature.Length];
            using (var stream = File.OpenRead(path))
            {
                return stream.Read(header, 0, header.Length) == header.Length && header.SequenceEqual(signature);
            }
        }
    }

    /// <summary>NX part files are OLE compound documents; Creo's begin with a "#UGC:" text line.</summary>
    public static class Nx
    {
        public static bool IsNxFile(string path)
        {
            return FileHeader.StartsWith(path, FileHeader.CompoundFileSignature);
        }
    }

    /// <summary>Solid Edge documents are OLE compound documents; Creo's begin with a "#UGC:" text line.</summary>
    public static class SolidEdge
    {
        public static bool IsSolidEdgeFile(string path)
        {
            return FileHeader.StartsWith(path, FileHeader.CompoundFileSignature);
        }
    }

    /// <summary>
    /// 3DEXPERIENCE (CATIA V6) exports as 3D XML: a zip archive whose Manifest.xml names the root file.
    /// </summary>
    public static class V6
    {
        public static bool Is3DEXFile(string path)
        {
            if (!FileHeader.StartsWith(path, FileHeader.ZipSignature))
            {
                return false;
            }
            try
            {
                using (var archive = ZipFile.OpenRead(path))
                {
                    return archive.GetEntry("Manifest.xml") != null;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }
}

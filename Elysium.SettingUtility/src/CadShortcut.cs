/*
 * Builds Windows shell-link files by hand that run a given executable with the arguments for one
 * CAD id and version, and creates, finds or deletes them in a folder by a fixed name pattern. The
 * target folders come from GetDirectory, which uses the common Desktop and Programs folders unless
 * the override variable names a root. Create writes the bytes from CreateShellLink in one call,
 * replacing any earlier shortcut of the same name. Remove deletes one shortcut by id and version,
 * and RemoveAll deletes every file matching the prefix.
 */
using System;
using System.IO;
using System.Text;

namespace Elysium.SettingUtility
{
    /// <summary>
    /// CAD を起動するショートカット (.lnk) をデスクトップとプログラムメニューに作成・削除します。
    /// ショートカットは SolrevioProc.exe を /Command:LaunchCad /CadId: /CadVersion: で起動し、
    /// 名前は "Start CAD {CadId} {CadVersion}.lnk" です。作成は管理者として全ユーザーのフォルダーに行います。
    /// </summary>
    public static class CadShortcut
    {
        /// <summary>Set, it holds the folders Desktop and Programs used instead of the users' common ones.</summary>
        public const string ShortcutDirectoryVariable = "ELY_E3DS_SHORTCUT_DIR";
        /// <summary>
        /// Shared by GetPath and the RemoveAll search pattern, so every shortcut that Create makes
        /// is found by RemoveAll.
        /// </summary>
        private const string NamePrefix = "Start CAD ";

        public static string DesktopDirectory
        {
            get { return GetDirectory("Desktop", Environment.SpecialFolder.CommonDesktopDirectory); }
        }

        public static string GetProgramMenuDirectory(string directoryNameInProgramMenu)
        {
            // A null or empty subfolder name leaves the Programs folder itself.
            return Path.Combine(GetDirectory("Programs", Environment.SpecialFolder.CommonPrograms), directoryNameInProgramMenu ?? string.Empty);
        }

        private static string GetDirectory(string name, Environment.SpecialFolder folder)
        {
            var root = Environment.GetEnvironmentVariable(ShortcutDirectoryVariable);
            // With the variable set to R, Desktop resolves to R\Desktop and Programs to
            // R\Programs; when it is unset or empty, the common folders are used.
            return string.IsNullOrEmpty(root) ? Environment.GetFolderPath(folder) : Path.Combine(root, name);
        }

        public static string GetPath(string directory, string cadId, string cadVersion)
        {
            // For cadId "114" and cadVersion "V1" the name is "Start CAD 114 V1.lnk".
            return Path.Combine(directory, NamePrefix + cadId + " " + cadVersion + ".lnk");
        }

        /// <summary>Writes the shortcut that starts the CAD through solrevioProcExePath and returns its path.</summary>
        public static string Create(string directory, string solrevioProcExePath, string cadId, string cadVersion)
        {
            Directory.CreateDirectory(directory);
            var path = GetPath(directory, cadId, cadVersion);
            File.WriteAllBytes(path, CreateShellLink(solrevioProcExePath, "/Command:LaunchCad /CadId:" + cadId + " /CadVersion:" + cadVersion,
                Path.GetDirectoryName(solrevioProcExePath)));
            return path;
        }

        /// <summary>Removes the CAD's shortcut; false when there was none.</summary>
        public static bool Remove(string directory, string cadId, string cadVersion)
        {
            var path = GetPath(directory, cadId, cadVersion);
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>Removes every CAD shortcut of the folder.</summary>
        public static void RemoveAll(string directory)
        {
            // A missing folder is left alone and nothing is thrown.
            if (Directory.Exists(directory))
            {
                // Matches any .lnk whose name begins with the prefix, including ones not made by
                // Create.
                foreach (var path in Directory.GetFiles(directory, NamePrefix + "*.lnk"))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Shell Link (.lnk) 形式: ヘッダー、ローカルパスだけの LinkInfo、作業フォルダーと引数の文字列 (UTF-16)、終端。
        /// </summary>
        private static byte[] CreateShellLink(string targetPath, string arguments, string workingDirectory)
        {
            // The flags announce the optional parts written below: the LinkInfo block, then the
            // working-folder and argument strings, the latter two as UTF-16.
            const int HasLinkInfo = 0x02, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(HasLinkInfo | HasWorkingDir | HasArguments | IsUnicode);
            writer.Write(0x80);             // FileAttributes: normal
            writer.Write(new byte[24]);     // creation, access and write times
            writer.Write(0);                // FileSize
            writer.Write(0);                // IconIndex
            writer.Write(1);                // ShowCommand: SW_SHOWNORMAL
            writer.Write(new byte[12]);     // HotKey and reserved

            // The local base path is stored in the system's default ANSI code page and ends with
            // one zero byte, unlike the UTF-16 strings that follow.
            var basePath = Encoding.Default.GetBytes(targetPath);
            const int HeaderSize = 0x1C, VolumeIdSize = 0x11;
            // The LinkInfo header is seven 4-byte fields (0x1C bytes) and the volume block is 0x11
            // bytes. So for a 20-byte path the block is 28 + 17 + 20 + 2 = 67 bytes, the path
            // starts at offset 45, and the suffix offset 66 points at the final zero byte, an
            // empty suffix.
            writer.Write(HeaderSize + VolumeIdSize + basePath.Length + 2);   // LinkInfoSize
            writer.Write(HeaderSize);
            writer.Write(1);                                                // VolumeIDAndLocalBasePath
            writer.Write(HeaderSize);                                       // VolumeIDOffset
            writer.Write(HeaderSize + VolumeIdSize);                        // LocalBasePathOffset
            writer.Write(0);                                                // CommonNetworkRelativeLinkOffset
            writer.Write(HeaderSize + VolumeIdSize + basePath.Length + 1);  // CommonPathSuffixOffset
            writer.Write(VolumeIdSize);
            writer.Write(3);                                                // DRIVE_FIXED
            writer.Write(0);                                                // serial number
            writer.Write(0x10);                                             // VolumeLabelOffset
            writer.Write((byte)0);                                          // empty label
            writer.Write(basePath);
            writer.Write((byte)0);
            writer.Write((byte)0);                                          // empty CommonPathSuffix

            foreach (var text in new[] { workingDirectory, arguments })
            {
                // Each string is a 16-bit UTF-16 code-unit count followed by those code units,
                // with no terminating zero.
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
            }
            writer.Write(0);                                                // terminal block
            writer.Flush();
            return stream.ToArray();
        }
    }
}

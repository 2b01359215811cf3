/*
 * Gathers every .ini file under a folder tree as a named paramset entry. LoadParamsetList starts
 * the recursive FindParamset with the same folder as both root and current directory. Each call
 * adds its own folder's files before going into subfolders, so a folder's files come before those
 * of its children. Every entry is tagged with the caller's isSystem flag.
 */
using System.Collections.Generic;
using System.IO;

namespace Elysium.SolrevioLite.Model
{
    public class CanvasParamset
    {
        public string Name { get; set; }
        public string FilePath { get; set; }

        public static List<CanvasParamset> LoadParamsetList(string paramsetDir, bool isSystem)
        {
            var list = new List<CanvasParamset>();

            FindParamset(paramsetDir, paramsetDir, list, isSystem);

            return list;
        }

        public bool IsSystemParamset { get; set; }

        private static void FindParamset(string paramDirRoot, string paramDir, ICollection<CanvasParamset> list, bool isSystem)
        {
            // A missing folder adds nothing instead of throwing, so an absent root yields an empty
            // list.
            if (!Directory.Exists(paramDir)) { return; }

            foreach (string paramFile in Directory.GetFiles(paramDir, "*.ini"))
            {
                // Worked case: with root C:\p and file C:\p\a\b.ini, the directory C:\p\a minus
                // the trimmed root leaves \a, then a, giving the name a/b. A file directly in the
                // root gets an empty folder part and the name b.
                string name = Path.GetDirectoryName(paramFile).Substring(paramDirRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length).TrimStart('\\');
                var paramset = new CanvasParamset
                {
                    Name = Path.Combine(name, Path.GetFileNameWithoutExtension(paramFile)).Replace("\\", "/"),
                    FilePath = paramFile,
                    IsSystemParamset = isSystem
                };

                list.Add(paramset);
            }

            foreach (string dir in Directory.GetDirectories(paramDir))
            {
                FindParamset(paramDirRoot, dir, list, isSystem);
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// The folders last used in a file or folder dialog, oldest first, kept in a list of
    /// TranslationConfiguration's stored data. Adding a folder again moves it to the end.
    /// </summary>
    public class DirectoryHistory
    {
        private readonly List<string> _directories;

        public DirectoryHistory(List<string> directories)
        {
            _directories = directories;
        }

        public void Add(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                return;
            _directories.RemoveAll(item => string.Equals(item, directory, StringComparison.OrdinalIgnoreCase));
            _directories.Add(directory);
        }

        /// <summary>
        /// The folder added last, or null when there is none.
        /// </summary>
        public string GetLast()
        {
            return _directories.Count > 0 ? _directories[_directories.Count - 1] : null;
        }
    }
}

/*
 * Deletes a list of files and then their containing folder when disposed, so a using block can
 * clear out a working area on exit. Nothing is removed unless the flag given to the constructor
 * was true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Elysium.ComponentLib
{
    public sealed class AutoRemoveFile : IDisposable
    {
        List<string> _filePathList;
        bool _conditionToRemove = true;

        public AutoRemoveFile(string filePath, bool conditionToRemove)
        {
            _filePathList = new List<string> { filePath };
            _conditionToRemove = conditionToRemove;
        }

        public AutoRemoveFile(List<string> filePathList, bool conditionToRemove)
        {
            _filePathList = filePathList;
            _conditionToRemove = conditionToRemove;
        }

        public void Dispose()
        {
            if (_conditionToRemove == true)
            {
                try
                {
                    // The folder comes from the first path only and is deleted recursively, with
                    // everything in it. An empty list makes First throw. Any exception from
                    // deleting is caught and ignored.
                    string dir = Path.GetDirectoryName(_filePathList.First());
                    _filePathList.ForEach(File.Delete);

                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        }
    }
}

/*
 * Copies a file over a destination, first clearing read-only on an existing destination so the
 * overwrite can succeed. It returns false and reports the message through copyFailAction when the
 * copy itself fails.
 */
using System;
using System.IO;


namespace Elysium.ComponentLib
{
    public class FileCopyUtility
    {
        public static bool CopyOverwrite(string srcFilePath, string destFilePath, Action<string>copyFailAction = null, Action<string> prepareFailAction = null)
        {
            bool isModified;

            if(File.Exists(destFilePath))
            {
                // Set writable
                FileAttributesModifier.SetWritable(destFilePath, prepareFailAction, out isModified);
            }

            try
            {
                // コピー（上書き可）
                File.Copy(srcFilePath, destFilePath, true);
            }
            catch(Exception exp)
            {
                if (copyFailAction != null) copyFailAction(exp.Message);
                return false;
            }

            return true;
        }
    }
}

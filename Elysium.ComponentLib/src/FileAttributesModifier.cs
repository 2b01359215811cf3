/*
 * Turns a file's read-only attribute off or on. Each method reports through isModified whether it
 * actually changed the attribute, so a caller can put the old state back. Any exception is caught,
 * its message is passed to the optional callback, and the method returns false. Other attribute
 * bits are left as they were.
 */
using System;
using System.IO;

namespace Elysium.ComponentLib
{
    public class FileAttributesModifier
    {
        public static bool SetWritable(string filePath, Action<string> failAction, out bool isModified)
        {
            isModified = false;
            bool isGood = false;

            try
            {
                var fa = File.GetAttributes(filePath);
                // A file that is already writable returns true with isModified false.
                if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, fa & ~FileAttributes.ReadOnly);
                    isModified = true;
                }
                isGood = true;
            }
            catch (Exception exp)
            {
                // On failure isModified stays false, because the exception comes before the flag
                // is set.
                if (failAction != null) failAction(exp.Message);
            }

            return isGood;
        }

        public static bool SetReadOnly(string filePath, Action<string> failAction, out bool isModified)
        {
            isModified = false;
            bool isGood = false;

            try
            {
                var fa = File.GetAttributes(filePath);
                // A file that is already read-only returns true with isModified false.
                if ((fa & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, fa | FileAttributes.ReadOnly);
                    isModified = true;
                }
                isGood = true;
            }
            catch (Exception exp)
            {
                if (failAction != null) failAction(exp.Message);
            }

            return isGood;
        }
    }
}

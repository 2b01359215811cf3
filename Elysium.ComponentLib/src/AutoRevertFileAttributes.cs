/*
 * Makes a file writable for the span of a disposable scope and puts back its original attributes
 * on Dispose. The constructor captures the attributes, then calls
 * FileAttributesModifier.SetWritable, and Dispose restores them only if that call reported a
 * change and the file still exists.
 */
using System;
using System.IO;

namespace Elysium.ComponentLib {
    public class AutoRevertFileAttributes : IDisposable {
        public enum ModifyType {
            Writable = 0,
        }

        private bool _isChanged;
        /// <summary>
        /// Set when the path is null or empty, names no existing file, or its attributes can't be
        /// read, so SetWritable leaves the file untouched.
        /// </summary>
        private readonly bool _invalid;
        private readonly string _filePath;
        private readonly FileAttributes _fileAttributes;

        public AutoRevertFileAttributes(ModifyType type, string filePath) {
            _isChanged = false;
            _invalid = false;

            _filePath = filePath;
            if (string.IsNullOrEmpty(_filePath)) {
                _invalid = true;
            }

            if (!File.Exists(_filePath)) {
                _invalid = true;
            }

            try {
                _fileAttributes = File.GetAttributes(_filePath);
            } catch {
                // A read failure marks the instance invalid instead of throwing from the
                // constructor.
                _invalid = true;
            }

            switch (type) {
                case ModifyType.Writable:
                    SetWritable();
                    break;
            }
        }

        private bool SetWritable() {
            if (_invalid) {
                return false;
            }

            FileAttributesModifier.SetWritable(_filePath, null, out var isModified);

            // Only a cleared read-only flag lets Dispose restore the captured attributes.
            if (isModified) {
                _isChanged = true;
            }

            return true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            // Only a call with disposing true restores attributes.
            if (!disposing) return;
            if (!_isChanged) return;
            // A file deleted inside the scope is skipped; a failed restore is swallowed and leaves
            // _isChanged true.
            if (!File.Exists(_filePath)) return;

            try {
                File.SetAttributes(_filePath, _fileAttributes);
                _isChanged = false;
            } catch {
                // ignored
            }
        }
    }
}

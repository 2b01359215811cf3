using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Elysium.SolrevioLite
{
    /// <summary>
    /// Reads the names picked in a file dialog and sets the name its file-name box shows.
    /// </summary>
    internal class FileDialogSelectionAccessor
    {
        private readonly CommonFileDialog _dialog;

        public FileDialogSelectionAccessor(CommonFileDialog dialog)
        {
            _dialog = dialog;
        }

        /// <summary>
        /// Every picked name (several only for an open dialog with Multiselect); empty when none.
        /// </summary>
        public string[] GetFileNames()
        {
            if (_dialog is CommonOpenFileDialog openFileDialog)
            {
                return openFileDialog.FileNames.ToArray();
            }
            return _dialog.FileName == null ? new string[0] : new[] { _dialog.FileName };
        }

        /// <summary>
        /// The name the file-name box shows ("" clears it).
        /// </summary>
        public void SetFileName(string fileName)
        {
            _dialog.DefaultFileName = fileName;
        }
    }
}

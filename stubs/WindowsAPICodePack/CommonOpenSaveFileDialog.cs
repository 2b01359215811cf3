// Stand-in for the open and save dialogs of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Dialogs;
// not served here): the members Elysium.SolrevioLite/src/NgxConnector.cs uses, over the WinForms OpenFileDialog,
// FolderBrowserDialog and SaveFileDialog. See CommonFileDialog.cs.
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Picks one or several existing files, or a folder.
    /// </summary>
    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }

        /// <summary>
        /// Every file picked (the folder, for a folder picker).
        /// </summary>
        public IEnumerable<string> FileNames => PickedNames;

        private protected override bool KeepsSeveralNames => Multiselect && !IsFolderPicker;

        private protected override CommonDialog CreateDialog()
        {
            if (IsFolderPicker)
            {
                return new FolderBrowserDialog
                {
                    Description = Title ?? "",
                    SelectedPath = InitialDirectory ?? "",
                };
            }
            return SetUp(new OpenFileDialog { Multiselect = Multiselect, CheckFileExists = true });
        }
    }

    /// <summary>
    /// Picks the path of a file to write.
    /// </summary>
    public class CommonSaveFileDialog : CommonFileDialog
    {
        public bool OverwritePrompt { get; set; }

        /// <summary>
        /// The picked file, null before the user has picked one.
        /// </summary>
        public ShellObject FileAsShellObject => FileName == null ? null : new ShellObject(FileName);

        private protected override CommonDialog CreateDialog()
        {
            return SetUp(new SaveFileDialog { OverwritePrompt = OverwritePrompt });
        }
    }
}

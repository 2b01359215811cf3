/*
 * Routes confirmations, notifications and file or directory choices either to Windows Forms
 * dialogs or, when HeadlessMode is set, to fixed answers with no UI. In headless mode Confirm
 * returns the caller's fallback function and notifications are dropped. Selections feed
 * ModificationTargetPath to the callback, and CancelOnHeadlessMode suppresses that only in the two
 * file methods. Notifications go through the optional Notifier, and DirectorySelectionFunc can
 * replace the folder dialog. Each selection method hands its result to the caller's action instead
 * of returning the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Elysium.ApplicationBase.Model;

namespace Elysium.ApplicationBase
{
    public class UserInteraction
    {
        public bool HeadlessMode { get; set; }

        public bool CancelOnHeadlessMode { get; set; }

        public string ModificationTargetPath { get; set; }

        /// <summary>
        /// The func is consulted only in headless mode and defaults to true; with UI, the result is
        /// the user's Yes or No.
        /// </summary>
        public bool Confirm(string text, string caption, Func<bool> func = null)
        {
            if (func == null)
            {
                func = () => true;
            }
            if (HeadlessMode)
            {
                return func();
            }

            DialogResult result;
            // The temporary owner form is disposed as soon as the message box closes.
            using (var owner = new Form())
            {
                // メッセージボックスが前面に表示されるのを保証
                owner.TopMost = true;
                result = MessageBox.Show(owner, text, caption, MessageBoxButtons.YesNo);
                owner.TopMost = false;
            }
            return (result == DialogResult.Yes);
        }

        public Notifier Notifier { get; set; }

        public void NotifyInfo(string message, string caption)
        {
            if (HeadlessMode)
            {
                return;
            }

            if (Notifier != null)
            {
                Notifier.NotifyInfo(message, caption);
            }
        }

        public void NotifyError(string message, string caption)
        {
            if (HeadlessMode)
            {
                return;
            }
            if (Notifier != null)
            {
                Notifier.NotifyError(message, caption);
            }
        }

        public Func<string, string, DirectorySelectionResult> DirectorySelectionFunc { get; set; }

        /// <summary>
        /// Returns true only when action was invoked; in headless mode that always happens, even if
        /// CancelOnHeadlessMode is set.
        /// </summary>
        public bool SelectDirectory(string currentSelection, Action<string> action, string message)
        {
            if (HeadlessMode)
            {
                action(ModificationTargetPath);
                return true;
            }
            // Without a custom selector the standard folder dialog is used; a cancelled dialog
            // falls through to false.
            if (DirectorySelectionFunc == null)
            {
                var dialog = new FolderBrowserDialog { SelectedPath = currentSelection, Description = message };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    action(dialog.SelectedPath);
                    return true;
                }
            }
            else
            {
                var result = DirectorySelectionFunc(currentSelection, message);
                // A null result, or one with IsOk false, counts as a cancel.
                if (result != null)
                {
                    if (result.IsOk)
                    {
                        action(result.SelectedPath);
                        return true;
                    }
                }
            }
            return false;
        }

        public class DirectorySelectionResult
        {
            public DirectorySelectionResult()
            {
                // IsOk starts false, so a selector must set it explicitly to accept a path.
                IsOk = false;
            }

            public bool IsOk { get; set; }

            public string SelectedPath { get; set; }
        }

        /// <summary>
        /// Exceptions from the dialog or from action are caught; with UI they appear in a message
        /// box, and in headless mode they are dropped.
        /// </summary>
        public void SelectFile(string currentSelection, Action<string> action, List<KeyValuePair<string, List<string>>> displayNameToExtensionList = null, string initialDirectory = null)
        {
            try
            {
                if (HeadlessMode)
                {
                    if (!CancelOnHeadlessMode)
                    {
                        action(ModificationTargetPath);
                    }
                }
                else
                {
                    var dialog = new OpenFileDialog();

                    if (displayNameToExtensionList != null)
                    {
                        var filterItems = new List<string>();
                        // Each pair adds a label and its patterns, each extension prefixed with
                        // "*", so ("Text", [".txt", ".log"]) gives "Text|*.txt;*.log".
                        displayNameToExtensionList.ForEach(keyValue =>
                        {
                            filterItems.Add(keyValue.Key);
                            filterItems.Add(string.Join(";", keyValue.Value.ConvertAll(extension => "*" + extension).ToArray()));
                        });
                        dialog.Filter = string.Join("|", filterItems.ToArray());
                    }

                    if (!string.IsNullOrEmpty(currentSelection))
                    {
                        // An existing directory opens the dialog inside it with no file name; any
                        // other path is split, so C:\data\a.txt gives directory C:\data and name
                        // a.txt.
                        if (Directory.Exists(currentSelection))
                        {
                            dialog.InitialDirectory = currentSelection;
                            dialog.FileName = "";
                        }
                        else
                        {
                            var dirName = Path.GetDirectoryName(currentSelection);

                            // GetDirectoryName returns null for a root such as C:\, which leaves
                            // the dialog's default directory.
                            if (dirName != null)
                            {
                                dialog.InitialDirectory = dirName;
                            }

                            dialog.FileName = Path.GetFileName(currentSelection);
                        }
                    }
                    else if (!string.IsNullOrEmpty(initialDirectory))
                    {
                        // initialDirectory applies only when currentSelection is empty.
                        dialog.InitialDirectory = initialDirectory;
                    }

                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        action(dialog.FileName);
                    }
                }
            }
            catch (Exception e)
            {
                if (!HeadlessMode)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// filterIndex is 1-based, as the dialog expects; action receives a 0-based index, and 0 in
        /// headless mode.
        /// </summary>
        public void SelectFileForSave(string currentSelection, Action<string, int> action, List<KeyValuePair<string, List<string>>> displayNameToExtensionList = null, int filterIndex = 1)
        {
            try
            {
                if (HeadlessMode)
                {
                    if (!CancelOnHeadlessMode)
                    {
                        action(ModificationTargetPath, 0);
                    }
                }
                else
                {
                    var dialog = new SaveFileDialog { FileName = currentSelection };

                    if (displayNameToExtensionList != null)
                    {
                        var filterItems = new List<string>();
                        displayNameToExtensionList.ForEach(keyValue =>
                        {
                            filterItems.Add(keyValue.Key);
                            filterItems.Add(string.Join(";", keyValue.Value.ConvertAll(extension =>
                            {
                                // 拡張子が * を含んでいる場合は，*を削除する．
                                if (extension.EndsWith("*"))
                                {
                                    // TrimEnd removes every trailing asterisk, so ".bak*" yields
                                    // "*.bak" and ".bak**" does too.
                                    extension = extension.TrimEnd('*');
                                }
                                return "*" + extension;
                            }).ToArray()));
                        });
                        dialog.Filter = string.Join("|", filterItems.ToArray());
                        // The index is applied only together with a caller-supplied filter list.
                        dialog.FilterIndex = filterIndex;
                    }
                    else
                    {
                        // Without a list a single catch-all filter is used and filterIndex is
                        // ignored.
                        dialog.Filter = @"All Files|*.*";
                    }

                    if (!string.IsNullOrEmpty(currentSelection))
                    {
                        if (Directory.Exists(currentSelection))
                        {
                            dialog.InitialDirectory = currentSelection;
                            dialog.FileName = "";
                        }
                        else
                        {
                            var dirName = Path.GetDirectoryName(currentSelection);

                            if (dirName != null)
                            {
                                dialog.InitialDirectory = dirName;
                            }

                            dialog.FileName = Path.GetFileName(currentSelection);
                        }
                    }

                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // Converts the dialog's 1-based FilterIndex to 0-based, so choosing the
                        // first filter yields 0.
                        action(dialog.FileName, dialog.FilterIndex - 1);
                    }
                }
            }
            catch (Exception e)
            {
                if(!HeadlessMode)
                    MessageBox.Show(e.Message);
            }
        }
    }
}

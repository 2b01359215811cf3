// Stand-in for the common file dialog of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Dialogs;
// not served here). Only the members Elysium.SolrevioLite/src/NgxConnector.cs uses, written from those callers, over the
// WinForms OpenFileDialog / SaveFileDialog / FolderBrowserDialog: it shows a real dialog and hands back
// what the user picked.
// Where a WinForms dialog offers less than the callers use:
// - Extra controls (Controls) are shown in a small tool window beside the open dialog; their handlers
//   run on the dialog's thread while it is open.
// - DialogOpening is raised once the dialog's own message loop runs.
// - FileTypeChanged and SelectionChanged cannot be raised while a WinForms dialog is open: when the
//   user presses OK, FileTypeChanged is raised if the picked file type differs from the one the dialog
//   opened with, then the picked names are taken (Multiselect as the handlers left it) and
//   SelectionChanged is raised; only then does ShowDialog return.
// - AddToMostRecentlyUsedList is kept but not passed on: the WinForms dialogs always add to the list.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2,
    }

    /// <summary>
    /// A file type offered by the dialog: a display name and a comma-separated list of extensions
    /// (".stp", "*.stp" and "stp" are alike).
    /// </summary>
    public class CommonFileDialogFilter
    {
        private readonly string _displayName;
        private readonly List<string> _patterns;

        public CommonFileDialogFilter(string rawDisplayName, string extensionList)
        {
            _displayName = rawDisplayName;
            _patterns = (extensionList ?? "").Split(',', ';')
                .Select(ext => ext.Trim().TrimStart('*').TrimStart('.'))
                .Where(ext => ext.Length > 0)
                .Select(ext => ext == "*" ? "*.*" : "*." + ext)
                .ToList();
            if (!_patterns.Any())
                _patterns.Add("*.*");
        }

        // One entry of FileDialog.Filter: "STEP (*.stp;*.step)|*.stp;*.step".
        internal string ToFilterEntry()
        {
            var patterns = string.Join(";", _patterns);
            return $"{_displayName} ({patterns})|{patterns}";
        }
    }

    public class CommonFileDialogFilterCollection : Collection<CommonFileDialogFilter>
    {
    }

    public class CommonFileDialogControlCollection<T> : Collection<T> where T : CommonFileDialogControl
    {
    }

    /// <summary>
    /// What the open and save dialogs share.
    /// </summary>
    public abstract class CommonFileDialog : IDisposable
    {
        private readonly List<string> _fileNames = new List<string>();
        private CommonDialog _dialog;

        public string Title { get; set; }
        public string DefaultExtension { get; set; }
        public string DefaultFileName { get; set; }
        public string InitialDirectory { get; set; }
        public bool RestoreDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; } = true;
        public bool EnsurePathExists { get; set; }

        /// <summary>
        /// The (first) file or folder picked, null before the user has picked one.
        /// </summary>
        public string FileName => _fileNames.FirstOrDefault();

        /// <summary>
        /// The picked file type, counted from 1 in the order of Filters.
        /// </summary>
        public int SelectedFileTypeIndex { get; private set; } = 1;

        public CommonFileDialogFilterCollection Filters { get; } = new CommonFileDialogFilterCollection();
        public CommonFileDialogControlCollection<CommonFileDialogControl> Controls { get; } = new CommonFileDialogControlCollection<CommonFileDialogControl>();

        public event EventHandler DialogOpening;
        public event EventHandler FileTypeChanged;
        public event EventHandler SelectionChanged;

        private protected IEnumerable<string> PickedNames => _fileNames;

        // Several names are kept only where the open dialog allows them.
        private protected virtual bool KeepsSeveralNames => false;

        // The WinForms dialog for one showing, set up from this dialog's properties.
        private protected abstract CommonDialog CreateDialog();

        /// <summary>
        /// Forgets the file(s) picked so far.
        /// </summary>
        public void ResetUserSelections()
        {
            _fileNames.Clear();
        }

        public CommonFileDialogResult ShowDialog()
        {
            return ShowDialog(IntPtr.Zero);
        }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            _dialog?.Dispose();
            _dialog = CreateDialog();
            var shownIndex = SelectedFileTypeIndex;
            DialogResult answer;
            using (var panel = ControlPanel.Open(Title, Controls))
            using (var opening = new Timer { Interval = 1 })
            {
                // The timer ticks inside the dialog's message loop, that is once the dialog opens.
                opening.Tick += (s, e) =>
                {
                    opening.Stop();
                    // A modal loop disables the thread's other windows: the panel must stay usable.
                    // Turning Enabled off and on again enables its window anew.
                    if (panel != null)
                    {
                        panel.Enabled = false;
                        panel.Enabled = true;
                    }
                    DialogOpening?.Invoke(this, EventArgs.Empty);
                };
                opening.Start();
                answer = ownerWindowHandle == IntPtr.Zero
                    ? _dialog.ShowDialog()
                    : _dialog.ShowDialog(new OwnerWindow(ownerWindowHandle));
            }
            if (answer != DialogResult.OK)
                return CommonFileDialogResult.Cancel;

            string[] names;
            if (_dialog is FileDialog fileDialog)
            {
                if (Filters.Any())
                    SelectedFileTypeIndex = fileDialog.FilterIndex;
                names = fileDialog.FileNames;
            }
            else
            {
                names = new[] { ((FolderBrowserDialog)_dialog).SelectedPath };
            }
            if (SelectedFileTypeIndex != shownIndex)
                FileTypeChanged?.Invoke(this, EventArgs.Empty);
            _fileNames.Clear();
            _fileNames.AddRange(KeepsSeveralNames ? names : names.Take(1));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            return CommonFileDialogResult.Ok;
        }

        // The settings both WinForms file dialogs take.
        private protected T SetUp<T>(T dialog) where T : FileDialog
        {
            dialog.Title = Title ?? "";
            dialog.InitialDirectory = InitialDirectory ?? "";
            dialog.FileName = DefaultFileName ?? "";
            dialog.DefaultExt = (DefaultExtension ?? "").TrimStart('*').TrimStart('.');
            dialog.AddExtension = true;
            dialog.RestoreDirectory = RestoreDirectory;
            dialog.CheckPathExists = EnsurePathExists;
            if (Filters.Any())
            {
                dialog.Filter = string.Join("|", Filters.Select(filter => filter.ToFilterEntry()));
                dialog.FilterIndex = SelectedFileTypeIndex;
            }
            return dialog;
        }

        public void Dispose()
        {
            _dialog?.Dispose();
            _dialog = null;
        }

        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// A small tool window that holds the dialog's visible extra controls while it is open:
        /// shown beside it, on top, without taking the focus from it.
        /// </summary>
        private sealed class ControlPanel : Form
        {
            private ControlPanel(string title, IEnumerable<CommonFileDialogControl> controls)
            {
                Text = title ?? "";
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                ControlBox = false;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var flow = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    AutoSize = true,
                    Padding = new Padding(8),
                };
                foreach (var control in controls)
                    flow.Controls.Add(control.CreateControl());
                Controls.Add(flow);
            }

            protected override bool ShowWithoutActivation => true;

            // Null when no extra control is visible.
            internal static ControlPanel Open(string title, IEnumerable<CommonFileDialogControl> controls)
            {
                var visible = controls.Where(control => control.Visible).ToList();
                if (!visible.Any())
                    return null;
                var panel = new ControlPanel(title, visible);
                panel.Show();
                return panel;
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // At the right edge of the screen the dialog opens on, halfway down.
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                Location = new Point(area.Right - Width - 16, area.Top + (area.Height - Height) / 2);
            }
        }
    }
}

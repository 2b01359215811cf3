// Stand-in for the dialog controls of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Dialogs.Controls;
// not served here). Only what Elysium.SolrevioLite/src/NgxConnector.cs uses: a button added to a file dialog.
// A WinForms common dialog takes no extra controls, so CommonFileDialog shows them in a small
// tool window beside the dialog while it is open (see ControlPanel in CommonFileDialog.cs).
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    /// <summary>
    /// A control added to a file dialog through CommonFileDialog.Controls.
    /// </summary>
    public abstract class CommonFileDialogControl
    {
        /// <summary>
        /// Whether the control is shown the next time the dialog opens.
        /// </summary>
        public bool Visible { get; set; } = true;

        internal abstract Control CreateControl();
    }

    /// <summary>
    /// A push button whose Click is raised while the dialog is open.
    /// </summary>
    public class CommonFileDialogButton : CommonFileDialogControl
    {
        private readonly string _text;

        public CommonFileDialogButton(string text)
        {
            _text = text;
        }

        public event EventHandler Click;

        internal override Control CreateControl()
        {
            var button = new Button { Text = _text, AutoSize = true };
            button.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty);
            return button;
        }
    }
}

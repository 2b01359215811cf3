using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Message with a check box and the buttons of MessageDialogWithCheckBoxViewModel; the view model closes it through RequestClose.
    /// </summary>
    public partial class MessageDialogWithCheckBox : Window
    {
        public MessageDialogWithCheckBox()
        {
            InitializeComponent();
        }
    }
}

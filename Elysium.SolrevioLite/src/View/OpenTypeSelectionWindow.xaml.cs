using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Asks whether to import from the file system or from the PDM (OpenTypeSelectionViewModel).
    /// </summary>
    public partial class OpenTypeSelectionWindow : Window
    {
        public OpenTypeSelectionWindow()
        {
            InitializeComponent();
        }
    }
}

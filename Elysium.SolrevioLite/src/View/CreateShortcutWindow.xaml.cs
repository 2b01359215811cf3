using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Chooses the CAD versions and the places (desktop, program menu) of the CAD start-up shortcuts (CreateShortcutViewModel).
    /// </summary>
    public partial class CreateShortcutWindow : Window
    {
        public CreateShortcutWindow()
        {
            InitializeComponent();
        }
    }
}

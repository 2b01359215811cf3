using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Edits the batch options of one CAD version (ElybatchConfigurationListViewModel).
    /// </summary>
    public partial class ElybatchConfigurationWindow : Window
    {
        public ElybatchConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}

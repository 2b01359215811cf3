using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Install folder and custom directory file of an NX version (NxConfigurationViewModel).
    /// </summary>
    public partial class NxConfigurationWindow : Window
    {
        public NxConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Install folder and environment file of a CATIA V5 / V6 version (CatiaV5ConfigurationViewModel).
    /// </summary>
    public partial class CatiaV5ConfigurationWindow : Window
    {
        public CatiaV5ConfigurationWindow()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Product name, version, copyright and the third-party notices link (AboutViewModel).
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}

using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Lets the user pick the output file type (SelectFileTypeViewModel); the caller closes it on RequestClose and reads IsOk.
    /// </summary>
    public partial class SelectCadWindow : Window
    {
        public SelectCadWindow()
        {
            InitializeComponent();
        }
    }
}

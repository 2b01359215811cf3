using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Checks a model out of the PDM through an ATS scenario (PlmExportViewModel).
    /// </summary>
    public partial class PlmExportWindow : Window
    {
        public PlmExportWindow()
        {
            InitializeComponent();
        }
    }
}

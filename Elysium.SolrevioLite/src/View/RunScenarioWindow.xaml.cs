using System.Windows;

namespace Elysium.SolrevioLite.View
{
    /// <summary>
    /// Picks the scenario and its parameter set and runs it (RunScenarioViewModel).
    /// </summary>
    public partial class RunScenarioWindow : Window
    {
        public RunScenarioWindow()
        {
            InitializeComponent();
        }
    }
}

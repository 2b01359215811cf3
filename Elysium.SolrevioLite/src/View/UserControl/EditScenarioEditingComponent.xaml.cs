namespace Elysium.SolrevioLite.View.UserControl
{
	/// <summary>
	/// One step of the scenario being edited: the component chosen from the controller setting's
	/// list (EditScenarioEditingComponentViewModel, set as DataContext by EditScenarioWindow).
	/// </summary>
	public partial class EditScenarioEditingComponent : System.Windows.Controls.UserControl
	{
		public EditScenarioEditingComponent()
		{
			InitializeComponent();
		}
	}
}

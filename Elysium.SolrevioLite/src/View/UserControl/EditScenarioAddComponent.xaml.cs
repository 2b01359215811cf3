namespace Elysium.SolrevioLite.View.UserControl
{
	/// <summary>
	/// The slot EditScenarioWindow puts before, between and after the editing components.
	/// </summary>
	public partial class EditScenarioAddComponent : System.Windows.Controls.UserControl
	{
		public EditScenarioAddComponent()
		{
			InitializeComponent();
		}
	}
}

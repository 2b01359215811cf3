namespace Elysium.SolrevioLite.View.UserControl
{
	/// <summary>
	/// One translation parameter (AdvancedOptionViewModel, set as DataContext by OptionWindow):
	/// its name, the editor AdvancedOptionValueDataTemplateSelector picks, and the use-default
	/// switch.
	/// </summary>
	public partial class AdvancedOptionParameter : System.Windows.Controls.UserControl
	{
		public AdvancedOptionParameter()
		{
			InitializeComponent();
		}
	}
}

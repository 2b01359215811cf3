/*
 * Gives the control keyboard focus once it has loaded, using a Loaded handler hooked in the
 * constructor after the XAML parts are built.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elysium.SolrevioLite.View.UserControl
{
	public partial class OkCancelYesNo : System.Windows.Controls.UserControl
	{
		public OkCancelYesNo()
		{
			InitializeComponent();
			Loaded += UserControl_Loaded;
		}

		private void UserControl_Loaded( object sender, RoutedEventArgs e )
		{
			this.Focus();
		}
	}
}

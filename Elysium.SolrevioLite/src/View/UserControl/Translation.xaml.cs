/*
 * Builds the translation view and, only when the developer menu is enabled in preferences, adds
 * one extra context-menu item bound to the OpenAtsJobCommandViewModel of the inherited data
 * context.
 */
using System.Windows.Controls;
using System.Windows.Data;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioLite.View.UserControl
{
	public partial class Translation : System.Windows.Controls.UserControl
	{
		public Translation()
		{
			InitializeComponent();

			if ( Preference.IsDevMenuEnabledStatic )
			{
				MenuItem devMenu = new MenuItem();
				BindingOperations.SetBinding(
					devMenu,
					DataContextProperty,
					new Binding { Path = new System.Windows.PropertyPath( "OpenAtsJobCommandViewModel" ) } );
				// Header and Command resolve against the item's own DataContext, which the binding
				// above sets to OpenAtsJobCommandViewModel.
				BindingOperations.SetBinding(
					devMenu,
					MenuItem.HeaderProperty,
					new Binding { Path = new System.Windows.PropertyPath( "DisplayName" ) } );
				BindingOperations.SetBinding(
					devMenu,
					MenuItem.CommandProperty,
					new Binding { Path = new System.Windows.PropertyPath( "Command" ) } );
				// Index 2 requires the XAML menu to already hold at least two items, otherwise
				// Insert throws.
				TranslationContextMenu.Items.Insert( 2, devMenu );
			}
		}
	}
}

/*
 * Backs the developer menu. It holds a PLM export view model built from the same preferences and
 * is visible only while those preferences enable the developer menu.
 */
using System.Windows;

using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioLite.ViewModel
{
	public class DevViewModel : ViewModelBase
	{
		public PlmExportViewModel PlmExportViewModel { get; set; }
		private readonly PreferenceViewModel _preferenceViewModel;
		public Visibility Visibility
		{
			get
			{
				// The preference is read on each get, but no change is announced, so the view
				// updates only when it rebinds.
				if (!_preferenceViewModel.Preference.IsDevMenuEnabled)
				{
					return Visibility.Collapsed;
				}
				else
				{
					return Visibility.Visible;
				}
			}
		}

		public DevViewModel(PreferenceViewModel preferenceViewModel)
		{
			this._preferenceViewModel = preferenceViewModel;
			this.PlmExportViewModel = new PlmExportViewModel(preferenceViewModel);
		}

	}
}

/*
 * Presents one CAD configuration list in the preferences view: its label, two on-memory mode
 * switches that write straight through to the wrapped list, and visibilities derived from whether
 * each mode is supported. The advanced-option area shows when at least one of the two mode
 * settings is visible and collapses when neither is. A separate list of per-version view models
 * starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using Solrevio.Model.AdcSetting;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;

namespace Elysium.SolrevioLite.ViewModel
{
	public class CadPreferenceViewModel : ViewModelBase
	{
		private readonly Preference.CadConfigurationList _cadConfigurationList;
		public CadPreferenceViewModel(Preference.CadConfigurationList cadConfigurationList)
		{
			_cadConfigurationList = cadConfigurationList;
		}
		// The window that builds each version's CadVersionPreferenceViewModel (it needs the owner window) adds them here.
		public List<CadVersionPreferenceViewModel> CadVersionPreferenceViewModelList { get; set; } = new List<CadVersionPreferenceViewModel>();
		public string Label
		{
			get
			{
				return _cadConfigurationList.Label;
			}
		}
		public bool IsOnMemoryMode
		{
			get
			{
				return _cadConfigurationList.IsOnMemoryMode;
			}
			set
			{
				if (_cadConfigurationList.IsOnMemoryMode != value)
				{
					// The wrapped configuration object is changed directly, and notification is
					// raised only on an actual change.
					_cadConfigurationList.IsOnMemoryMode = value;
					OnPropertyChanged("IsOnMemoryMode");
				}
			}
		}
		public System.Windows.Visibility OnMemoryModeSettingVisibility
		{
			get
			{
				// This follows support only, not whether the mode is switched on. No notification
				// is raised for it, so the view reads it when binding.
				if (!IsOnMemoryModeSupported)
				{
					return System.Windows.Visibility.Collapsed;
				}
				return System.Windows.Visibility.Visible;
			}
		}
		public bool IsOnMemoryModeSupported
		{
			get
			{
				return _cadConfigurationList.IsOnMemoryModeSupported;
			}
		}
		public bool IsWriterOnMemoryMode
		{
			get
			{
				return _cadConfigurationList.IsWriterOnMemoryMode;
			}
			set
			{
				if (_cadConfigurationList.IsWriterOnMemoryMode != value)
				{
					_cadConfigurationList.IsWriterOnMemoryMode = value;
					OnPropertyChanged("IsWriterOnMemoryMode");
				}
			}
		}
		public System.Windows.Visibility WriterOnMemoryModeSettingVisibility
		{
			get
			{
				if (!IsWriterOnMemoryModeSupported)
				{
					return System.Windows.Visibility.Collapsed;
				}
				return System.Windows.Visibility.Visible;
			}
		}
		public bool IsWriterOnMemoryModeSupported
		{
			get
			{
				return _cadConfigurationList.IsWriterOnMemoryModeSupported;
			}
		}
		public System.Windows.Visibility AdvancedOptionVisibility
		{
			get
			{
				// If on-memory mode is supported but writer mode is not, Visible and Collapsed
				// give Visible; if both are unsupported, the area collapses.
				if(!new System.Windows.Visibility[]{OnMemoryModeSettingVisibility,WriterOnMemoryModeSettingVisibility}.Any(v => v == System.Windows.Visibility.Visible))
				{
					return System.Windows.Visibility.Collapsed;
				}
				else
				{
					return System.Windows.Visibility.Visible;
				}
			}
		}
	}
}

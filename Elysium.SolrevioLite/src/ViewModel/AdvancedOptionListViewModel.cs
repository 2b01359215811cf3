/*
 * Groups the advanced options for one step and section. The step, section, service and internal
 * flag are fixed at construction. The name can be set at any time. The enabled flag and the extra
 * text notify the view when they change. The option collection starts empty and is filled by
 * callers.
 */
using System;
using System.Collections.ObjectModel;

using Solrevio.Model.AdcSetting;
using Elysium.ApplicationBase;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class AdvancedOptionListViewModel : WorkspaceViewModel
	{
		private OptionViewModel.Steps _step;
		private String _sectionName;
		private String _service;
		private Boolean _isInternal;
		private Boolean _isAdvancedListEnabled;
		private String _additionalText;

		/// <summary>
		/// The list starts enabled and its extra text starts empty rather than null.
		/// </summary>
		public AdvancedOptionListViewModel( OptionViewModel.Steps step, String sectionName, String service, Boolean isInternal ) : base()
		{
			AdvancedOptions = new ObservableCollection<AdvancedOptionViewModel>();
			this._additionalText = string.Empty;
			this._step = step;
			this._sectionName = sectionName;
			this._service = service;
			this._isInternal = isInternal;
			this._isAdvancedListEnabled = true;
		}
		public OptionViewModel.Steps Steps { get { return _step; } }
		public String SectionName { get { return _sectionName; } }
		public String Service { get { return _service; } }
		public Boolean IsInternal { get { return _isInternal; } }
		public String Name { get; set; }
		public Boolean IsAdvancedListEnabled
		{
			get
			{
				return _isAdvancedListEnabled;
			}
			set
			{
				// Notification is raised only on an actual change, so assigning the current value
				// refreshes nothing.
				if ( this._isAdvancedListEnabled != value )
				{
					this._isAdvancedListEnabled = value;
					this.OnPropertyChanged( "IsAdvancedListEnabled" );
				}
			}
		}

		public string AdditionalText
		{
			get
			{
				return this._additionalText;
			}
			set
			{
				if (this._additionalText != value)
				{
					this._additionalText = value;
					this.OnPropertyChanged("AdditionalText");
				}
			}
		}
		/// <summary>
		/// The setter raises no notification, so a replacement collection assigned after binding is
		/// not seen by the view; add to the existing one instead.
		/// </summary>
		public ObservableCollection<AdvancedOptionViewModel> AdvancedOptions { get; set; }
	}
}

/*
 * Lets the user edit batch settings of one CAD version, one item per definition key and direction,
 * each item reading and writing one entry of a ConfigurationCad's parameters. The list dialog
 * works on duplicates of the items held by the CAD version preference, each backed by its own
 * copied ConfigurationCad, so edits stay local. OK walks the original items, finds the duplicate
 * with the same Key and Type and copies its Value back; Cancel only closes. Each item stores its
 * value under ElybatchConfigPrefix + Type + "_" + Key and shows a directory picker, a file picker
 * or neither according to the Type of its matching definition.
 */
using Solrevio.Model.SolrevioConfigSetting;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using static Elysium.SolrevioLite.Model.Preference;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel
{
	public class ElybatchConfigurationListViewModel : WorkspaceViewModel
	{
		private readonly CadVersionPreferenceViewModel _cadVersionPreference;
		private ElybatchConfigurationViewModel _selectedElybatchConfigurationViewModel;
		private CommandViewModel _okCommandViewModel;
		private CommandViewModel _cancelCommandViewModel;

		public List<ElybatchConfigurationViewModel> ElybatchConfigurationViewModelList { get; set; }

		public ElybatchConfigurationListViewModel(CadVersionPreferenceViewModel cadVersionPreference, PreferenceViewModel preferenceViewModel, string cadId)
		{
			this._cadVersionPreference = cadVersionPreference;
			// Duplicate gives each copy its own ConfigurationCad, so changes made here reach the
			// originals only through OK.
			this.ElybatchConfigurationViewModelList = cadVersionPreference.ElybatchConfigurationViewModelList.ConvertAll<ElybatchConfigurationViewModel>(elybatchConfiguration =>
			{
				return elybatchConfiguration.Duplicate();
			});
		}

		#region Workspace overrides

		public override string DisplayName
		{
			get
			{
				return this._cadVersionPreference.CadVersionDisplayName;
			}
		}

		#endregion Workspace overrides

		public ElybatchConfigurationViewModel SelectedElybatchConfigurationViewModel
		{
			get
			{
				return this._selectedElybatchConfigurationViewModel;
			}
			set
			{
				if (this._selectedElybatchConfigurationViewModel != value)
				{
					this._selectedElybatchConfigurationViewModel = value;
					base.OnPropertyChanged("SelectedElybatchConfigurationViewModel");
				}
			}
		}

		public CommandViewModel OkCommandViewModel
		{
			get
			{
				if (_okCommandViewModel == null)
				{
					_okCommandViewModel = new CommandViewModel(
						Elysium.ApplicationBase.Properties.Resources.Ok,
						new RelayCommand(param =>
						{
							this._cadVersionPreference.ElybatchConfigurationViewModelList.ForEach(config =>
							{
								// Both Key and Type must match because the same key can exist once
								// for reader and once for writer; an original without a match
								// keeps its value.
								ElybatchConfigurationViewModel target = ElybatchConfigurationViewModelList.FirstOrDefault(c => { return c.Key == config.Key && c.Type == config.Type; });
								if (target != null)
								{
									// Assigning through Value writes into the original item's
									// ConfigurationCad and raises its change notification.
									config.Value = target.Value;
								}
							});
							base.OnRequestClose();
						}));
				}
				return _okCommandViewModel;
			}
		}

		public CommandViewModel CancelCommandViewModel
		{
			get
			{
				if (_cancelCommandViewModel == null)
				{
					_cancelCommandViewModel = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.Cancel, new RelayCommand(param =>
					{
						base.OnRequestClose();
					}));
				}
				return _cancelCommandViewModel;
			}
		}
	}

	public class ElybatchConfigurationViewModel : ViewModelBase
	{
		private readonly ConfigurationCad _configurationCad;
		private readonly UserInteraction _userInteraction;
		private readonly Config _config;
		private readonly string _type;

		private DirectorySelectionCommandViewModel _directorySelectionCommandViewModel;
		private FileSelectionCommandViewModel _fileSelectionCommandViewModel;

		public ElybatchConfigurationViewModel(ConfigurationCad configurationCad, string key, string type, UserInteraction userInteraction)
		{
			this._configurationCad = configurationCad;
			this.Key = key;
			this._type = type;
			this._userInteraction = userInteraction;
			// If several definitions share the key the last one wins; with none, _config stays
			// null, both pickers collapse and HelpMessage is null.
			foreach(Config c in _configurationCad.ConfigDefinitionList)
			{
				if(c.Key == this.Key)
				{
					_config = c;
				}
			}
		}

		public string Type
		{
			get
			{
				return this._type;
			}
		}

		public string TypeLabel
		{
			get
			{
				if(this.ForWriter)
				{
					return "CAD2ENF";
				}
				else if(this.ForReader)
				{
					return "ENF2CAD";
				}
				else
				{
					// Reached for any type other than "writer" or "reader".
					return null;
				}
			}
		}

		public bool ForWriter
		{
			get
			{
				return this._type == "writer";
			}
		}

		public bool ForReader
		{
			get
			{
				return this._type == "reader";
			}
		}

		public string Key { get; private set; }

		public override string DisplayName
		{
			get
			{
				// underscore is used for access key in WPF control, so double character to prevent this.
				return this.Key.Replace("_", "__");
			}
		}

		public string Value
		{
			get
			{
				// Scans for the composed key; for Key "Tol" and Type "reader" it looks for the
				// prefix followed by "reader_Tol", and gives null when absent.
				foreach(KeyValuePair<string, string> kvp in _configurationCad.ConfigurationParameterDictionary)
				{
					if(kvp.Key == ConfigurationCad.ElybatchConfigPrefix + Type + "_" + Key)
					{
						return kvp.Value;
					}
				}
				return null;
			}
			set
			{
				// Writes without comparing, adding the entry if missing, and raises the
				// notification even when the value is unchanged.
				string key = ConfigurationCad.ElybatchConfigPrefix + Type + "_" + Key;
				_configurationCad.ConfigurationParameterDictionary[key] = value;
				OnPropertyChanged("Value");
			}
		}

		public DirectorySelectionCommandViewModel DirectorySelectionCommandViewModel
		{
			get
			{
				if (this._directorySelectionCommandViewModel == null)
				{
					this._directorySelectionCommandViewModel = new DirectorySelectionCommandViewModel("...", _userInteraction, () => { return Value; }, path =>
					{
						Value = path;
					});
				}
				return this._directorySelectionCommandViewModel;
			}
		}

		public Visibility DirectorySelectionVisibility
		{
			get
			{
				// The directory picker shows only when the matching definition's Type is
				// "directory".
				if(this._config == null)
				{
					return Visibility.Collapsed;
				}
				else
				{
					if(this._config.Type != "directory")
					{
						return Visibility.Collapsed;
					}
					return Visibility.Visible;
				}
			}
		}

		public FileSelectionCommandViewModel FileSelectionCommandViewModel
		{
			get
			{
				if (this._fileSelectionCommandViewModel == null)
				{
					this._fileSelectionCommandViewModel = new FileSelectionCommandViewModel("...", _userInteraction, () => { return Value; }, (path, index) =>
					{
						Value = path;
					}, false);
				}
				return this._fileSelectionCommandViewModel;
			}
		}

		public Visibility FileSelectionVisibility
		{
			get
			{
				// The file picker shows only when the matching definition's Type is "file".
				if(this._config == null)
				{
					return Visibility.Collapsed;
				}
				else
				{
					if(this._config.Type != "file")
					{
						return Visibility.Collapsed;
					}
					return Visibility.Visible;
				}
			}
		}

		public string HelpMessage
		{
			get
			{
				if(this._config != null)
				{
					// The description is chosen by the two-letter UI language code of the current
					// thread, such as "en".
					string lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
					return this._config.GetDescription(lang);
				}
				return null;
			}
		}

		public ElybatchConfigurationViewModel Duplicate()
		{
			// The new ConfigurationCad takes the same id, version, display name and definition
			// list, and every parameter is copied into it, so the duplicate can be edited without
			// touching this item's data.
			ConfigurationCad copy = new ConfigurationCad(_configurationCad.CadId, _configurationCad.CadVersion, _configurationCad.CadVersionDisplayName, _configurationCad.ConfigDefinitionList, null);
			foreach(var kvp in _configurationCad.ConfigurationParameterDictionary)
			{
				copy.ConfigurationParameterDictionary[kvp.Key] = kvp.Value;
			}
			return new ElybatchConfigurationViewModel(copy, this.Key, this.Type, this._userInteraction);
		}
	}
}

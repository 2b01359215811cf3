/*
 * Edits one CAD's install directory and parameters on a working copy, so the caller's
 * ConfigurationCad is left alone until OK. The constructor builds a new ConfigurationCad from the
 * id, version, display name and definitions, then copies the install directory and every parameter
 * entry into it. The setter and the folder picker write only to that copy. OK copies the install
 * directory back, hands over the working parameter dictionary object itself and asks to close;
 * Cancel closes without copying, so edits are dropped. Subclasses reach the working copy and the
 * user interaction through the protected fields.
 */
using Solrevio.Model.SolrevioConfigSetting;
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using static Elysium.SolrevioLite.Model.Preference;
using InstallerHelper;
using System.Collections.Generic;

namespace Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel
{
	public class BaseConfigurationViewModel : WorkspaceViewModel
	{
		protected readonly ConfigurationCad _workingConfigurationCad;
		private readonly ConfigurationCad _configurationCad;
		private DirectorySelectionCommandViewModel _cadInstallDirSelectionCommandViewModel;
		private CommandViewModel _okCommandViewModel;
		private CommandViewModel _cancelCommandViewModel;
		protected readonly UserInteraction _userInteraction;

		public BaseConfigurationViewModel(ConfigurationCad configurationCad, UserInteraction userInteraction)
		{
			_configurationCad = configurationCad;
			_userInteraction = userInteraction;
			_workingConfigurationCad = new ConfigurationCad(configurationCad.CadId, configurationCad.CadVersion, configurationCad.CadVersionDisplayName, configurationCad.ConfigDefinitionList, null);
			_workingConfigurationCad.CadInstallDir = configurationCad.CadInstallDir;

			foreach (KeyValuePair<string, string> pair in configurationCad.ConfigurationParameterDictionary)
			{
				// Copying through the indexer overwrites an existing key and adds a missing one.
				_workingConfigurationCad.ConfigurationParameterDictionary[pair.Key] = pair.Value;
			}
			
		}

		#region Workspace overrides

		public override string DisplayName
		{
			get
			{
				return Common.CreateCadWithVersionDisplayName(_workingConfigurationCad.CadId, _workingConfigurationCad.CadVersionDisplayName);
			}
		}

		#endregion Workspace overrides

		public virtual string CadInstallDir
		{
			get
			{
				return _workingConfigurationCad.CadInstallDir;
			}

			set
			{
				if (_workingConfigurationCad.CadInstallDir != value)
				{
					_workingConfigurationCad.CadInstallDir = value;
					OnPropertyChanged("CadInstallDir");
				}
			}
		}

		public DirectorySelectionCommandViewModel CadInstallDirSelectionCommandViewModel
		{
			get
			{
				if (_cadInstallDirSelectionCommandViewModel == null)
				{
					// The picker is created on first access; it writes through the CadInstallDir
					// property, so an override in a subclass, with its extra notifications, also
					// runs.
					_cadInstallDirSelectionCommandViewModel = new DirectorySelectionCommandViewModel("...", _userInteraction, () => { return CadInstallDir; }, path =>
					{
						CadInstallDir = path;
					});
				}
				return _cadInstallDirSelectionCommandViewModel;
			}
		}

		public CommandViewModel OkCommandViewModel
		{
			get
			{
				if (_okCommandViewModel == null)
				{
					_okCommandViewModel = new CommandViewModel(Elysium.ApplicationBase.Properties.Resources.Ok, new RelayCommand(param =>
					{
						this._configurationCad.CadInstallDir = this._workingConfigurationCad.CadInstallDir;
						// The original now refers to the working dictionary object, so any later
						// edit through this view model would also reach it.
						this._configurationCad.ConfigurationParameterDictionary = this._workingConfigurationCad.ConfigurationParameterDictionary;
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
}

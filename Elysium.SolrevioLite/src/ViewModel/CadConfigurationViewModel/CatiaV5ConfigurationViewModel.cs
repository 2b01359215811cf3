/*
 * Adds one CAD-specific setting to the base editor: the original environment file path, stored
 * under the OriginalEnvFilePath key of the working parameters and copied back only on OK. A CadId
 * of "195" switches to V6 mode, which picks the description text and makes the file picker start
 * in a CATEnv folder beside the install directory. In other cases the picker starts in a fixed
 * folder under common application data.
 */
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using static Elysium.SolrevioLite.Model.Preference;
using System;

namespace Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel
{
	public sealed class CatiaV5ConfigurationViewModel : BaseConfigurationViewModel
	{
		private bool isV6Mode = false;
		private string _envFilePathResource = null;
		public FileSelectionCommandViewModel _originalEnvFilePathSelectionCommandViewModel;

		public CatiaV5ConfigurationViewModel(ConfigurationCad configurationCad, UserInteraction userInteraction)
			:base(configurationCad, userInteraction)
		{
			if("195" == configurationCad.CadId)
			{
				_envFilePathResource = Properties.Resources.CatiaV6EnvFilePath;
				isV6Mode = true;
			}
			else
			{
				_envFilePathResource = Properties.Resources.CatiaV5EnvFilePath;
				isV6Mode = false;
			}
		}

		public string OriginalEnvFilePath
		{
			get
			{
				// Reading assumes the key is already present in the working parameters.
				return _workingConfigurationCad.ConfigurationParameterDictionary["OriginalEnvFilePath"];
			}
			set
			{
				if(_workingConfigurationCad.ConfigurationParameterDictionary["OriginalEnvFilePath"] != value)
				{
					_workingConfigurationCad.ConfigurationParameterDictionary["OriginalEnvFilePath"] = value;
					OnPropertyChanged("OriginalEnvFilePath");
				}
			}
		}

		public override string CadInstallDir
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
					// In V6 mode the picker's start folder is derived from CadInstallDir, so views
					// bound to the picker are told to refresh.
					OnPropertyChanged("OriginalEnvFilePathSelectionCommandViewModel");
				}
			}
		}

		public string EnvFileDescription
		{
			get
			{
				return _envFilePathResource;
			}
		}

		public FileSelectionCommandViewModel OriginalEnvFilePathSelectionCommandViewModel
		{
			get
			{
				if(_originalEnvFilePathSelectionCommandViewModel == null)
				{
					_originalEnvFilePathSelectionCommandViewModel = new FileSelectionCommandViewModel("...", _userInteraction, () => { return OriginalEnvFilePath; }, (path, index) =>
					{
						OriginalEnvFilePath = path;
					}, false);
					if (isV6Mode == false)
					{
						_originalEnvFilePathSelectionCommandViewModel.InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"DassaultSystemes\CATEnv");
					}
				}
				// In V6 mode the start folder is rebuilt on every access so a changed install
				// directory is followed; for example C:\X\bin gives C:\X\CATEnv.
				if(isV6Mode == true)
				{
					_originalEnvFilePathSelectionCommandViewModel.InitialDirectory = System.IO.Path.GetFullPath(System.IO.Path.Combine(CadInstallDir, @"..\CATEnv"));
				}
				return _originalEnvFilePathSelectionCommandViewModel;
			}
		}
	}
}

/*
 * Adds one CAD-specific setting to the base editor: the path of an original custom dat file, kept
 * under the OriginalCustomDatPath key of the working parameters and copied back only on OK. The
 * file picker is built on first access and starts in the install directory as it was at that
 * moment; a later change to CadInstallDir does not move it.
 */
using Elysium.ApplicationBase;
using Elysium.ApplicationBase.ViewModel;
using static Elysium.SolrevioLite.Model.Preference;
namespace Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel
{
	public sealed class NxConfigurationViewModel : BaseConfigurationViewModel
	{
		private FileSelectionCommandViewModel _originalCustomDatPathSelectionCommandViewModel;

		public NxConfigurationViewModel(ConfigurationCad configurationCad, UserInteraction userInteraction)
			:base(configurationCad, userInteraction)
		{
		}

		public string OriginalCustomDatPath
		{
			get
			{
				// Reading assumes the key is already present in the working parameters.
				return _workingConfigurationCad.ConfigurationParameterDictionary["OriginalCustomDatPath"];
			}
			set
			{
				if(_workingConfigurationCad.ConfigurationParameterDictionary["OriginalCustomDatPath"] != value)
				{
					_workingConfigurationCad.ConfigurationParameterDictionary["OriginalCustomDatPath"] = value;
					OnPropertyChanged("OriginalCustomDatPath");
				}
			}
		}

		public FileSelectionCommandViewModel OriginalCustomDatPathSelectionCommandViewModel
		{
			get
			{
				if(_originalCustomDatPathSelectionCommandViewModel == null)
				{
					_originalCustomDatPathSelectionCommandViewModel = new FileSelectionCommandViewModel("...", _userInteraction, () => { return OriginalCustomDatPath; }, (path, index) =>
					{
						OriginalCustomDatPath = path;
					}, false);
					_originalCustomDatPathSelectionCommandViewModel.InitialDirectory = this._workingConfigurationCad.CadInstallDir;
				}
				return _originalCustomDatPathSelectionCommandViewModel;
			}
		}
	}
}

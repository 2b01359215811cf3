/*
 * Drives a dialog that picks CAD versions and shortcut locations, then saves preferences and
 * prepares CAD shortcuts. Only versions whose plugin is supported are listed, all unticked, with
 * both locations ticked. On OK, preferences are saved; if the current Windows user is an
 * administrator each ticked version prepares its shortcuts directly, otherwise the ticked ids and
 * versions are collected and the preference executable is started elevated with matching switches
 * while the dialog waits. IsOk tells the caller that OK finished.
 */
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Model;
using InstallerHelper;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class CreateShortcutViewModel : WorkspaceViewModel
	{
		private readonly Preference _preference;
		private bool _saveAllUser;
		private bool _createShortcutInProgramMenu;
		private bool _createShortcutInDesktop;
		private CommandViewModel _okCommandViewModel;
		private CommandViewModel _cancelCommandViewModel;

		public CreateShortcutViewModel(List<CadVersionPreferenceViewModel> cadVersionPreferenceViewModelList, Preference preference, bool saveAllUser)
		{
			CadVersionViewModelList = cadVersionPreferenceViewModelList.Select((viewModel) =>
			{
				return new CadVersionViewModel(viewModel);
			}).Where((cadVersion) =>
			{
				return cadVersion.ViewModel.IsCadPluginSupported;
			}).ToList();
			_preference = preference;
			CreateShortcutInDesktop = true;
			CreateShortcutInProgramMenu = true;
			_saveAllUser = saveAllUser;
			IsOk = false;
		}

		public bool IsOk { get; set; }

		#region Workspace overrides

		public override string DisplayName
		{
			get
			{
				return this._preference.ProductName;
			}
		}

		#endregion Workspace overrides

		public bool CreateShortcutInProgramMenu
		{
			get
			{
				return _createShortcutInProgramMenu;
			}
			set
			{
				if (_createShortcutInProgramMenu != value)
				{
					_createShortcutInProgramMenu = value;
					OnPropertyChanged("CreateShortcutInProgramMenu");
				}
			}
		}

		public bool CreateShortcutInDesktop
		{
			get
			{
				return _createShortcutInDesktop;
			}
			set
			{
				if (_createShortcutInDesktop != value)
				{
					_createShortcutInDesktop = value;
					OnPropertyChanged("CreateShortcutInDesktop");
				}
			}
		}

		public List<CadVersionViewModel> CadVersionViewModelList { get; private set; }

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
							// Preferences are saved before any shortcut work, using the all-user
							// choice given at construction.
							this._preference.Save(_saveAllUser);
							WindowsIdentity identity = WindowsIdentity.GetCurrent();
							var principal = new WindowsPrincipal(identity);
							List<string> cadIdList = new List<string>();
							List<string> cadVersionList = new List<string>();
							CadVersionViewModelList.ForEach(viewModel =>
							{
								if (viewModel.IsChecked)
								{
									// An administrator prepares shortcuts in this process;
									// otherwise items are only collected for the elevated run
									// below.
									if (principal.IsInRole(WindowsBuiltInRole.Administrator))
									{
										if (this.CreateShortcutInDesktop)
											viewModel.ViewModel.PrepareCadShortcutInDesktop();
										if (this.CreateShortcutInProgramMenu)
											viewModel.ViewModel.PrepareCadShortcutInProgramMenu();
									}
									else
									{
										cadIdList.Add(viewModel.ViewModel.ConfigurationCad.CadId);
										cadVersionList.Add(viewModel.ViewModel.CadVersion);
									}
								}
							});
							// An empty list means nothing needs the elevated run, either because
							// the user is an administrator or because nothing was ticked.
							if (cadVersionList.Count > 0)
							{
								// Any failure, including a declined elevation prompt, is swallowed
								// and the dialog still closes with IsOk set.
								try
								{
									// Ids and versions line up by position; two ticked versions
									// give "/Command:Preference /CadId:a,b /CadVersion:v1,v2"
									// followed by the location switches and /ReRunAsAdmin.
									string commandLine = "/Command:Preference /CadId:" + string.Join(",", cadIdList.ToArray()) +  " /CadVersion:" + string.Join(",", cadVersionList.ToArray());
									if (this.CreateShortcutInProgramMenu)
									{
										commandLine += " /CreateShortcutInProgramMenu";
									}
									if (this.CreateShortcutInDesktop)
									{
										commandLine += " /CreateShortcutInDesktop";
									}
									commandLine += " /ReRunAsAdmin";

									// The RunAs verb asks Windows for elevation, and WaitForExit
									// blocks this thread until that process ends.
									Process proc = new Process()
									{
										StartInfo =
										{
											FileName = _preference.GetSolrevioProcExePath(),
											Arguments = commandLine,
											Verb = "RunAs",
										}
									};

									proc.Start();
									proc.WaitForExit();
									proc.Close();
								}
								// On Vista or higher the fileName must be an EXE, and UseShellExecute must be true (by default). 
								catch
								{
								}
							}
							this.IsOk = true;
							base.OnRequestClose();

						}, param =>
						{
							// OK is enabled only when at least one version is ticked and at least
							// one location is chosen.
							return (CadVersionViewModelList.Any(viewModel => { return viewModel.IsChecked && (CreateShortcutInDesktop || CreateShortcutInProgramMenu); }));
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

		// Nested types

		/// <summary>
		/// ViewModel used when selecting a list of CAD.
		/// This ViewModel is just a wrapper, so we can add a IsChecked so CreateShortcutWindow can tick appropriate checkbox.
		/// </summary>
		public sealed class CadVersionViewModel : ViewModelBase
		{
			private bool _isChecked;

			//  Constructor

			public CadVersionViewModel(CadVersionPreferenceViewModel viewModel)
			{
				ViewModel = viewModel;
				IsChecked = false;
			}

			// Interface

			public CadVersionPreferenceViewModel ViewModel { get; private set; }

			public bool IsChecked
			{
				get
				{
					return _isChecked;
				}
				set
				{
					if (_isChecked != value)
					{
						_isChecked = value;
						OnPropertyChanged("IsChecked");
					}
				}
			}
		}
	}
}

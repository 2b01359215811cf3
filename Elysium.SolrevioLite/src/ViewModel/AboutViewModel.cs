using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

using Elysium.ApplicationBase;
using Elysium.ApplicationBase.Properties;

namespace Elysium.SolrevioLite.ViewModel
{
	public sealed class AboutViewModel : WorkspaceViewModel
	{
		private readonly Model.Preference _preference;
		private CommandViewModel _okCommandViewModel;

		public AboutViewModel() : base()
		{
			_preference = NgxConnector.GetPreference(false);
			this.DisplayName = _preference.ProductName;
			// The version is appended after a space only when it is non-empty, so version 2.1
			// gives "Name 2.1" and an empty version gives just "Name".
			ProductDisplayName = this.DisplayName + ((!String.IsNullOrEmpty(_preference.Version)) ? " " + _preference.Version : "");

			// The year is the last-write year of the running assembly file, not the current date.
			int copyrightYear = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).Year;

			Copyright = String.Format( "© {0} Elysium", copyrightYear );
			string thirdPartyNoticesHtmlPath = _preference.ThirdPartyNoticesPath;
			// The path is captured at construction. When clicked, the command does nothing if no
			// file exists at that path.
			LicenseCommand = new RelayCommand((param) =>
			{
				if ( File.Exists( thirdPartyNoticesHtmlPath ) )
				{
					Process.Start( thirdPartyNoticesHtmlPath );
				}
			});
		}

		public String ProductDisplayName { get; }

		public String ProductVersion
		{
			get
			{
				return _preference == null ? "" : _preference.ProductVersion;
			}
		}
		public String Copyright { get; }
		public ICommand LicenseCommand { get; }

		public CommandViewModel OkCommandViewModel
		{
			get
			{
				if( null == _okCommandViewModel )
				{
					// Built on first access and then reused; it only raises the close request.
					_okCommandViewModel = new CommandViewModel( Resources.Ok, new RelayCommand( param => this.OnRequestClose() ) );
				}
				return _okCommandViewModel;
			}
		}

		public Visibility LicenseVisibility
		{
			get
			{
				// A missing preference or the VPS and DRAREZA_VPS product modes hide the license
				// link.
				if ( null == _preference || "VPS" == _preference.ProductMode || "DRAREZA_VPS" == _preference.ProductMode)
				{
					return Visibility.Collapsed;
				}
				else
				{
					return Visibility.Visible;
				}
			}
		}

	}
}

/*
 * Holds installation-level preference values on top of PreferenceDataV1: a list of installed
 * applications with their version and folder, directory and license settings, and flags. The
 * constructor starts the install list empty and turns the previous-translation option on, while
 * scenario execution defaults to true through its initializer.
 */
using System.Collections.Generic;

namespace Elysium.SolrevioLite.Model.DataStore
{
	public class PreferenceCUDataBase : PreferenceDataV1
	{
		public PreferenceCUDataBase()
			:base()
		{
			InstallDirectory = new List<AppInstallDirectory>();
			SavePreviousTranslationOption = true;
		}

		public List<AppInstallDirectory> InstallDirectory { get; set; }
		public string ComponentModuleDirectory { get; set; }
		public string SettingsDirectory { get; set; }
		public string ThirdPartyNoticesPath { get; set; }
		public string LicenseServer { get; set; }
		public string LicensePort { get; set; }
		public int? LicenseType { get; set; }
		public string EnvironmentVariables { get; set; }
		public bool? EnableScenarioExecute { get; set; } = true;
	
		/// <summary>
		/// Pairs an application name and version with the folder it is installed in.
		/// </summary>
		public class AppInstallDirectory
		{
			public AppInstallDirectory(string appName, string appVersion, string dir)
			{
				AppName = appName;
				AppVersion = appVersion;
				DirectoryPath = dir;
			}

			public string AppName { get; set; }
			public string AppVersion { get; set; }
			public string DirectoryPath { get; set; }
		}
	}
}

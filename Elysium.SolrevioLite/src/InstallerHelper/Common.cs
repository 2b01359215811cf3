using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elysium.ApplicationIntegrator;
using Microsoft.Win32;

namespace InstallerHelper
{
    /// <summary>
    /// What the installer records and the batch files the product writes in its public document
    /// folder: CommonEnvironment.bat (the environment of every CAD and job) and one batch per CAD
    /// version that starts the CAD with its plug-in.
    /// </summary>
    public static class Common
    {
        public const string UserEnvironmentBatFileName = "UserEnvironment.bat";
        private const string CommonEnvironmentBatFileName = "CommonEnvironment.bat";
        private const string OemLicenseEnvironmentVariableName = "ELY_OEM_LICENSE_DLL_PATH";
        private const string NgxInstallationsKeyName = "NgxInstallations";

        /// <summary>
        /// The CAD-start settings a CAD has beside its install folder (the files its own start-up
        /// reads: NX's custom directory file, CATIA's environment file).
        /// </summary>
        public static IEnumerable<string> GetCadConfigurationKeyList(string cadId)
        {
            switch (cadId)
            {
                case "114":
                    return new[] { "OriginalCustomDatPath" };
                case "117":
                case "195":
                    return new[] { "OriginalEnvFilePath" };
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>The version label of the definitions already names the CAD; the id stands in when there is none.</summary>
        public static string CreateCadWithVersionDisplayName(string cadId, string cadVersionDisplayName)
        {
            return string.IsNullOrEmpty(cadVersionDisplayName) ? cadId : cadVersionDisplayName;
        }

        /// <summary>The folder of a version under cad_plugin\&lt;cadId&gt;; empty for a versionless entry.</summary>
        public static string ConvertElVersionToFwDirectoryName(string cadId, string cadVersion)
        {
            return cadVersion ?? "";
        }

        public static string CreateOemLicenseEnvironmentVariable(string oemLicensePath)
        {
            return string.Format("set {0}={1}\n", OemLicenseEnvironmentVariableName, oemLicensePath);
        }

        /// <summary>
        /// The install folder that the installer found for a CAD version: the value named by the
        /// installation key under SOFTWARE\&lt;Company&gt;\NgxInstallations\&lt;cadId&gt;, or null when none is
        /// recorded or the folder is gone.
        /// </summary>
        public static string GetCadInstalledPath(string cadId, string installationKey)
        {
            var subKey = string.Format(@"SOFTWARE\{0}\{1}\{2}", AdtInstallation.Company, NgxInstallationsKeyName, cadId);
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var key = root.OpenSubKey(subKey))
                {
                    if (key?.GetValue(installationKey) is string path && Directory.Exists(path))
                    {
                        return path;
                    }
                }
            }
            return null;
        }

        public static string GetStartCadBatchPath(string cadId, string publicDocumentDirectory, string cadVersion)
        {
            return Path.Combine(publicDocumentDirectory, string.Format("StartCad_{0}_{1}.bat", cadId, ConvertElVersionToFwDirectoryName(cadId, cadVersion)));
        }

        /// <summary>
        /// The batch takes the common environment, names the CAD's install folder and the plug-in
        /// folder of the version, passes on the CAD-start settings that are set, and hands over to
        /// the StartCad.bat of the plug-in folder, which starts the CAD with the plug-in loaded.
        /// </summary>
        public static void CreateStartCadBatch(string cadId, string cadInstallDir, string cadVersion, string publicDocumentDirectory, string cadPluginDir, Dictionary<string, string> configurationParameters)
        {
            var contents = new StringBuilder("@echo off\n");
            contents.AppendFormat("call \"{0}\"\n", Path.Combine(publicDocumentDirectory, CommonEnvironmentBatFileName));
            contents.AppendFormat("set \"ELY_CAD_INSTALL_DIR={0}\"\n", cadInstallDir);
            contents.AppendFormat("set \"ELY_CAD_PLUGIN_DIR={0}\"\n", Path.Combine(cadPluginDir, cadId, ConvertElVersionToFwDirectoryName(cadId, cadVersion)));
            foreach (var key in GetCadConfigurationKeyList(cadId))
            {
                if (configurationParameters.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                {
                    contents.AppendFormat("set \"{0}={1}\"\n", key, value);
                }
            }
            contents.Append("call \"%ELY_CAD_PLUGIN_DIR%\\StartCad.bat\" %*\n");

            var path = GetStartCadBatchPath(cadId, publicDocumentDirectory, cadVersion);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents.ToString(), Encoding.Default);
        }

        /// <summary>
        /// Rewrites CommonEnvironment.bat in the directory: the given contents, then the OEM licence
        /// variable when an OEM licence DLL is configured (oemLicensePath not null).
        /// </summary>
        public static void WriteCommonEnvironment(string directory, string oemLicensePath, string initialContents)
        {
            var contents = initialContents;
            if (oemLicensePath != null)
            {
                contents += CreateOemLicenseEnvironmentVariable(oemLicensePath);
            }
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, CommonEnvironmentBatFileName), contents, Encoding.Default);
        }
    }
}

using System;
using System.Linq;
using Microsoft.Win32;

namespace Elysium.ApplicationIntegrator
{
    /// <summary>
    /// The product identity of this process (company, series, application, version), which
    /// Initialize sets from the product configuration, and an installed product as its installer
    /// records it in the registry: SOFTWARE\&lt;Company&gt;\&lt;Application&gt;\Installations\&lt;Version&gt;,
    /// under HKEY_LOCAL_MACHINE, else under HKEY_CURRENT_USER for a per-user installation.
    /// </summary>
    public class AdtInstallation
    {
        private const string CompanyDefault = "Elysium";
        private const string SeriesDefault = "3DxSUITE";

        public static string ApplicationDefault { get { return "SmartLauncher"; } }
        public static string VersionDefault { get { return "EX9.0"; } }

        public static string Company { get; private set; } = CompanyDefault;
        public static string Series { get; private set; } = SeriesDefault;
        public static string Application { get; private set; } = ApplicationDefault;
        public static string Version { get; private set; } = VersionDefault;

        public static bool IsModifiedCompanyAndSeries
        {
            get { return Company != CompanyDefault || Series != SeriesDefault; }
        }

        public static bool IsModifiedProductInfo
        {
            get { return IsModifiedCompanyAndSeries || Application != ApplicationDefault || Version != VersionDefault; }
        }

        /// <summary>
        /// An empty company or application keeps its default. An empty series or version keeps its
        /// default only for the default product; another product may have neither.
        /// </summary>
        public static void Initialize(string company, string series, string application, string version)
        {
            Company = string.IsNullOrEmpty(company) ? CompanyDefault : company;
            Application = string.IsNullOrEmpty(application) ? ApplicationDefault : application;
            var isDefaultProduct = Company == CompanyDefault && Application == ApplicationDefault;
            Series = string.IsNullOrEmpty(series) && isDefaultProduct ? SeriesDefault : series;
            Version = string.IsNullOrEmpty(version) && isDefaultProduct ? VersionDefault : version;
        }

        /// <summary>
        /// The installation of the product set by Initialize, or null when none is recorded.
        /// </summary>
        public static AdtInstallation FindAdtInstallation()
        {
            var subKey = string.Format(@"SOFTWARE\{0}\{1}\Installations\{2}", Company, Application, Version);
            using (var key = Registry.LocalMachine.OpenSubKey(subKey) ?? Registry.CurrentUser.OpenSubKey(subKey))
            {
                return key == null ? null : new AdtInstallation(key);
            }
        }

        /// <summary>
        /// The installation of another product of the company: of those recorded under
        /// SOFTWARE\&lt;Company&gt;\&lt;product&gt;\Installations, the last by name (HKEY_LOCAL_MACHINE
        /// first), or null.
        /// </summary>
        internal static RegistryKey OpenLastInstallation(string product)
        {
            var subKey = string.Format(@"SOFTWARE\{0}\{1}\Installations", Company, product);
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var installations = root.OpenSubKey(subKey))
                {
                    var name = installations?.GetSubKeyNames().OrderBy(n => n, StringComparer.Ordinal).LastOrDefault();
                    if (name != null)
                    {
                        return installations.OpenSubKey(name);
                    }
                }
            }
            return null;
        }

        private AdtInstallation(RegistryKey key)
        {
            ApplicationUsers = key.GetValue("ApplicationUsers") as string;
            Location = key.GetValue("Location") as string;
            ProductMode = key.GetValue("ProductMode") as string;
            ProductName = key.GetValue("ProductName") as string;
            ProductVersion = new ProductVersion(key.GetValue("ProductVersion") as string);
            ProgramMenuDirectoryName = key.GetValue("ProgramMenuDirectoryName") as string;
            RootMenuName = key.GetValue("RootMenuName") as string;
        }

        /// <summary>"OnlyCurrentUser" for an installation made for the current user alone.</summary>
        public string ApplicationUsers { get; private set; }
        public string Location { get; private set; }
        public string ProductMode { get; private set; }
        public string ProductName { get; private set; }
        public ProductVersion ProductVersion { get; private set; }
        public string ProgramMenuDirectoryName { get; private set; }
        public string RootMenuName { get; private set; }
    }

    public class ProductVersion
    {
        public ProductVersion(string productVersionString)
        {
            ProductVersionString = productVersionString;
        }

        public string ProductVersionString { get; private set; }
    }
}

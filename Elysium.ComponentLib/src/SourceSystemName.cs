/*
 * Recognises CAD source-system names and converts between two spellings of their versions.
 * ParseSystemNameAndVersion splits a combined name-and-version string into Name, a display Version
 * and an internal ElVersion. ElVersionToSystemCadVersion turns an ElVersion back into a CAD-style
 * label for the CATIA V5, Pro/E–Creo and NX cases. The Is…SourceSystemName predicates compare
 * exactly and case-sensitively against the constants, so null or differently cased input gives
 * false. Two capability checks are built on top of those predicates.
 */
using System;
using System.Text.RegularExpressions;

namespace Elysium.ComponentLib
{
    public class SourceSystemName
    {
        public const string SolidWorks = "SolidWorks";
        public const string Qif = "QIF";
        public const string CatiaV5 = "CATIAV5";
        public const string Nx = "Unigraphics";
        public const string Proe = "Wildfire";
        public const string Creo = "Creo Parametric";
        public const string Inventor = "Inventor";
        public const string AutoCad = "AutoCAD";
        public const string SolidEdge = "SolidEdge";
        public const string ICad = "iCAD";
        public const string Jt = "JT";
        public const string Plmxml = "PLM XML";
        public const string Stepbom = "STEP BOM";
        public const string Enf = "ENF";
        public const string CatiaV6Xcad = "3DEXPERIENCE";

        public static bool IsSolidWorksSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == SolidWorks)
            {
                return true;
            }
            return false;
        }

        public static bool IsCatiaV5SourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == CatiaV5)
            {
                return true;
            }
            return false;
        }

        public static bool IsCatiaV6XcadSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == CatiaV6Xcad)
            {
                return true;
            }
            return false;
        }

        public static bool IsNXSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == Nx)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both constants count as the same family here, so either name enables the Pro/E branch in
        /// ElVersionToSystemCadVersion.
        /// </summary>
        public static bool IsProESourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == Proe || sourceSystemName == Creo)
            {
                return true;
            }
            return false;
        }

        public static bool IsInventorSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == Inventor)
            {
                return true;
            }
            return false;
        }
        public static bool IsAutoCadSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == AutoCad)
            {
                return true;
            }
            return false;
        }

        public static bool IsSolidEdgeSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == SolidEdge)
            {
                return true;
            }
            return false;
        }

        public static bool IsICadSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == ICad)
            {
                return true;
            }
            return false;
        }

        public static bool IsJtSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == Jt)
            {
                return true;
            }
            return false;
        }

        public static bool IsEnfSourceSystemName(string sourceSystemName)
        {
            if (sourceSystemName == Enf)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the SolidEdge name returns true; every other name, including null, gives false.
        /// </summary>
        public static bool IsAssemblyCircularReferenceSupported(string systemName)
        {
            return IsSolidEdgeSourceSystemName(systemName);
        }

        /// <summary>
        /// Only the NX name returns true.
        /// </summary>
        public static bool IsPdfCreationNeededBeforeRegistration(string systemName)
        {
            return IsNXSourceSystemName(systemName);
        }

        public string Name
        {
            get;
            private set;
        }

        public string Version
        {
            get;
            private set;
        }

        /// <summary>
        /// Filled by ParseSystemNameAndVersion; it stays null for unrecognised names and for NX,
        /// Wildfire or Creo input whose version part cannot be read.
        /// </summary>
        public string ElVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// For other systems elVersion comes back unchanged, even when it is null, but the CATIA
        /// V5, Pro/E–Creo and NX branches need a non-null value. The branches work in sequence on a
        /// shared result, though any system name matches at most one of them.
        /// </summary>
        public static string ElVersionToSystemCadVersion(string systemName, string elVersion)
        {
            string version = elVersion;
            if (IsCatiaV5SourceSystemName(systemName))
            {
                // Undoes the R-to-B swap made during parsing, so "B28" becomes "R28".
                version = elVersion.Replace("B", "R");
            }
            if (IsProESourceSystemName(systemName))
            {
                if (elVersion.StartsWith("creo"))
                {
                    // Drops the "creo" prefix and the last character: "creo40" (length 6) gives
                    // Substring(4, 1), which is "4".
                    version = elVersion.Substring(4, elVersion.Length - 5);
                }
                else if (elVersion.StartsWith("wildfire"))
                {
                    // Takes only the one character after the prefix, so "wildfire5" gives "5".
                    version = elVersion.Substring(8, 1);
                }
            }
            if (IsNXSourceSystemName(systemName))
            {
                // Only this literal's length (6) is used. A shorter version ending in "0" loses
                // that digit, so "ug100" becomes "ug10" and then "NX10", while "ug1847" keeps all
                // its digits and becomes "NX1847".
                string maxLength = "ug1847";
                if (version.Length < maxLength.Length && version.EndsWith("0"))
                {
                    version = version.Substring(0, version.Length - 1);
                }
                version = version.Replace("ug", "NX");
            }
            return version;
        }

        /// <summary>
        /// Prefixes are tested in this order and the first match wins. An unmatched string becomes
        /// Name with Version and ElVersion left null, and the same happens for QIF, JT, iCAD, ENF
        /// and the other names that have no branch. A null argument throws.
        /// </summary>
        public static SourceSystemName ParseSystemNameAndVersion(string systemNameWithVersion)
        {
            var ssn = new SourceSystemName();
            if (systemNameWithVersion.StartsWith(SolidWorks))
            {
                ssn.Name = SolidWorks;
                ssn.Version = systemNameWithVersion.Substring(SolidWorks.Length);
                ssn.ElVersion = ssn.Version;
            }
            else if (systemNameWithVersion.StartsWith(CatiaV5))
            {
                ssn.Name = CatiaV5;
                ssn.Version = systemNameWithVersion.Substring(CatiaV5.Length);
                // "CATIAV5R28" gives Version "R28" and ElVersion "B28".
                ssn.ElVersion = ssn.Version.Replace("R", "B");
            }
            else if (systemNameWithVersion.StartsWith(CatiaV6Xcad))
            {
                ssn.Name = CatiaV6Xcad;
                ssn.Version = systemNameWithVersion.Substring(CatiaV6Xcad.Length);
                ssn.ElVersion = ssn.Version;
            }
            else if (systemNameWithVersion.StartsWith(Nx))
            {
                ssn.Name = Nx;
                Regex regex;
                // This literal's length (17) picks the pattern: shorter strings use a fixed one-
                // or two-digit major version plus an optional minor digit, while longer ones take
                // the whole run of digits.
                string maxLongestSystemVersion = "UnigraphicsNX1847";
                if (systemNameWithVersion.Length < maxLongestSystemVersion.Length)
                {
                    // "UnigraphicsNX100" matches as "10" and "0", "UnigraphicsNX85" as "8" and
                    // "5", and "UnigraphicsNX12" as "12" with an empty minor that later becomes
                    // "0".
                    regex = systemNameWithVersion.StartsWith("UnigraphicsNX1") ? new Regex(@"NX(\d\d)(\d?)") : new Regex(@"NX(\d)(\d?)");
                }
                else
                {
                    regex = new Regex(@"NX(\d+)");
                }

                Match m = regex.Match(systemNameWithVersion);
                if (m.Success)
                {
                    // The two-group patterns always give Groups.Count 3 and the single-group
                    // pattern gives 2, so Count decides the format. "12" and "0" give Version
                    // "12.0" and ElVersion "ug120", while "UnigraphicsNX1847" gives "1847" and
                    // "ug1847"; the defaulted minor "0" appears only in the three-group form.
                    string baseVersion = m.Groups.Count > 1 ? m.Groups[1].ToString() : "";
                    string subVersion = m.Groups.Count > 2 ? m.Groups[2].ToString() : "";
                    if (string.IsNullOrEmpty(subVersion))
                    {
                        subVersion = "0";
                    }
                    ssn.Version = (m.Groups.Count == 3 ? baseVersion + "." + subVersion : baseVersion);
                    ssn.ElVersion = (m.Groups.Count == 3 ? "ug" + baseVersion + subVersion : "ug" + baseVersion);
                }
            }
            else if (systemNameWithVersion.StartsWith(Proe))
            {
                ssn.Name = Proe;
                string baseVersion = systemNameWithVersion.Substring(Proe.Length);
                // With nothing after the prefix, Version and ElVersion stay null. "Wildfire5"
                // gives Version "Wildfire5.0" and ElVersion "wildfire5", which
                // ElVersionToSystemCadVersion turns back into "5".
                if (!string.IsNullOrEmpty(baseVersion))
                {
                    ssn.Version = ssn.Name + baseVersion + ".0";
                    ssn.ElVersion = "wildfire" + baseVersion;
                }
            }
            else if (systemNameWithVersion.StartsWith(Creo))
            {
                ssn.Name = Creo;
                string baseVersion = systemNameWithVersion.Substring(Creo.Length);
                if (!string.IsNullOrEmpty(baseVersion))
                {
                    // "Creo Parametric4" gives Version "Creo4.0" and ElVersion "creo40", which
                    // ElVersionToSystemCadVersion reduces to "4".
                    ssn.Version = "Creo" + baseVersion + ".0";
                    ssn.ElVersion = "creo" + baseVersion + "0";
                }
            }
            else if (systemNameWithVersion.StartsWith(Inventor))
            {
                ssn.Name = Inventor;
                ssn.Version = systemNameWithVersion.Substring(Inventor.Length);
                ssn.ElVersion = ssn.Version;
            }
            else if (systemNameWithVersion.StartsWith(AutoCad))
            {
                ssn.Name = AutoCad;
                ssn.Version = systemNameWithVersion.Substring(AutoCad.Length);
                ssn.ElVersion = ssn.Version;
            }
            else if (systemNameWithVersion.StartsWith(SolidEdge))
            {
                ssn.Name = SolidEdge;
                ssn.Version = systemNameWithVersion.Substring(SolidEdge.Length);
                ssn.ElVersion = ssn.Version;
            }
            else
            {
                // Name keeps the whole input, including any version text.
                ssn.Name = systemNameWithVersion;
            }
            return ssn;
        }
    }
}

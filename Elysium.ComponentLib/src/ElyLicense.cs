/*
 * Decides whether a license is present by loading EllWrapper.dll from the folder of the executing
 * assembly. It checks that the DLL's strong-name public key equals a fixed hex string, then calls
 * a caller-named method on its LicenseUtility type by reflection. The method's bool result is
 * returned. An unsigned DLL or a different key gives false without calling anything.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;

namespace Elysium.ComponentLib
{
    public class ElyLicense
    {
        /// <summary>
        /// Check EMT license existence
        /// </summary>
        /// <param name="functionName">Function name on the EllWrapper.dll</param>
        /// <returns>Has the license or not</returns>
        public static bool InvokeLicenseExistenceCheck(string functionName)
        {
            bool hasEmtLicense = false; // Having EMT license or not

            // Load the EllWrapper.dll placed beside this assembly
            var dirPath =
                System.IO.Path.GetDirectoryName(
                 Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path));

            if (dirPath != null)
            {
                // LoadFile is not inside a try, so a missing or unloadable DLL throws to the
                // caller instead of returning false.
                var assembly = Assembly.LoadFile(System.IO.Path.Combine(
                    dirPath,
                    "EllWrapper.dll"));

                var sn = GetStrongName(assembly);

                // The key blob's hex text must equal PublicKey() exactly. String comparison is
                // case-sensitive.
                if (sn != null
                    && sn.PublicKey.ToString() == PublicKey())
                {
                    var tp = assembly.GetType("EllWrapper.LicenseUtility");
                    // The named method must be public and parameterless. If it is missing or
                    // returns a non-bool, this throws rather than returning false.
                    MethodInfo methodInfo = tp.GetMethod(functionName);
                    var obj = Activator.CreateInstance(tp);
                    hasEmtLicense = (bool)methodInfo.Invoke(obj, null);
                }
            }

            return hasEmtLicense;
        }

        /// <summary>
        /// Returns null for an assembly without a public key, which the caller treats as not
        /// licensed.
        /// </summary>
        private static StrongName GetStrongName(Assembly assembly)
        {
            var assemblyName = assembly.GetName();

            // Assembly does not have public key
            var key = assemblyName.GetPublicKey();
            if (key == null || key.Length == 0)
            {
                return null;
            }

            return new StrongName(new StrongNamePublicKeyBlob(key), assemblyName.Name, assemblyName.Version);
        }

        /// <summary>
        /// The expected public key blob, as hex, compared against the loaded DLL's key.
        /// </summary>
        private static string PublicKey()
        {
            return "00240000048000009400000006020000002400005253413100040000010001009137AD36E9CB6F77026C64CF94F0FC78611D6D8E47A62C9FF0516E998EF370BAE1121" +
                   "0CE911C669D88802F11192CC34B0C6AA0102EDBD4881E03D726C8AD8801EE1E4FE36C20E9C6A585FA3FECB684ED220286D568AB9454DC792D50B0402E16351443208" +
                   "575F067F57E2B194881480540E3B633930EB5AB8A730500CF9552C1";
        }
    }
}

using Microsoft.Win32;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// Values of the product key SOFTWARE\&lt;company&gt;\&lt;productName&gt;[\&lt;subKey&gt;]: a value of
    /// HKEY_CURRENT_USER overrides the same value of HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistryHandler
    {
        private readonly string _productKey;

        public RegistryHandler(string company, string productName)
        {
            _productKey = string.Format(@"SOFTWARE\{0}\{1}", company, productName);
        }

        private string GetKeyPath(string subKey)
        {
            return string.IsNullOrEmpty(subKey) ? _productKey : _productKey + @"\" + subKey;
        }

        /// <summary>Null when neither hive holds the value.</summary>
        public string GetValueString(string key, string subKey = null)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var registryKey = root.OpenSubKey(GetKeyPath(subKey)))
                {
                    var value = registryKey?.GetValue(key);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes to HKEY_CURRENT_USER when isCurrentUser is true, else to HKEY_LOCAL_MACHINE; a null
        /// value removes the value.
        /// </summary>
        public void SetValue(string key, string value, bool isCurrentUser, string subKey = null)
        {
            using (var registryKey = (isCurrentUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(GetKeyPath(subKey)))
            {
                if (value == null)
                {
                    registryKey.DeleteValue(key, false);
                }
                else
                {
                    registryKey.SetValue(key, value);
                }
            }
        }
    }
}

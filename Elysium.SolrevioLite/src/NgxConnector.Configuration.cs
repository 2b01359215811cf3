using Elysium.SolrevioLite.Model;
using Solrevio.Model.SolrevioConfigSetting;

namespace Elysium.SolrevioLite
{
    /// <summary>
    /// The definition pack as the connector reads it once per process; Preference falls back to it
    /// when it is given no ConfigSetting.
    /// </summary>
    public partial class NgxConnector
    {
        private static Solrevio.Model.SolrevioConfigSetting.ConfigSetting _configSetting;
        private static Solrevio.Model.SolrevioConfiguration _solrevioConfiguration;

        public static ConfigSetting ConfigSetting
        {
            get
            {
                // The configuration is read lazily, once per process, from
                // Preference.DefinitionDirectory. SolrevioConfiguration is built from this same
                // cached object.
                if (_configSetting == null)
                {
                    _configSetting = Solrevio.Model.SolrevioConfigSetting.ConfigSetting.Deserialize(Preference.DefinitionDirectory);
                }
                return _configSetting;
            }
        }

        public static Solrevio.Model.SolrevioConfiguration SolrevioConfiguration
        {
            get
            {
                if (_solrevioConfiguration == null)
                    _solrevioConfiguration = new Solrevio.Model.SolrevioConfiguration(ConfigSetting);
                return _solrevioConfiguration;
            }
        }
    }
}

using Elysium.ApplicationIntegrator;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// Finds the ADC installation, whose scenarios serve as the default scenario directory: the
    /// installation recorded under SOFTWARE\&lt;Company&gt;\ADC\Installations, with its
    /// "ScenarioDirectory" value.
    /// </summary>
    internal static class AdcHelper
    {
        internal class AdcInstallation
        {
            public string ScenarioDirectory { get; internal set; }
        }

        /// <summary>Null when ADC is not installed.</summary>
        static internal AdcInstallation GetInstallation()
        {
            using (var key = AdtInstallation.OpenLastInstallation("ADC"))
            {
                return key == null ? null : new AdcInstallation() { ScenarioDirectory = key.GetValue("ScenarioDirectory") as string };
            }
        }
    }
}

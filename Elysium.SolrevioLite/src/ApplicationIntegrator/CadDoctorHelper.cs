namespace Elysium.ApplicationIntegrator
{
    /// <summary>
    /// Finds QFM Studio, whose CADdoctor serves its viewer: the installation recorded under
    /// SOFTWARE\&lt;Company&gt;\QFM Studio\Installations, with its "CadDoctorExePath" value.
    /// </summary>
    public static class CadDoctorHelper
    {
        public class QfmStudioInstallation
        {
            public string CadDoctorExePath { get; internal set; }
        }

        /// <summary>Null when QFM Studio is not installed.</summary>
        public static QfmStudioInstallation GetQfmStudioInstallation()
        {
            using (var key = AdtInstallation.OpenLastInstallation("QFM Studio"))
            {
                return key == null ? null : new QfmStudioInstallation() { CadDoctorExePath = key.GetValue("CadDoctorExePath") as string };
            }
        }
    }
}

using Elysium.ComponentLib;
using Solrevio.Model;
using Xunit;

namespace SolrevioLite.Tests
{
    /// <summary>
    /// The system names the CAD-plug-in connector turns into CAD ids.
    /// </summary>
    public class ConnectorNameTests
    {
        [Fact]
        public void ImportDialogSystemNameEnfIsTheNeutralFormat()
        {
            // NgxConnector.ImportDialog parses "Enf"; the constant is "ENF"
            Assert.Equal("100", CadId.SystemNameToCadId(SourceSystemName.ParseSystemNameAndVersion("Enf")));
            Assert.Equal("114", CadId.SystemNameToCadId(SourceSystemName.ParseSystemNameAndVersion("UnigraphicsNX12")));
        }

        [Fact]
        public void CatiaV5Is117AndNoCadNamesXpdmxml169()
        {
            // 117 is the CATIA V5 of PlmExportViewModel's scenario (B24); 169 is XPDMXML (NgxConnector.GetAdapterModuleRelativePath)
            Assert.Equal("117", CadId.SystemNameToCadId(SourceSystemName.ParseSystemNameAndVersion("CATIAV5R28")));
            Assert.Equal(SourceSystemName.CatiaV5, CadId.CadIdToSystemName("117", "B24"));
            Assert.Null(CadId.SystemNameToCadId(SourceSystemName.ParseSystemNameAndVersion("SolidWorks2020")));
        }
    }
}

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
    }
}

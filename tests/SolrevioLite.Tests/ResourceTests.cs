using System.Drawing;
using Elysium.SolrevioLite.Properties;
using Xunit;

namespace SolrevioLite.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void StringsAndIconsReadBackFromTheAssembly()
        {
            // the SaveAs title is a format of the input and output CAD names
            var title = string.Format(Resources.TitleConvertFrom, "NX", "STEP");
            Assert.Contains("NX", title);
            Assert.Contains("STEP", title);
            Assert.False(string.IsNullOrEmpty(Resources.CatiaV6EnvFilePath));
            // icons are stored preserialized: reading one needs System.Resources.Extensions beside the assembly
            Assert.IsType<Icon>(FileResource.E3dsIconSL);
        }
    }
}

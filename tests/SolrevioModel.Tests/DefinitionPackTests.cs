/*
 * Checks the definition pack copied into the build output's definition folder, read through
 * ConfigSetting.Deserialize and wrapped in a SolrevioConfiguration. xUnit builds a new class
 * instance for each test, so each test gets its own configuration and its own temporary module
 * path. The tests cover several lookups: CAD ids by file extension, reader and writer services by
 * CAD, whether an adapter's module file exists under a module folder, the parameter text a
 * component generates, and basic options and categories loaded by CAD name, step and language.
 * Dispose removes the temporary folder, which only the installation test creates.
 */
using System;
using System.IO;
using System.Linq;
using Solrevio.Model;
using Solrevio.Model.Basic;
using Solrevio.Model.SolrevioConfigSetting;
using Xunit;

namespace SolrevioModel.Tests
{
    /// <summary>
    /// The definition pack and basic options shipped beside Solrevio.Model.dll in the build output.
    /// </summary>
    public class DefinitionPackTests : IDisposable
    {
        /// <summary>
        /// Resolved from the location of the assembly that defines ConfigSetting, so the tests read
        /// the pack copied next to that DLL whatever the working directory is.
        /// </summary>
        private static readonly string PackDirectory =
            Path.Combine(Path.GetDirectoryName(typeof(ConfigSetting).Assembly.Location), "definition");

        /// <summary>
        /// Built for each test instance, so nothing a test does to the configuration carries over
        /// to another test.
        /// </summary>
        private readonly SolrevioConfiguration _configuration = new SolrevioConfiguration(ConfigSetting.Deserialize(PackDirectory));
        /// <summary>
        /// A fresh GUID path for each test. The folder is not created here, only by the test that
        /// needs it, which is why Dispose checks that it exists.
        /// </summary>
        private readonly string _moduleDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            // Most tests never create the folder, and Directory.Delete throws
            // DirectoryNotFoundException for a missing path.
            if (Directory.Exists(_moduleDirectory))
            {
                // Recursive, because the installation test writes the module file into subfolders.
                Directory.Delete(_moduleDirectory, true);
            }
        }

        [Fact]
        public void ShippedPackDeserialises()
        {
            var configSetting = _configuration.ConfigSetting;
            Assert.Equal(PackDirectory, configSetting.DefinitionDirectory);
            Assert.Equal(Path.Combine(PackDirectory, "ConfigSetting.xml"), _configuration.SolrevioConfigSettingXmlPath);
            // Two CAD systems with a version each, besides the neutral format.
            var cads = configSetting.CadInfoList.Items.Where(cad => cad.CadVersionList?.Items.Any() == true).ToList();
            // At least two rather than exactly two, so more versioned CADs still pass. Entries
            // whose CadVersionList is null drop out through the ?. comparison with true.
            Assert.True(cads.Count >= 2);
            // Each versioned CAD's info id maps back to that same id.
            Assert.All(cads, cad => Assert.Equal(cad.Id, configSetting.FindCadIdByCadInfoId(cad.Id)));
            // An unknown id yields null rather than an exception.
            Assert.Null(configSetting.FindCadIdByCadInfoId("999"));
            Assert.Equal("CATIA V5", configSetting.CadInfoList.Items.Single(cad => cad.Id == "117").GetLabel("fr"));
            // The controller setting of the same pack: every CAD of the option dialog, the three steps.
            Assert.Equal(new[] { "100", "114", "117" }, _configuration.ControllerSetting.CadList.Items.Select(cad => cad.Id));
            // Assert.Equal compares the sequences element by element, so the pack must list the
            // three component keys in this order, as it must the CAD ids above.
            Assert.Equal(new[] { "cad2enf", "enf2cad", "dek" }, _configuration.ControllerSetting.ComponentList.Components.Select(c => c.Key));
            Assert.NotEmpty(_configuration.ControllerSetting.GetErrorMessageFromElybatchRc(-1));
            // An unlisted return code gives the empty string, not null.
            Assert.Equal("", _configuration.ControllerSetting.GetErrorMessageFromElybatchRc(12345));
            // An unset definition directory reads the pack shipped beside the assembly.
            Assert.Equal(PackDirectory, ConfigSetting.Deserialize("").DefinitionDirectory);
        }

        /// <summary>
        /// Each row pairs a path with the expected CAD id. The null rows cover an extension no CAD
        /// claims and a name with no extension. A full Windows path with a directory is handled as
        /// well as a bare name.
        /// </summary>
        [Theory]
        [InlineData("model.CATPart", "117")]
        [InlineData(@"C:\work\ASSY.catproduct", "117")]
        [InlineData("part.prt", "114")]
        [InlineData("top.enf", "100")]
        [InlineData("part.stp", null)]
        [InlineData("noextension", null)]
        public void GuessesCadByExtension(string filePath, string? cadId)
        {
            Assert.Equal(cadId, _configuration.GuessCadIdByFile(filePath));
            // The list form holds one id for a recognised extension and is empty, not null,
            // otherwise, so none of these extensions is claimed by two CADs.
            Assert.Equal(cadId == null ? 0 : 1, _configuration.GuessCadIdListByFile(filePath).Count);
        }

        [Fact]
        public void CreoRevisionNumberIsNotAnExtension()
        {
            // A numeric suffix after .prt is treated as a revision, not an extension:
            // "part.prt.12" keeps "part.prt", and its extension is ".prt".
            Assert.Equal("part.prt", SolrevioConfiguration.RemoveCreoRevisionNumber("part.prt.12"));
            Assert.Equal(".prt", SolrevioConfiguration.GetExtension("part.prt.12"));
            Assert.Equal("part", SolrevioConfiguration.GetFileNameWithoutExtension("part.prt.3"));
            // ChangeExtension drops the revision before replacing the extension, so "out.prt.3"
            // becomes "out.log", not "out.prt.log".
            Assert.Equal("out.log", SolrevioConfiguration.ChangeExtension("out.prt.3", ".log"));
            // CAD guessing applies the same rule, so a revised file still maps to 114.
            Assert.Equal("114", _configuration.GuessCadIdByFile("part.prt.3"));
        }

        [Fact]
        public void FindsServicesOfCadAndTheirDirection()
        {
            string writer = _configuration.FindWriterServiceByCadId("117");
            string reader = _configuration.FindReaderServiceByCadId("117");
            Assert.NotNull(writer);
            Assert.NotNull(reader);
            // The writer and reader ids differ, which is what lets FindAdapterCadIdByServiceId
            // report a direction below.
            Assert.NotEqual(writer, reader);
            Assert.Null(_configuration.FindWriterServiceByCadId("100"));
            Assert.Null(_configuration.FindReaderServiceByCadId("999"));

            // isWriter is an out bool? carrying three outcomes: true for a writer service, false
            // for a reader, and null when the id matches neither.
            Assert.Equal("117", _configuration.FindAdapterCadIdByServiceId(writer, out bool? isWriter));
            Assert.True(isWriter);
            Assert.Equal("117", _configuration.FindAdapterCadIdByServiceId(reader, out isWriter));
            Assert.False(isWriter);
            Assert.Null(_configuration.FindAdapterCadIdByServiceId("unknown", out isWriter));
            Assert.Null(isWriter);
            Assert.Equal("117", _configuration.GuessCadIdByServiceId(reader));

            Assert.NotNull(_configuration.FindServiceInControllerSetting(true, "114"));
            Assert.Null(_configuration.FindServiceInControllerSetting(false, "100"));
            // A writer service of the shipped pack has no internal service list, so the result is
            // null rather than an empty list.
            Assert.Null(_configuration.GetInternalServiceList(writer));
        }

        [Fact]
        public void AdapterComponentIsInstalledOnlyWhenItsModuleIsInTheModuleFolder()
        {
            // The folder exists but is empty, so the checks below fail because the module file is
            // missing, not the folder.
            Directory.CreateDirectory(_moduleDirectory);
            Assert.False(_configuration.IsWriterAdapterComponentInstalled(_moduleDirectory, "114"));
            Assert.False(_configuration.IsAdapterComponentInstalled(_moduleDirectory, "114", null));

            // Every service of the shipped pack names one translation component program.
            var modules = _configuration.ConfigSetting.ServiceList.Items.Select(service => service.Module).Distinct().ToList();
            // Exactly one distinct module, so creating that single file makes every adapter of the
            // pack count as installed.
            Assert.Single(modules);
            // Module paths are stored with backslashes. They are converted to the local separator
            // so the file lands where the check looks on non-Windows hosts too.
            string modulePath = Path.Combine(_moduleDirectory, modules[0].Replace('\\', Path.DirectorySeparatorChar));
            // The module path may hold subfolders, which must exist before WriteAllText.
            Directory.CreateDirectory(Path.GetDirectoryName(modulePath));
            // Empty content suffices, because the checks only look for the file.
            File.WriteAllText(modulePath, "");

            Assert.True(_configuration.IsWriterAdapterComponentInstalled(_moduleDirectory, "114"));
            Assert.True(_configuration.IsReaderAdapterComponentInstalled(_moduleDirectory, "117"));
            Assert.True(_configuration.IsAdapterComponentInstalled(_moduleDirectory, "117", "B28"));
            // No writer service for the neutral format, and no module folder set: not installed.
            Assert.False(_configuration.IsWriterAdapterComponentInstalled(_moduleDirectory, "100"));
            // An empty module folder argument counts as not installed, even though the module
            // exists under the temporary folder.
            Assert.False(_configuration.IsWriterAdapterComponentInstalled("", "114"));
        }

        [Fact]
        public void ComponentParameterTextHasItsServiceSection()
        {
            var component = new SolrevioComponent(_configuration.FindWriterServiceByCadId("114"), _configuration);
            Assert.Equal("NX_WRITER", component.ParameterSet.ParameterSection);
            Assert.Empty(component.InternalComponentList);
            // Overwriting the same key twice leaves one line holding the last value, as the
            // expected text below shows.
            component.OverwriteParameter("OutputSolid", "1");
            component.OverwriteParameter("OutputSolid", "0");
            // AdditionalText comes after the parameters and carries its own newline.
            component.ParameterSet.AdditionalText = "Extra=2" + Environment.NewLine;

            // RemoveEmptyEntries drops the blank piece left by trailing newlines, so only real
            // lines are compared.
            var lines = component.ParameterSet.GenerateParameterText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // The order is the bracketed section header, then the parameters, then the additional
            // text.
            Assert.Equal(new[] { "[NX_WRITER]", "OutputSolid=0", "Extra=2" }, lines);
        }

        [Fact]
        public void LoadsBasicOptionsForCadAndStep()
        {
            // "CATIA V5" is the file BasicOption_CATIA_V5; "ja" falls back to "en".
            var writerOptions = BasicOptions.Deserialize("CATIA V5", "cad2enf", "ja");
            // Assert.Single returns the sole option and fails on zero or several.
            var option = Assert.Single(writerOptions.BasicOptionList);
            Assert.Equal("SOLID", option.Key);
            Assert.Equal(new[] { "1", "0" }, option.Rule.FromList.Select(from => from.Value));
            // The basic key refers to a parameter of the same CAD's component in the pack.
            Assert.Contains(_configuration.ControllerSetting.ComponentList.Components.Single(c => c.Key == "cad2enf")
                .TypeList.Types.Single(type => type.Key == "117").ParamList.Params, param => param.Key == option.CadParamKey);
            Assert.NotNull(BasicOptions.Deserialize("NX", "enf2cad", "en"));
            // A CAD name with no basic option file yields null rather than throwing.
            Assert.Null(BasicOptions.Deserialize("ENF", "cad2enf", "en"));

            var categories = BasicOptionCategories.Deserialize("en");
            // Categories nest two levels deep, and the SelectMany chain flattens both before
            // looking for a reference to SOLID.
            Assert.Contains(categories.BasicCategoryList.SelectMany(c => c.BasicCategoryList).SelectMany(c => c.BasicOptionRefs.BasicOptionRefList),
                optionRef => optionRef.Key == "SOLID");
        }
    }
}

/*
 * Reads an OpenWithCadOption as JSON from the file at TargetPath and opens its file in a CAD. The
 * preferences' CAD list is searched for entries whose CadId matches. Within each match, every
 * configuration whose CadVersion equals ElVersion gets its own CadViewModel, which is started on
 * the file, so duplicate matches start more than once. A ToolType of "expdq" also starts one view
 * model built with no CAD or configuration.
 */
using System.IO;
using Solrevio.Model;
using Elysium.SolrevioLite;
using Elysium.SolrevioLite.Model;
using Elysium.SolrevioLite.ViewModel.OutputResult;
using Newtonsoft.Json;

namespace Elysium.SolrevioProc.Model
{
    internal class OpenWithCadCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            var preference = NgxConnector.GetPreference();
            var option = JsonConvert.DeserializeObject<OpenWithCadOption>(File.ReadAllText(Option.TargetPath));
            // Empty content or a JSON null deserializes to null, and then nothing is started.
            if (option != null)
            {
                foreach (var cadAndConfiguration in preference.CadConfigurationListList)
                {
                    if (cadAndConfiguration.CadId == option.CadId)
                    {
                        foreach (var cadConfiguration in cadAndConfiguration.ConfigurationList)
                        {
                            if (cadConfiguration.CadVersion == option.ElVersion)
                            {
                                var viewModel = new CadViewModel(cadAndConfiguration, cadConfiguration, preference,
                                    Logger, option.FilePath);
                                viewModel.StartImpl(option.FilePath);
                            }
                        }
                    }
                }

                // This check runs after the CAD search, so an "expdq" option whose CAD also
                // matches starts both view models.
                if (option.ToolType == "expdq")
                {
                    var viewModel = new CadViewModel(null, null, preference, Logger, null);
                    viewModel.StartImpl(option.FilePath);
                }
            }
        }
    }
}

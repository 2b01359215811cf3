/*
 * Copies a parsed scenario parameter set's name and id into a separate, settable model.
 */
using ScenarioParser;

namespace Elysium.SolrevioLite.Model
{
    public class ScenarioParamset
    {
        public  ScenarioParamset(ScenarioParameterSet paramSet)
        {
            DisplayName = paramSet.Name;
            Id = paramSet.Id;
        }
        
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }
}

/*
 * Plain data: a scenario parameter set's name and id.
 */
namespace ScenarioParser
{
    /// <summary>
    /// シナリオのパラメータセット
    /// </summary>
    public class ScenarioParameterSet
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}

/*
 * Plain property bag carrying a file path and CAD, version and tool identifiers.
 */
namespace Elysium.SolrevioLite.Model
{
    public class OpenWithCadOption
    {
        public string FilePath { get; set; }
        public string CadId { get; set; }
        public string ElVersion { get; set; }
        public string ToolType { get; set; }
    }
}

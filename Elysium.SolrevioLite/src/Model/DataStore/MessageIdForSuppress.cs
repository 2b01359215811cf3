/*
 * Enumerates message identifiers, holding one member, for exporting into a non-empty directory.
 */
namespace Elysium.SolrevioLite.Model.DataStore
{
    public enum MessageIdForSuppress
    {
        ConfirmExportingToNotEmptyDirectory
    }
}

/*
 * Logout body that adds nothing to RequestBase, so it sends only the stored token.
 */
namespace Elysium.AtsSdk.Model
{
    internal class LogoutRequest : RequestBase
    {
    }
}

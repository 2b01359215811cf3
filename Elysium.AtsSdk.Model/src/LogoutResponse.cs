/*
 * Logout reply with no fields beyond the result code and errors from ResponseBase.
 */
namespace Elysium.AtsSdk.Model
{
    internal class LogoutResponse : ResponseBase
    {
    }
}

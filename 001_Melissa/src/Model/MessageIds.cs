/*
 * Message identifiers for password and authorisation notices, numbered from zero.
 */
namespace Melissa.Model
{
    public enum MessageIds
    {
        NEWPASS_DONT_MATCH = 0,
        INCORRECT_PASSWORD,
        AUTH_LIMIT_MSG,
        AUTH_EXPIRED_MSG
    }
}

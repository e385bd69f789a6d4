/*
 * Request body holding a list of email addresses. The array starts empty rather than null.
 */
namespace PelnoRo.Models
{
    public class BetaInviteEmailsRequest
    {
        public string[] emails = System.Array.Empty<string>();
    }
}

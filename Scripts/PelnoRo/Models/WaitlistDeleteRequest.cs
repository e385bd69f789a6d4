/*
 * Carries a batch of email addresses as one request body.
 */
namespace PelnoRo.Models
{
    public class WaitlistDeleteRequest
    {
        /// <summary>
        /// Starts as an empty array rather than null; a public field, not a property.
        /// </summary>
        public string[] emails = System.Array.Empty<string>();
    }
}

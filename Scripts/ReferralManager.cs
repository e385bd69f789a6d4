using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Creates referral invites. With an e-mail address the server mails the invite; without one it
/// returns a shareable link, which is copied to the clipboard.
/// </summary>
public class ReferralManager : SingletonNoMono<ReferralManager>
{
    /// <summary>The link of the last referral created, if any.</summary>
    public string LastReferralUrl { get; private set; }

    public async Task<bool> CreateReferralAsync(string email)
    {
        var (success, response) = await BackendUtils.PostWithResultAsync<ReferralResponse>("referral", new { email });
        if (!success || response == null || !response.success)
            return false;

        LastReferralUrl = response.referralUrl;
        if (email == null && !string.IsNullOrEmpty(response.referralUrl))
            GUIUtility.systemCopyBuffer = response.referralUrl;
        return true;
    }

    private class ReferralResponse
    {
        public bool success { get; set; }
        public string referralCode { get; set; }
        public string referralUrl { get; set; }
    }
}

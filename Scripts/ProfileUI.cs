using UI.NewUI.Profile;

/// <summary>
/// Entry point for the profile popup from screens that know only <see cref="IProfilePopup"/>.
/// </summary>
public static class ProfileUI
{
    /// <summary>Opens the player's own profile, or another player's when an id is given; null when none opened.</summary>
    public static IProfilePopup ShowPopup(string viewedPlayerId = null) => ProfilePanelUI.ShowPopup(viewedPlayerId);
}

namespace UI.NewUI.Profile
{
    /// <summary>
    /// Interface for all profile tab views. Each tab view implements this
    /// to support refresh operations when player data changes.
    /// </summary>
    public interface IProfileTabView
    {
        /// <summary>Refresh the view's display with current player data.</summary>
        void Refresh();
    }
}

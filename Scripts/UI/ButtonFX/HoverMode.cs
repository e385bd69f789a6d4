namespace UI.ButtonFX
{
    // Hover effect mode for buttons
    public enum HoverMode
    {
        /// <summary>
        /// Chooses which hover effect a button uses; BorderSweep relies on the rim sweep animator.
        /// </summary>
        CursorGlow,      // Existing cursor-follow glow
        BorderSweep      // New animated border glow
    }
}

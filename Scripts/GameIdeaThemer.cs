/*
 * Applies a theme's sprites, and optionally a background color, to a UI Toolkit tree. Apply first
 * looks the theme up in the catalog. It then finds elements by USS class or name and sets their
 * inline background styles. Any element or sprite that is missing is skipped, so a theme set can
 * leave slots empty and those elements keep their stylesheet look.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Core theme applicator for the Game Ideas popup.
/// This class has no knowledge of "default" vs "provided" — it just applies whichever theme it receives.
/// </summary>
public static class GameIdeaThemer
{
    public static void Apply(VisualElement root, GameIdeaTheme theme)
    {
        if (root == null)
            return;

        var catalog = GameIdeaThemeCatalog.Obj;
        // A missing catalog, a missing entry or a null set returns before any change, so inline
        // styles left by an earlier Apply stay in place.
        if (catalog == null || !catalog.TryGet(theme, out var themeSet) || themeSet == null)
            return;

        // ── Assign sprites ──

        SetBackgroundSprite(root.Q<VisualElement>(null, "gp-idea-frame"), themeSet.panelFrame);
        // Q returns only the first match, so a single frame and a single button are styled.
        SetBackgroundSprite(root.Q<VisualElement>(null, "gp-btn-frame"), themeSet.generateButton);
        // Query(...).Build() yields every match, so each tier card and each price panel gets the
        // same sprite.
        foreach (var tierFrame in root.Query<VisualElement>(null, "gp-tier-frame").Build())
            SetBackgroundSprite(tierFrame, themeSet.tierCard);
        foreach (var tierPrice in root.Query<VisualElement>(null, "gp-tier-price").Build())
            SetBackgroundSprite(tierPrice, themeSet.creditsPanel);

        ApplyTitleBanner(root, themeSet.titlePanel);

        // ── Overrides (only when theme explicitly overrides defaults) ──

        if (themeSet.overrideBackground)
        {
            // Without overrideBackground, the background colors are not touched at all. This
            // includes colors set by an earlier call.
            ApplyBackgroundColor(root, themeSet.backgroundColor);
        }
    }

    private static void SetBackgroundSprite(VisualElement el, Sprite sprite)
    {
        if (el == null || sprite == null)
            return;

        el.style.backgroundImage = new StyleBackground(sprite);
    }

    /// <summary>
    /// The header and the divider are changed only when a banner sprite exists. Nothing here shows
    /// the divider again if a later call passes no banner.
    /// </summary>
    private static void ApplyTitleBanner(VisualElement root, Sprite titlePanel)
    {
        if (titlePanel == null)
            return;

        var header = root.Q<VisualElement>(null, "gp-idea-header");
        if (header != null)
        {
            header.style.backgroundImage = new StyleBackground(titlePanel);
        }

        var divider = root.Q<VisualElement>(null, "gp-idea-header-divider");
        if (divider != null)
        {
            divider.style.display = UnityEngine.UIElements.DisplayStyle.None;
        }
    }

    private static void ApplyBackgroundColor(VisualElement root, Color color)
    {
        var styleColor = new StyleColor(color);

        // The element named "root" is preferred. If no such element is found, the element passed
        // in is colored instead.
        var rootElement = root.Q<VisualElement>("root", null) ?? root;
        rootElement.style.backgroundColor = styleColor;
        var panel = root.Q<VisualElement>("panel", null);
        if (panel != null)
            panel.style.backgroundColor = styleColor;
        var scrollContent = root.Q<VisualElement>(null, "gp-scroll-content");
        if (scrollContent != null)
            scrollContent.style.backgroundColor = styleColor;
    }
}

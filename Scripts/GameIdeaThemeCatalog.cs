using System.Collections.Generic;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// One per-theme reskin of the idea panel frames (exported sprites named
/// "<type>_panel_<token>_1"). The background tint is optional; leave
/// <see cref="overrideBackground"/> off to keep the game's default backdrop.
/// </summary>
[System.Serializable]
public class GameIdeaThemeSet {
    public GameIdeaTheme theme;
    [Tooltip("Game_panel_<token>_1  →  main idea panel frame (.gp-idea-frame)")]
    public Sprite panelFrame;
    [Tooltip("Gen_card_<token>_1  →  quality tier card (.gp-tier-frame)")]
    public Sprite tierCard;
    [Tooltip("Gen_credits_panel_<token>_1  →  tier credit plate (.gp-tier-cost)")]
    public Sprite creditsPanel;
    [Tooltip("Gen_btn_<token>_1  →  Generate button (.gp-btn-frame)")]
    public Sprite generateButton;
    [Tooltip("Tittle_panel_<token>_1  →  banner behind the 'Game Idea' heading (.gp-idea-header). Optional.")]
    public Sprite titlePanel;

    [Header("Optional background tint (leave off to keep the default backdrop)")]
    public bool overrideBackground;
    public Color backgroundColor = Color.black;
}

/// <summary>
/// Lookup table mapping a <see cref="GameIdeaTheme"/> to its sprite set and
/// optional background tint. Asset: Assets/Resources/GameIdeaThemeCatalog.asset,
/// created from "PelnoRo/UI/Game Idea Theme Catalog".
/// </summary>
[CreateAssetMenu(fileName = "GameIdeaThemeCatalog", menuName = "PelnoRo/UI/Game Idea Theme Catalog")]
public class GameIdeaThemeCatalog : ScriptableObject {
    [SerializeField] private List<GameIdeaThemeSet> themes = new List<GameIdeaThemeSet>();

    /// <summary>
    /// Cached after the first successful load. While the asset is missing, each access returns null
    /// and tries Resources.Load again.
    /// </summary>
    private static GameIdeaThemeCatalog instance;
    public static GameIdeaThemeCatalog Obj {
        get {
            if (instance != null) return instance;
            instance = Resources.Load<GameIdeaThemeCatalog>("GameIdeaThemeCatalog");
            return instance;
        }
        // Lets a caller inject a catalog instead of the one loaded from Resources.
        set => instance = value;
    }

    /// <summary>Finds the sprite set for a theme; false for None or when no entry exists.</summary>
    public bool TryGet(GameIdeaTheme theme, out GameIdeaThemeSet set) {
        set = null;
        // None never matches an entry, even one set up for it.
        if (theme == GameIdeaTheme.None) return false;
        foreach (var entry in themes) {
            // Null list slots are skipped, and with duplicate themes the first entry wins.
            if (entry != null && entry.theme == theme) { set = entry; return true; }
        }
        return false;
    }
}

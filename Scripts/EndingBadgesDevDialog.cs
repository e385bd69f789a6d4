/*
 * Opens a dev overlay with one card per ending of the current game, each card showing that
 * ending's badge sprite. The static Show lazily creates a single host GameObject that survives
 * scene loads and reuses it on later calls. The host builds its UI Toolkit tree once, and each
 * Open makes the root visible and starts Populate without awaiting it. Populate creates every card
 * with an empty badge slot, generates badges if they are not cached, and then assigns sprites by
 * ending index. Closing only hides the root, which happens from a backdrop click or the close
 * button.
 */
using System;
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// In-game grid for previewing per-ending badges. Each card pairs the ending's
/// short title with its generated badge icon.
/// </summary>
[DevCommands]
public static class EndingBadgesDevDialog
{
    /// <summary>
    /// This reference is shared across calls and is null until the first Show. Because Unity
    /// compares a destroyed component as equal to null, a destroyed host is replaced with a new
    /// one.
    /// </summary>
    private static EndingBadgesDevDialogHost host;

    [DevCommand("Show Ending Badges", "Debug/Endings", null, 30)]
    public static void Show()
    {
        if (host == null)
        {
            var go = new GameObject("EndingBadgesDevDialog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            host = go.AddComponent<EndingBadgesDevDialogHost>();
        }
        // Every Show reopens and repopulates the grid, even if the panel is already visible.
        host.Open();
    }
}

/// <summary>
/// UI Toolkit panel holding a scrollable grid of ending cards. Each card's
/// badge is shown as the background image of a square slot.
/// </summary>
public class EndingBadgesDevDialogHost : MonoBehaviour
{
    // High sort order so the panel draws above the other UI Toolkit panels.
    private const float PanelSortOrder = 32100f;
    /// <summary>
    /// These sizes are in panel units. BadgeSize fits inside the card width, which leaves room for
    /// the title label below it.
    /// </summary>
    private const int CellWidth = 180;
    private const int CellHeight = 220;
    private const int BadgeSize = 140;

    private PanelSettings panelSettings;
    private VisualElement root;
    private VisualElement panel;
    private VisualElement grid;
    private Label statusLabel;

    private void OnDestroy()
    {
        // The PanelSettings is either cloned or created by this host, so it is destroyed together
        // with the host.
        if (panelSettings != null) Destroy(panelSettings);
    }

    public void Open()
    {
        // The tree is built only on the first Open.
        EnsureDocument();
        root.style.display = DisplayStyle.Flex;
        // Populate runs fire-and-forget, so Open returns before the badges load.
        Populate().Forget();
    }

    private void Close()
    {
        // The root is hidden rather than destroyed, so the next Open reuses the same tree.
        root.style.display = DisplayStyle.None;
    }

    private void EnsureDocument()
    {
        // A non-null root means the tree has already been built, which makes repeat calls do
        // nothing.
        if (root != null) return;

        var doc = gameObject.AddComponent<UIDocument>();

        // Copy an existing PanelSettings when one is loaded so our panel renders
        // with the same UI Toolkit setup as everything else in the project.
        var existing = Resources.FindObjectsOfTypeAll<PanelSettings>();
        // Instantiate makes a copy, so the overrides below do not change the shared asset.
        panelSettings = existing.Length > 0
            ? UnityEngine.Object.Instantiate(existing[0])
            : ScriptableObject.CreateInstance<PanelSettings>();
        panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        panelSettings.referenceResolution = new Vector2Int(1920, 1080);
        // A match of 0.5 weighs width and height equally when scaling against the 1920x1080
        // reference.
        panelSettings.match = 0.5f;
        panelSettings.sortingOrder = PanelSortOrder;
        // Turning off the clear keeps the game and other UI visible behind the translucent
        // backdrop.
        panelSettings.clearColor = false;
        doc.panelSettings = panelSettings;

        root = doc.rootVisualElement;
        root.style.flexGrow = 1;
        root.style.justifyContent = Justify.Center;
        root.style.alignItems = Align.Center;
        // The root starts hidden; Open switches it to Flex.
        root.style.display = DisplayStyle.None;

        var backdrop = new VisualElement();
        backdrop.style.position = Position.Absolute;
        backdrop.style.left = backdrop.style.right = backdrop.style.top = backdrop.style.bottom = 0;
        backdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
        backdrop.RegisterCallback<ClickEvent>(_ => Close());
        root.Add(backdrop);

        panel = new VisualElement();
        panel.style.width = Length.Percent(80f);
        panel.style.maxWidth = 1100;
        panel.style.maxHeight = Length.Percent(85f);
        panel.style.backgroundColor = new Color(0.08f, 0.08f, 0.16f, 0.95f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor
            = panel.style.borderLeftColor = panel.style.borderRightColor = new Color(0.48f, 0.52f, 1f, 0.4f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius
            = panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 12;
        panel.style.paddingTop = panel.style.paddingBottom = panel.style.paddingLeft = panel.style.paddingRight = 20;
        panel.style.flexDirection = FlexDirection.Column;
        // This stops click events from bubbling up past the panel.
        panel.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        root.Add(panel);

        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.marginBottom = 12;
        panel.Add(header);

        var title = new Label("Ending Badges (Dev)");
        // The title grows to fill the header, which pushes the status label and close button to
        // the right.
        title.style.flexGrow = 1;
        title.style.color = Color.white;
        title.style.fontSize = 22;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        header.Add(title);

        statusLabel = new Label();
        statusLabel.style.color = new Color(0.7f, 0.75f, 0.95f);
        statusLabel.style.fontSize = 13;
        statusLabel.style.marginRight = 12;
        header.Add(statusLabel);

        var closeButton = new Button(Close) { text = "✕" };
        closeButton.style.width = closeButton.style.height = 28;
        header.Add(closeButton);

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.flexGrow = 1;
        panel.Add(scroll);

        grid = new VisualElement();
        grid.style.flexDirection = FlexDirection.Row;
        // Cards wrap onto new rows, and each row is centred.
        grid.style.flexWrap = Wrap.Wrap;
        grid.style.justifyContent = Justify.Center;
        scroll.Add(grid);
    }

    private async UniTaskVoid Populate()
    {
        // Clearing first means reopening the panel does not duplicate cards from the previous
        // Open.
        grid.Clear();

        var endings = EndingUtils.GetOrderedEndings(AIGameDefinition.CurrentGame);
        // With no endings, only the status text is set and the grid stays empty.
        if (endings.Count == 0)
        {
            statusLabel.text = "(no endings in current game)";
            return;
        }

        // Build all cards first so the panel appears instantly; badges are
        // filled in once they are available.
        var badgeSlots = new List<VisualElement>(endings.Count);
        for (int i = 0; i < endings.Count; i++)
        {
            var ending = endings[i];
            // The title falls back from the ending title to the name, then to a 1-based label, so
            // index 2 becomes "Ending 3".
            string title = ending.Ending?.EndingTitle ?? ending.Name ?? $"Ending {i + 1}";
            var (card, badgeSlot) = BuildCard(title);
            grid.Add(card);
            badgeSlots.Add(badgeSlot);
        }

        // A badge at index 0 is taken to mean the badges are cached; if it is missing, generation
        // runs before any sprite is read.
        bool cached = Singleton<UISpriteRestyler>.Obj.GetEndingBadge(0) != null;
        if (!cached)
        {
            statusLabel.text = "Generating badges…";
            bool ok = await Singleton<UISpriteRestyler>.Obj.EnsureEndingBadgesAsync(AISwitchboard.Obj.UIRestylerGenerator);
            if (!ok)
            {
                // On failure the cards stay with their empty slots.
                statusLabel.text = "Generation failed";
                return;
            }
        }

        // One ending shows "1 ending"; four show "4 endings".
        statusLabel.text = $"{endings.Count} ending{(endings.Count == 1 ? "" : "s")}";

        for (int i = 0; i < endings.Count; i++)
        {
            // Badge i is paired with card i, and a null sprite leaves that slot as a faint square.
            var sprite = Singleton<UISpriteRestyler>.Obj.GetEndingBadge(i);
            if (sprite != null)
                badgeSlots[i].style.backgroundImage = new StyleBackground(sprite);
        }
    }

    /// <summary>
    /// The slot is returned separately so Populate can set its image once the badges exist.
    /// </summary>
    private static (VisualElement card, VisualElement badgeSlot) BuildCard(string titleText)
    {
        var card = new VisualElement();
        card.style.width = CellWidth;
        card.style.height = CellHeight;
        card.style.marginTop = card.style.marginBottom = 8;
        card.style.marginLeft = card.style.marginRight = 8;
        card.style.paddingTop = card.style.paddingBottom = 8;
        card.style.paddingLeft = card.style.paddingRight = 8;
        card.style.backgroundColor = new Color(0.15f, 0.15f, 0.25f, 0.7f);
        card.style.borderTopLeftRadius = card.style.borderTopRightRadius
            = card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 10;
        card.style.alignItems = Align.Center;

        // Square badge slot; the badge is scaled to fit as its background
        // image. Shows a faint square until the sprite is set.
        var badgeSlot = new VisualElement();
        badgeSlot.style.width = BadgeSize;
        badgeSlot.style.height = BadgeSize;
        badgeSlot.style.marginBottom = 6;
        badgeSlot.style.backgroundColor = new Color(0f, 0f, 0f, 0.4f);
        // ScaleToFit keeps the badge's aspect ratio inside the square slot.
        badgeSlot.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        card.Add(badgeSlot);

        var label = new Label(titleText);
        label.style.color = Color.white;
        label.style.fontSize = 14;
        label.style.unityTextAlign = TextAnchor.UpperCenter;
        // Long titles wrap, and the label takes the card's remaining height.
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.flexGrow = 1;
        card.Add(label);

        return (card, badgeSlot);
    }
}

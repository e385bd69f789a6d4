/*
 * Builds and fills a UI Toolkit panel that shows one generated splat world across five tabbed
 * panes: overview text, preview images, asset links, cost and the raw JSON. Build must run first,
 * because it creates the root, tab row and body, and each pane builder assigns the label, image
 * and list fields that Show, Clear and the texture setters later write to. Show fills those fields
 * from a SplatWorldInfo and blanks both images, so textures have to arrive afterwards through
 * SetThumbnailTexture and SetPanoTexture. Clicking a variant's Load button raises OnLoadVariant
 * with that variant's key; the panel does no loading itself.
 */
using System;
using AILib.Splats;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

namespace Splats.Internal;

/// <summary>
/// Right column — per-world metadata, thumbnail/panorama previews, and download
/// links for every spz variant and side asset.
/// </summary>
internal class SplatOutputPanel
{
    /// <summary>
    /// Tab buttons paired with their panes in creation order; a tab's position in this list is the
    /// index SelectTab uses, so the order of the AddTab calls fixes tab numbering.
    /// </summary>
    private readonly List<(Button tab, VisualElement body)> tabs = new();

    private VisualElement root, tabsRow, body, emptyState;
    private Label titleLabel, metaLabel, captionLabel, semanticsLabel, permissionLabel;
    private Image thumbnailImage, panoImage;
    private VisualElement variantList, otherAssetsList;
    private Label costLabel;
    private TextField rawJsonField;

    /// <summary>
    /// Raised with the spz variant key, not its URL, when a variant row's Load button is clicked;
    /// the null-conditional invoke means having no subscriber is allowed.
    /// </summary>
    public event Action<string> OnLoadVariant;

    public void Build(VisualElement parent)
    {
        root = new VisualElement { style = { flexGrow = 1, backgroundColor = SplatStyles.PaneBg } };
        SplatStyles.SetPadding(root, 10);
        SplatStyles.SetRadius(root, 6);
        parent.Add(root);

        titleLabel = SplatStyles.Label("Output", 14, FontStyle.Bold);
        metaLabel = SplatStyles.Label("", 11, color: SplatStyles.Muted);
        metaLabel.style.whiteSpace = WhiteSpace.Normal;
        metaLabel.style.marginBottom = 4;
        root.Add(titleLabel);
        root.Add(metaLabel);

        tabsRow = SplatStyles.Row(6);
        root.Add(tabsRow);

        root.Add(SplatStyles.Separator());

        body = new VisualElement { style = { flexGrow = 1 } };
        root.Add(body);

        // The tabs are built before the empty state, so emptyState is added to root after body;
        // ShowEmpty then needs emptyState to exist, which is why it runs last.
        BuildTabs();
        BuildEmptyState();
        // A fresh panel starts with the hint visible and the tab row and body hidden until Show is
        // called.
        ShowEmpty(true);
    }

    public void Clear()
    {
        // The image null checks skip work before the Previews pane exists, but ShowEmpty still
        // touches emptyState, so Clear needs Build to have run.
        if (thumbnailImage != null) thumbnailImage.image = null;
        if (panoImage != null) panoImage.image = null;
        ShowEmpty(true);
    }

    public void Show(SplatWorldInfo info)
    {
        ShowEmpty(false);

        // Falls back from the trimmed DisplayName to WorldId to "(no name)". A whitespace-only
        // DisplayName trims to an empty string, not null, so it still wins over WorldId.
        titleLabel.text = "World: " + (info.DisplayName?.Trim() ?? info.WorldId ?? "(no name)");
        metaLabel.text = JoinMeta(info);

        captionLabel.text = string.IsNullOrWhiteSpace(info.Caption) ? "(none)" : info.Caption;

        // The line appears when either value is present, and a missing one prints "—". The
        // "0.######" format keeps up to six decimals with no trailing zeros: 1.25 prints as "1.25"
        // and 0.1234567 as "0.123457".
        semanticsLabel.text = (info.MetricScaleFactor.HasValue || info.GroundPlaneOffset.HasValue)
            ? $"metric_scale_factor: {info.MetricScaleFactor?.ToString("0.######") ?? "—"}    ground_plane_offset: {info.GroundPlaneOffset?.ToString("0.######") ?? "—"}"
            : "(none)";

        permissionLabel.text = FormatPermission(info.Permission);

        PopulateVariants(info.SpzUrls);
        PopulateOtherAssets(info);

        costLabel.text = FormatCost(info);

        rawJsonField.value = info.RawJson ?? "(no raw json captured)";

        // Blanks the previous world's previews, so textures for this world must be set after Show
        // returns or they are wiped here.
        thumbnailImage.image = null;
        panoImage.image = null;
    }

    /// <summary>
    /// Before Build these setters do nothing, because the image fields are still null.
    /// </summary>
    public void SetThumbnailTexture(Texture2D texture) { if (thumbnailImage != null) thumbnailImage.image = texture; }
    public void SetPanoTexture(Texture2D texture) { if (panoImage != null) panoImage.image = texture; }

    private void BuildEmptyState()
    {
        emptyState = new VisualElement
        {
            style = { flexGrow = 1, justifyContent = Justify.Center, alignItems = Align.Center }
        };
        var hint = SplatStyles.Label("No world yet — fill the prompt on the left and hit Generate.",
            12, FontStyle.Italic, SplatStyles.Muted);
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.unityTextAlign = TextAnchor.MiddleCenter;
        emptyState.Add(hint);
        // Sits in root as a sibling of tabsRow and body; ShowEmpty swaps between this and those
        // two.
        root.Add(emptyState);
    }

    private void BuildTabs()
    {
        AddTab("Overview", BuildOverviewPane);
        AddTab("Previews", BuildPreviewsPane);
        AddTab("Assets", BuildAssetsPane);
        AddTab("Cost", BuildCostPane);
        AddTab("Raw JSON", BuildRawPane);
        // Makes the first tab, Overview, the visible one by default.
        SelectTab(0);
    }

    private void AddTab(string label, Action<VisualElement> build)
    {
        // Every pane starts hidden, and only SelectTab ever sets one to Flex.
        var pane = new ScrollView(ScrollViewMode.Vertical)
            { style = { flexGrow = 1, display = DisplayStyle.None } };
        body.Add(pane);
        // The pane builder runs here, inside Build, so fields such as captionLabel and
        // rawJsonField are assigned before Build returns.
        build(pane);

        // Copied into a local so each button's click handler keeps its own tab's index; reading
        // tabs.Count at click time would give the total count instead.
        var index = tabs.Count;
        var button = SplatStyles.Button(label, () => SelectTab(index), SplatStyles.Neutral,
            SplatStyles.Text, height: 22);
        button.style.flexGrow = 1;
        tabsRow.Add(button);
        tabs.Add((button, pane));
    }

    private void SelectTab(int index)
    {
        // Shows the chosen pane and highlights its button while resetting all the others; an
        // out-of-range index leaves every pane hidden.
        for (var i = 0; i < tabs.Count; i++)
        {
            var selected = i == index;
            tabs[i].body.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
            tabs[i].tab.style.backgroundColor = selected ? SplatStyles.AccentDim : SplatStyles.Neutral;
            tabs[i].tab.style.color = selected ? Color.white : SplatStyles.Text;
        }
    }

    private void ShowEmpty(bool empty)
    {
        emptyState.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None;
        tabsRow.style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
        body.style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void BuildOverviewPane(VisualElement pane)
    {
        pane.Add(SplatStyles.SectionHeader("Caption"));
        captionLabel = SplatStyles.Label("", 12);
        captionLabel.style.whiteSpace = WhiteSpace.Normal;
        pane.Add(captionLabel);

        pane.Add(SplatStyles.SectionHeader("Metric semantics"));
        semanticsLabel = SplatStyles.Label("", 11);
        semanticsLabel.style.whiteSpace = WhiteSpace.Normal;
        pane.Add(semanticsLabel);

        pane.Add(SplatStyles.SectionHeader("Permission"));
        permissionLabel = SplatStyles.Label("", 11);
        permissionLabel.style.whiteSpace = WhiteSpace.Normal;
        pane.Add(permissionLabel);
    }

    private void BuildPreviewsPane(VisualElement pane)
    {
        pane.Add(SplatStyles.SectionHeader("Thumbnail"));
        thumbnailImage = AddImage(pane, 256, 144);
        pane.Add(SplatStyles.SectionHeader("Panorama (equirectangular)"));
        panoImage = AddImage(pane, 512, 256);
    }

    private void BuildAssetsPane(VisualElement pane)
    {
        pane.Add(SplatStyles.SectionHeader("Splat resolution variants"));
        variantList = new VisualElement();
        pane.Add(variantList);

        pane.Add(SplatStyles.SectionHeader("Other assets"));
        otherAssetsList = new VisualElement();
        pane.Add(otherAssetsList);
    }

    private void BuildCostPane(VisualElement pane)
    {
        pane.Add(SplatStyles.SectionHeader("Cost"));
        costLabel = SplatStyles.Label("", 11);
        costLabel.style.whiteSpace = WhiteSpace.Normal;
        pane.Add(costLabel);
    }

    private void BuildRawPane(VisualElement pane)
    {
        var row = SplatStyles.Row(4);
        var header = SplatStyles.Label("Full operation envelope", 11, FontStyle.Bold, SplatStyles.Muted);
        header.style.flexGrow = 1;
        row.Add(header);
        // Reads the field's value at click time, and a null value copies an empty string.
        var copy = SplatStyles.Button("Copy", () => GUIUtility.systemCopyBuffer = rawJsonField.value ?? "",
            SplatStyles.Neutral, SplatStyles.Text, 22);
        copy.style.width = 60;
        row.Add(copy);
        pane.Add(row);

        rawJsonField = SplatStyles.StyleField(new TextField { multiline = true, isReadOnly = true }, 130);
        rawJsonField.style.flexGrow = 1;
        rawJsonField.style.marginTop = 4;
        // Keep the raw JSON lines unwrapped inside a taller input area.
        var rawInput = rawJsonField.Q(className: "unity-base-field__input");
        // If the inner input element is not found, the field keeps its default height and
        // wrapping.
        if (rawInput != null)
        {
            rawInput.style.minHeight = 160;
            rawInput.style.whiteSpace = WhiteSpace.NoWrap;
        }
        pane.Add(rawJsonField);
    }

    private void PopulateVariants(IReadOnlyDictionary<string, string> spzUrls)
    {
        variantList.Clear();
        // A null or empty dictionary produces a single placeholder label instead of rows.
        if (spzUrls == null || spzUrls.Count == 0)
        {
            variantList.Add(SplatStyles.Label("(no spz variants returned)", 11, FontStyle.Italic,
                SplatStyles.Muted));
            return;
        }

        // Example: for keys "500k", "100k" and "full_res", the sort keys are 500, 100 and
        // int.MaxValue, so the rows appear as 100k, 500k, full_res.
        foreach (var kvp in spzUrls.OrderBy(p => VariantOrder(p.Key)))
            variantList.Add(VariantRow(kvp.Key, kvp.Value));
    }

    private VisualElement VariantRow(string key, string url)
    {
        var row = SplatStyles.Row(3);
        var label = SplatStyles.Label(key, 11, FontStyle.Bold);
        label.style.minWidth = 90;
        row.Add(label);
        var load = SplatStyles.Button("Load", () => OnLoadVariant?.Invoke(key), SplatStyles.Neutral,
            SplatStyles.Text, 20);
        var open = SplatStyles.Button("Open URL", () => Application.OpenURL(url), SplatStyles.Neutral,
            SplatStyles.Text, 20);
        // The chained assignment gives both buttons the same 80-pixel width.
        load.style.width = open.style.width = 80;
        row.Add(load);
        row.Add(open);
        return row;
    }

    private void PopulateOtherAssets(SplatWorldInfo info)
    {
        otherAssetsList.Clear();
        if (!string.IsNullOrEmpty(info.MarbleUrl))
            otherAssetsList.Add(OpenUrlRow("Marble web view", info.MarbleUrl));
        if (!string.IsNullOrEmpty(info.ColliderMeshUrl))
            otherAssetsList.Add(OpenUrlRow("Collider mesh GLB", info.ColliderMeshUrl));
        // Tested after Clear and both optional rows, so the "(none)" placeholder appears only when
        // neither URL was present.
        if (otherAssetsList.childCount == 0)
            otherAssetsList.Add(SplatStyles.Label("(none)", 11, FontStyle.Italic, SplatStyles.Muted));
    }

    private static VisualElement OpenUrlRow(string label, string url)
    {
        var row = SplatStyles.Row(3);
        var lbl = SplatStyles.Label(label, 11);
        lbl.style.minWidth = 160;
        row.Add(lbl);
        var open = SplatStyles.Button("Open", () => Application.OpenURL(url), SplatStyles.Neutral,
            SplatStyles.Text, 20);
        open.style.width = 80;
        row.Add(open);
        return row;
    }

    private static string JoinMeta(SplatWorldInfo info)
    {
        var bits = new List<string>();
        if (!string.IsNullOrEmpty(info.WorldId)) bits.Add("id=" + info.WorldId);
        if (!string.IsNullOrEmpty(info.Model)) bits.Add("model=" + info.Model);
        if (info.Tags != null && info.Tags.Count > 0) bits.Add("tags=[" + string.Join(", ", info.Tags) + "]");
        if (!string.IsNullOrEmpty(info.CreatedAt)) bits.Add("created=" + info.CreatedAt);
        if (!string.IsNullOrEmpty(info.UpdatedAt)) bits.Add("updated=" + info.UpdatedAt);
        // With no populated fields this returns an empty string and the meta line shows blank.
        // Example: id "abc" and model "m" give "id=abc  •  model=m".
        return string.Join("  •  ", bits);
    }

    private static string FormatPermission(SplatWorldPermission p)
    {
        if (p == null) return "(none)";
        // The booleans print through their default ToString ("True" or "False"). Readers and
        // writers show "—" when the list is null or empty.
        return $"public: {p.Public}    allow_id_access: {p.AllowIdAccess}\n" +
               $"readers: {(p.AllowedReaders is { Count: > 0 } ? string.Join(", ", p.AllowedReaders) : "—")}\n" +
               $"writers: {(p.AllowedWriters is { Count: > 0 } ? string.Join(", ", p.AllowedWriters) : "—")}";
    }

    private static string FormatCost(SplatWorldInfo info)
    {
        // "(unknown)" is returned only when there is neither a total nor any line item.
        if (info.TotalCredits == null && (info.CostLineItems == null || info.CostLineItems.Count == 0))
            return "(unknown)";

        var sb = new System.Text.StringBuilder();
        // N0 groups thousands with no decimals in the current culture, so 12345 prints as
        // "12,345".
        if (info.TotalCredits != null) sb.Append($"Total: {info.TotalCredits.Value:N0} credits");
        if (info.CostLineItems != null)
            foreach (var item in info.CostLineItems) sb.Append($"\n  • {item.Name}: {item.Credits:N0}");
        return sb.ToString();
    }

    /// <summary>
    /// Sort key for resolution variants: keys with a "full" marker go last, others
    /// sort by their leading number; keys without one sort first (OrderBy is stable).
    /// </summary>
    private static int VariantOrder(string key)
    {
        // Contains is an ordinal, case-sensitive match, so a key such as "Full" does not get
        // pushed last.
        if (key.Contains("full")) return int.MaxValue;
        // Only the leading digits are parsed and any unit suffix is ignored, so "1m" gives 1 and
        // sorts ahead of "500k" (500). An empty digit prefix, or one too long for an int, fails
        // TryParse and gives 0.
        return int.TryParse(new string(key.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;
    }

    private static Image AddImage(VisualElement parent, float width, float height)
    {
        // ScaleToFit keeps the texture's aspect ratio inside the fixed box, and the translucent
        // background marks the box's area while no image is set.
        var image = new Image
        {
            style = { width = width, height = height, backgroundColor = new Color(0, 0, 0, 0.25f), marginTop = 2 },
            scaleMode = ScaleMode.ScaleToFit
        };
        SplatStyles.SetRadius(image, 4);
        parent.Add(image);
        return image;
    }
}

/*
 * Produces one square sprite sheet of ending emblems through the ISpriteSheetStyleJob steps and
 * slices the result into one sprite per ending. The constructor fixes the ending list and its
 * grid. BuildInputs lazily renders a grey-square reference layout from that grid and pairs it with
 * the cover image. BuildPrompt describes the same count and order in text. Validate compares the
 * result with that reference, so BuildInputs must run first. Apply keeps the final texture and
 * slices it with the same count and grid. Dispose destroys the sprites, sheet and reference
 * texture the job holds.
 */
using System.Collections.Generic;
using AILib;
using UnityEngine;

/// <summary>
/// Generates one 1024x1024 sprite sheet of ending emblems per game and
/// slices it into one sprite per ending.
/// </summary>
public class EndingBadgeJob : ISpriteSheetStyleJob
{
    /// <summary>
    /// A single size drives ExpectedSize, the reference texture and the dimensions stated in the
    /// prompt.
    /// </summary>
    public const int SheetSize = 1024;
    /// <summary>
    /// Serves as the cache file name and as the tail of BuildSheetAssetPath. For example, gameId
    /// "g1" gives "g1/Images/EndingBadges/ending_badges.png".
    /// </summary>
    public const string SheetSubPath = "EndingBadges/ending_badges.png";

    private readonly List<AIStep> endings;
    private readonly int cols;
    private readonly int rows;

    private Sprite[] badgeSprites;
    private Texture2D sheetTexture;
    private Texture2D referenceTexture;

    /// <summary>
    /// Takes its order from EndingUtils, the same list GetEndingIndex searches, so sprite i matches
    /// ending index i.
    /// </summary>
    public EndingBadgeJob() : this(EndingUtils.GetOrderedEndings(AIGameDefinition.CurrentGame)) { }

    public EndingBadgeJob(List<AIStep> endings)
    {
        // A null list becomes empty, giving a count of 0, and the grid is computed for that count.
        this.endings = endings ?? new List<AIStep>();
        (cols, rows) = EndingBadgeSheetSlicer.ComputeGrid(this.endings.Count);
    }

    public int EndingCount => endings.Count;
    /// <summary>
    /// Null until Apply runs, and null again after Dispose.
    /// </summary>
    public Sprite[] BadgeSprites => badgeSprites;

    public string AssetCategory => "Images";
    public string CacheFileName => SheetSubPath;
    public string MediaType => "Ending Badges";
    public string SubFolderName => "EndingBadges";
    public Vector2Int ExpectedSize => new Vector2Int(SheetSize, SheetSize);

    public static string BuildSheetAssetPath(string gameId) => gameId + "/Images/" + SheetSubPath;

    public IReadOnlyList<Texture2D> BuildInputs(Texture2D coverImage)
    {
        // Built once and then reused on later calls. Validate refuses to run until this exists.
        if (referenceTexture == null)
            referenceTexture = EndingBadgeReferenceBuilder.Build(endings.Count, cols, rows, SheetSize);

        var inputs = new List<Texture2D>();
        inputs.Add(referenceTexture);
        inputs.Add(coverImage);
        return inputs;
    }

    public string BuildPrompt()
    {
        var prompt = AIGameDefinition.CurrentGame?.Prompt;
        // Without a current game every part is empty. The null-conditional on prompt also skips
        // DisplayName.
        string style = prompt?.GameVisualStyle ?? "";
        string genre = prompt?.GameFictionGenre.DisplayName() ?? "";
        string world = prompt?.Room ?? "";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are creating a sprite sheet of game-ending emblems. Follow these rules EXACTLY.");
        sb.AppendLine("OUTPUT:");
        sb.AppendLine($"- Output must be exactly {SheetSize}x{SheetSize} pixels (1:1 ratio), same dimensions as the first input.");
        sb.AppendLine("- Background must be pure black (#000000), completely flat, no texture or gradient.");
        sb.AppendLine("- Flat 2D sprite sheet, not a 3D render.");
        sb.AppendLine("LAYOUT (CRITICAL — DO NOT VIOLATE):");
        sb.AppendLine("- The FIRST input image is the reference layout. Each grey square marks the bounding region for exactly one emblem.");
        sb.AppendLine($"- The reference contains exactly {endings.Count} grey squares — draw exactly {endings.Count} emblems, one inside each square.");
        sb.AppendLine("- Draw one unique symbolic emblem fully contained inside each grey square. The emblem can be ANY shape — medallion, shield, banner, crest, sigil, abstract icon — as long as it fits entirely within the square's bounds.");
        sb.AppendLine("- Do NOT move, resize, add, or remove any square. Each emblem must occupy the same pixel region as its reference square, with the same centering and size.");
        sb.AppendLine("- Area inside a square that is NOT part of the emblem stays pure black (this becomes transparent in the final UI).");
        sb.AppendLine("- Pure-black areas of the reference outside any square stay pure black in the output. No emblem may extend outside its square.");
        sb.AppendLine("STYLE:");
        sb.AppendLine("- Pure symbolic art (sigils, heraldic shapes, motifs).");
        sb.AppendLine("- ABSOLUTELY NO text, NO letters, NO numbers, NO words anywhere in the image.");
        // The style clause appears only when at least one of style, genre or world is set.
        // Otherwise only the palette instruction remains.
        if (TextUtils.IsSet(style) || TextUtils.IsSet(genre) || TextUtils.IsSet(world))
            sb.AppendLine($"- Match this game's visual style: {style} {genre} {world}. Use the second input image (cover) only for palette, line weight, and material feel — do not copy its content.");
        else
            sb.AppendLine("- Use the second input image (cover) only for palette, line weight, and material feel — do not copy its content.");
        sb.AppendLine($"THE {endings.Count} EMBLEMS (in reading order — left-to-right, top-to-bottom, matching the grey squares in the reference):");
        for (int i = 0; i < endings.Count; i++)
        {
            var step = endings[i];
            // Falls back through the ending title, then the step name, then a 1-based label. A
            // step with neither at index 2 becomes "Ending 3".
            string title = step.Ending?.EndingTitle ?? step.Name ?? $"Ending {i + 1}";
            string desc = step.Ending?.EndingDescription ?? step.Description ?? "";
            sb.AppendLine($"{i + 1}. \"{title}\" — {desc} → a symbolic emblem evoking this ending's mood.");
        }
        sb.AppendLine("FINAL CHECKLIST — verify before outputting:");
        sb.AppendLine($"- Image exactly {SheetSize}x{SheetSize}?");
        sb.AppendLine($"- Exactly {endings.Count} emblems, one per grey square in the reference?");
        sb.AppendLine("- Every emblem stays fully inside its square, with the same center and size as the reference square?");
        sb.AppendLine("- Background pure black everywhere outside the emblems (including unused cells)?");
        sb.AppendLine("- Zero text/letters/numbers/words anywhere?");
        return sb.ToString();
    }

    public string BuildAssetName()
    {
        var prompt = AIGameDefinition.CurrentGame?.Prompt;
        if (prompt == null) return "ending badge emblem sheet";
        var sb = new System.Text.StringBuilder();
        if (TextUtils.IsSet(prompt.GameVisualStyle)) sb.Append(prompt.GameVisualStyle).Append(' ');
        sb.Append(prompt.GameFictionGenre.DisplayName()).Append(' ');
        if (TextUtils.IsSet(prompt.GameTitle)) sb.Append(prompt.GameTitle).Append(' ');
        sb.Append("ending badge emblem sheet");
        return sb.ToString();
    }

    /// <summary>
    /// Returning null means no override; every run goes through generation.
    /// </summary>
    public Texture2D ProvideOverrideResult() => null;

    public void OnStart() { }

    public string Validate(Texture2D result)
    {
        // Reports a message instead of validating when BuildInputs has not run.
        if (referenceTexture == null)
            return "Reference texture not built — BuildInputs must run before Validate";
        return UISpriteRestyler.ValidateRestyledAtlas(referenceTexture, result);
    }

    public void Apply(byte[] finalPng, Texture2D finalTexture)
    {
        // Takes ownership of finalTexture, which Dispose destroys; finalPng is not used. Slicing
        // uses the constructor's count and grid, matching the reference layout.
        sheetTexture = finalTexture;
        badgeSprites = EndingBadgeSheetSlicer.Slice(sheetTexture, endings.Count, cols, rows);
    }

    /// <summary>
    /// Destroys the sprites before the sheet texture they are cut from, then the reference texture,
    /// nulling each field as it goes.
    /// </summary>
    public void Dispose()
    {
        if (badgeSprites != null)
        {
            foreach (var sprite in badgeSprites)
                if (sprite != null) Object.Destroy(sprite);
        }
        badgeSprites = null;
        if (sheetTexture != null) Object.Destroy(sheetTexture);
        sheetTexture = null;
        if (referenceTexture != null) Object.Destroy(referenceTexture);
        referenceTexture = null;
    }
}

/*
 * Builds the fixed lookup tables of GenerationTierConfig once, in the static constructor, before
 * any static member is first read. The offered tiers run from Lite to Ultra; all of them start
 * unlocked and none start hidden. Each display category maps to the media categories it covers and
 * gets a player-facing label. Every quality value, offered or not, also gets a tier label and a
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;

/// <summary>The fixed tables of <see cref="GenerationTierConfig"/>: tiers offered, category mapping and labels.</summary>
public static partial class GenerationTierConfig
{
    static GenerationTierConfig()
    {
        // Draft and MaxQualityVideo are left out of the offered tiers, though they still get
        // labels and descriptions below.
        AllTiers = new[] { GenerationQuality.Lite, GenerationQuality.Standard, GenerationQuality.Medium, GenerationQuality.High, GenerationQuality.Ultra };
        // Every DisplayCategory value, in declaration order.
        AllCategories = (DisplayCategory[])Enum.GetValues(typeof(DisplayCategory));
        // Both sets are built from AllTiers at start-up: every offered tier begins unlocked, and
        // HiddenTiers begins empty.
        UnlockedTiers = new HashSet<GenerationQuality>(AllTiers);
        HiddenTiers = new HashSet<GenerationQuality>();

        // Cutscene and CutscenePic share CutsceneImage; only Cutscene also covers Video.
        CategoryMapping = new Dictionary<DisplayCategory, MediaCategory[]>
        {
            [DisplayCategory.StoryStep] = new[] { MediaCategory.StoryLLM },
            [DisplayCategory.Object] = new[] { MediaCategory.MeshInputImage, MediaCategory.ObjectMesh },
            [DisplayCategory.Mesh] = new[] { MediaCategory.CharacterRefImage, MediaCategory.CharacterMesh, MediaCategory.CharacterRig },
            [DisplayCategory.Voice] = new[] { MediaCategory.TTS },
            [DisplayCategory.Cutscene] = new[] { MediaCategory.CutsceneImage, MediaCategory.Video },
            [DisplayCategory.CutscenePic] = new[] { MediaCategory.CutsceneImage },
        };
        Labels = new Dictionary<DisplayCategory, string>
        {
            [DisplayCategory.StoryStep] = "Story",
            [DisplayCategory.Object] = "Objects",
            [DisplayCategory.Mesh] = "Characters",
            [DisplayCategory.Voice] = "Voices",
            [DisplayCategory.Cutscene] = "Cutscenes",
            [DisplayCategory.CutscenePic] = "Scene Pictures",
        };

        var allQualities = (GenerationQuality[])Enum.GetValues(typeof(GenerationQuality));
        // Keyed by every GenerationQuality value, not just AllTiers. MaxQualityVideo shows as
        // "Max", and every other quality uses its enum name, so Ultra shows as "Ultra".
        TierLabels = allQualities.ToDictionary(q => q, q => q == GenerationQuality.MaxQualityVideo ? "Max" : q.ToString());
        // Any quality not listed falls back to "<name> quality.", so MaxQualityVideo gets
        // "MaxQualityVideo quality.".
        TierDescriptions = allQualities.ToDictionary(q => q, q => q switch
        {
            GenerationQuality.Draft => "Placeholder assets, no generation cost.",
            GenerationQuality.Lite => "Fast and light: simple images and meshes.",
            GenerationQuality.Standard => "Good quality at a low credit cost.",
            GenerationQuality.Medium => "Detailed images, meshes and voices.",
            GenerationQuality.High => "The best images and meshes.",
            GenerationQuality.Ultra => "Everything at its best, with AI video cutscenes.",
            _ => $"{q} quality.",
        });
    }
}

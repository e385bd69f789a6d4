/*
 * Defines the data kept for generated scene content: saved placement transforms, wall
 * descriptions, and a shared base for visual objects and characters. AIVisualBase mixes serialized
 * fields with runtime-only state marked JsonIgnore. It uses ExcludeFromSerialization to drop
 * chosen fields for LanriNia or for AI object loading. The rendered image loads lazily from
 * RenderedImagePath and is then cached. Keyword strings are parsed again on every access, and
 * placements are looked up by index, with a missing entry returning null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using PelnoRo;
using LanriNia;

namespace AILib;

public class SavedPlacement
{
    public float[] Pos;
    public float[] Rot;
    public float[] Scl;
    public bool WasPlaced;
    public bool OnCeiling;
    public float[] MeshScl;
    public float[] MeshRot;
    public int WallIdx = -1;

    /// <summary>
    /// Only Pos and Scl are required to hold exactly three elements. Rot, MeshScl and MeshRot may
    /// be null or any length and the placement still counts as valid.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Pos is { Length: 3 } && Scl is { Length: 3 };
}

public class AIWallDescription
{
	public string Description;
	[Description("Define what the best to represent this wall is, as either a simple flat textured surface, or as a 3d mesh.")] public RenderSurfaceType SurfaceType;
	// Store a path instead of a full MeshSpecifier
	[ExcludeFromSerialization(SerializationType.LanriNia)]
	public string? SelectedMeshPath;
}

public abstract class AIVisualBase
{
	/// <summary>
	/// This is the cache behind RenderedImage. RenderedImageDirect reads it without starting a
	/// load.
	/// </summary>
	private ImageData? renderedImage = null;
	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public string? RenderedImagePath;
	[Description("A detailed description of the item, including color, material, etc. This will be used by another AI to generate a mesh. Keep to 1-2 sentences.")]
	public string Description;
	[Description("15-20 keywords with importance ratings as 'keyword:importance' pairs, comma-separated. Importance 1-5 follows a strict distribution: 5 = the primary noun (what it IS, e.g. 'datapad', 'piano', 'sword' -- only 1-2 keywords at this level), 4 = close synonyms and core category (e.g. 'tablet', 'instrument', 'weapon' -- 2-3 keywords), 3 = defining features and function (e.g. 'electronic', 'keyboard', 'blade' -- 3-4 keywords), 2 = materials and notable physical traits (e.g. 'metal', 'wooden', 'glowing' -- 3-4 keywords), 1 = minor visual details and atmosphere (e.g. 'dark', 'scratched', 'sleek' -- remaining keywords). Example for a battered grand piano: 'piano:5, grand:4, instrument:4, musical:3, keyboard:3, keys:3, wooden:2, ivory:2, black:2, lacquered:2, battered:1, scratched:1, worn:1, elegant:1'. Each keyword should be ONE word only.")]
	[ExcludeFromSerialization(SerializationType.LanriNia)]
	public string? Keywords;
	[Description("3-5 single-word keywords identifying what this object fundamentally is -- its core noun and category. For a battered grand piano: 'piano, grand, instrument, musical'. For a rusty old refrigerator: 'refrigerator, appliance, fridge, kitchen'.")]
	[ExcludeFromSerialization(SerializationType.LanriNia)]
	public string? IdentityKeywords;

	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public string? ImageGenPrompt;
	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public string? DescriptionInPicture;

	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public string? MeshPath;

	[Description("The name of this character or object, used to identify the character in the room.  Needs to be a simple name, all lowercase, underscores instead of spaces, used as an ID.")]
	[TreatAsID]
	public string Name { get; set; }

	[Description("The name of this character or object displayed to the player. Must be unique across all objects — if multiple similar items exist, give each a distinct name so the player can tell them apart.")]
	public string VisualName { get; set; }

	public abstract string DisplayCategory();

	public override string ToString() => Name;

	[JsonIgnore]
	[ExcludeFromSerialization(SerializationType.None)]
	public ImageData? RenderedImage
	{
		// The ??= loads only while the cache is null. The first read goes to disk and later reads
		// reuse the image. If the load yields null, each later read tries again.
		get => renderedImage ??= CoreServices.ImageProcessor.LoadFromPath(FileUtils.GetLocalPathFromAssetPath(RenderedImagePath));
		set => renderedImage = value;
	}

	[JsonIgnore]
	public ImageData? RenderedImageDirect => renderedImage;

	/// <summary>
	/// Each read reparses Keywords through KeywordUtils, and nothing is cached here.
	/// </summary>
	[JsonIgnore]
	public List<string> KeywordList => KeywordUtils.ParseKeywordList(Keywords);
	[JsonIgnore]
	public List<string> IdentityList => KeywordUtils.ParseKeywordList(IdentityKeywords);
	[JsonIgnore]
	public Dictionary<string,int> KeywordWeightMap => KeywordUtils.ParseKeywordWeights(Keywords);
	/// <summary>
	/// This write-only setter is bound to the JSON key MeshSpecifier, so data carrying that key
	/// fills MeshPath. It does so only while MeshPath is still null, so a MeshPath that was already
	/// set is kept.
	/// </summary>
	[JsonProperty("MeshSpecifier")]
	[ExcludeFromSerialization(SerializationType.None)]
	private string? MeshSpecifier { set { if (MeshPath == null) MeshPath = value; } }

	/// <summary>
	/// Tracks the progress/state of data generation.  Not serialized
	/// as these statuses are meaningless between sessions.
	/// </summary>
	[JsonIgnore]
	public VisualGenerationStatus GenerationStatus { get; set; } = VisualGenerationStatus.NotStarted;
	[JsonIgnore]
	[ExcludeFromSerialization(SerializationType.None)]
	public object GeneratedObject { get; set; }

	[JsonIgnore]
	public bool IsCoverPriority { get; set; } = false;

	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public List<SavedPlacement> Placements;

	/// <summary>
	/// False both for a null list and for an empty one.
	/// </summary>
	[JsonIgnore]
	public bool HasPlacementData => Placements is { Count: > 0 };

	/// <summary>
	/// Returns null when Placements is null or the index is at or past the end, for example index 2
	/// with two placements.
	/// </summary>
	public SavedPlacement GetPlacement(int index) => Placements == null || index >= Placements.Count ? null : Placements[index];

	/// <summary>
	/// Visuals that are not AIVisualObject always qualify. An AIVisualObject defers to its
	/// ObjectType.
	/// </summary>
	public bool CanBePartOfStory() => this is not AIVisualObject obj || obj.ObjectType.CanBePartOfStory();
}

/*
 * Describes a video cutscene made of 1-5 clips. Each clip starts from a generated still image and
 * adds motion, dialog and an optional sound effect. The cutscene and each clip also hold paths to
 * files already produced for them.
 */
using System.Collections.Generic;
using System.ComponentModel;

using LanriNia;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// Holds the clip list, the IDs shown on screen, and parallel lists of cached video and image
/// paths.
/// </summary>
public class UltraCutsceneDescription
{
	/// <summary>
	/// The attribute asks for 1-5 clips, but the list itself has no limit and may be null.
	/// </summary>
	[Description("List of video clips in the cutscene (1-5 clips). Each clip is a short video scene generated from an image.")]
	public List<UltraCutsceneClip> Clips;

	[Description("Objects and characters in the cutscene. Valid game ids. Omit unused entries.")]
	public List<PelnoRoObjRef> ObjectsAndCharactersInCutscene;

	/// <summary>
	/// Starts empty, so it is never null on a new instance; CachedImagePaths below is the same.
	/// </summary>
	[ExcludeFromSerialization]
	public List<string> CachedVideoPaths = new();

	[ExcludeFromSerialization]
	public List<string> CachedImagePaths = new();
}

/// <summary>
/// Each clip's image is created first and becomes the opening frame of its video.
/// </summary>
public class UltraCutsceneClip
{
	[Description("Vivid visual description of the scene for image generation - characters, setting, lighting, composition, mood. This becomes the starting frame of the video.")]
	public string ImageDescription;

	[Description("Description of the motion/action that happens in this clip. What moves, how characters act, camera movement. Keep it simple and achievable (e.g. 'character turns head slowly', 'camera pans right', 'leaves blow in wind').")]
	public string MotionDescription;

	/// <summary>
	/// Uses the same SpokenLines type as panel dialog in CutsceneDescription, so both cutscene
	/// kinds store speaker and line the same way.
	/// </summary>
	[Description("Optional dialog spoken during this clip. If multiple characters speak, list them in order.")]
	public List<CutsceneDescription.SpokenLines> Dialog;

	[Description("Optional sound effect description for ambient audio during this clip.")]
	[AllowEmpty]
	public string SoundEffect;

	[Description("Optional comma-separated search keywords for this clip sound effect (5-15 short tags) used to find matching assets in the library.")]
	[AllowEmpty]
	public string SoundEffectKeywords;

	[Description("Duration of the sound effect in seconds (1-30).")]
	[AllowEmpty]
	public float SoundEffectDurationSeconds;

	/// <summary>
	/// Holds the path of the generated still for this clip; CachedVideoPath below holds the clip's
	/// video.
	/// </summary>
	[ExcludeFromSerialization]
	public string CachedImagePath;

	[ExcludeFromSerialization]
	public string CachedVideoPath;

	/// <summary>
	/// Starts empty, so it is never null on a new instance; it holds the voice-over paths for this
	/// clip's dialog.
	/// </summary>
	[ExcludeFromSerialization]
	public List<string> CachedVoiceOverPaths = new();

	[ExcludeFromSerialization]
	public string CachedSoundEffectPath;
}

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

using PelnoRo;

using LanriNia;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// Comic-style cutscene: the serialized fields come from the generator, the excluded fields hold
/// locally cached asset paths.
/// </summary>
public class CutsceneDescription
{
	[Description("List of panels in the cutscene, displayed in graphic novel style. Can be 2-3 panels depicting key moments. Each panel shows a scene with optional speech bubble dialog.")]
	public List<CutscenePanel> Panels;

	[Description("Objects and characters in the cutscene. Valid game ids (lowercase, underscores). Omit unused entries.")]
	public List<PelnoRoObjRef> ObjectsAndCharactersInCutscene;

	[ExcludeFromSerialization]
	public string CachedImagePath;

	[ExcludeFromSerialization]
	public string CachedVideoPath;

	/// <summary>
	/// Gathers the image, video, each panel's voiceovers and sound effect, dropping unset paths; a
	/// null voiceover list on a panel counts as empty.
	/// </summary>
	[ExcludeFromSerialization]
	public IEnumerable<string> AllAssetPaths => new[] { CachedImagePath, CachedVideoPath }
		.Concat(Panels?.SelectMany(p => (p.CachedVoiceOverPaths ?? Enumerable.Empty<string>()).Append(p.CachedSoundEffectPath)) ?? Enumerable.Empty<string>())
		.Where(p => p.IsSet());

	// Flag to indicate if cached images already have dialog baked in
	[ExcludeFromSerialization]
	public bool HasEmbeddedDialogText = true;

	// Returns the image description suitable for image generation, optionally stripping dialog text
	public string GetDescriptionForImageGenerator(bool includeDialogText = true)
	{
		// No panels yields an empty prompt rather than null.
		if (Panels == null || Panels.Count == 0)
			return "";

		// If only one panel, return it directly
		if (Panels.Count == 1)
			return Panels[0].GetFullDescription(includeDialogText);

		// For multiple panels, combine them in graphic novel style
		StringBuilder sb = new StringBuilder();
		// For 3 panels this emits the header line followed by "Panel 1:" through "Panel 3:",
		// numbered from one.
		sb.AppendLine($"A graphic novel page with {Panels.Count} panels arranged in a dynamic comic layout:");
		
		for (int i = 0; i < Panels.Count; i++)
		{
			sb.AppendLine($"Panel {i + 1}: {Panels[i].GetFullDescription(includeDialogText)}");
		}

		return sb.ToString();
	}

	/// <summary>
	/// A panel's layout values are excluded from serialization, so they default to a centered
	/// half-size area until set locally.
	/// </summary>
	public class CutscenePanel
	{
		[Description("Visual description of what's happening in this panel - the scene, characters, action, and mood.")]
		public string Description;

		[Description("Description of the sound effect to play when this panel is displayed.")]
		[AllowEmpty]
		public string SoundEffect;

		[Description("Optional comma-separated search keywords for this panel sound effect (5-15 short tags) used to find matching assets in the library.")]
		[AllowEmpty]
		public string SoundEffectKeywords;

		[Description("Duration of the sound effect in seconds (1-30). Short sounds like clicks/impacts = 1-3s, medium sounds like footsteps/doors = 3-8s, ambient/environmental = 10-30s.")]
		[AllowEmpty]
		public float SoundEffectDurationSeconds;

		[Description("Whether the sound effect should loop while dialog plays, or play once.")]
		public SoundEffectPlayTime SoundEffectPlayStyle;

		public enum SoundEffectPlayTime { Looping, NonLooping }

		[Description("Dialog shown in this panel as speech bubbles. Each entry is a character speaking a line.")]
		public List<SpokenLines> Lines;

		// Panel layout fields
		// Tracks the focus area for target anchoring
		[ExcludeFromSerialization]
		public float[] PanelCenter;

		/// <summary>
		/// Width and height are fractions of the screen; 0.5 means half.
		/// </summary>
		[ExcludeFromSerialization]
		public float PanelWidth = 0.5f;

		[ExcludeFromSerialization]
		public float PanelHeight = 0.5f;

		// Optional: cached sound effect file path
		[ExcludeFromSerialization]
		public string CachedSoundEffectPath;

		[ExcludeFromSerialization]
		public List<string> CachedVoiceOverPaths = new List<string>(); // Paths on disk for generated voiceover per spoken line

		// Helper to check if panel has valid center
		public bool HasPanelCenter => PanelCenter != null && PanelCenter.Length == 2;
		
		// Helper to check if panel has valid dimensions
		public bool HasPanelDimensions => PanelWidth > 0 && PanelHeight > 0;
		
		// Returns a RectData for the panel area
		public RectData GetFocusRect()
		{
			// Center is stored as [x, y]; any other length or a non-positive size falls back to
			// the full-screen rect.
			if (HasPanelCenter && HasPanelDimensions)
			{
				float centerX = PanelCenter[0];
				float centerY = PanelCenter[1];
				// Converts center to top-left corner: center (0.5, 0.5) with size 0.5 gives a rect
				// starting at (0.25, 0.25).
				return new RectData(
					centerX - PanelWidth / 2f,
					centerY - PanelHeight / 2f,
					PanelWidth,
					PanelHeight
				);
			}
			// Default to full screen
			return new RectData(0f, 0f, 1f, 1f);
		}
		
		// Helper to get full description including speech bubble dialog
		public string GetFullDescription(bool includeDialogText = true)
		{
			string desc = Description ?? "";
			// Dialog is appended as a bracketed speech-bubble note, e.g. ` [Speech bubbles: anna
			// says: "Hi"]`; lines are joined by single spaces.
			if (includeDialogText && Lines != null && Lines.Count > 0)
			{
				string dialogText = string.Join(" ",
					Lines.Select(d => $"{d.CharacterName} says: \"{d.Line}\""));
				desc += $" [Speech bubbles: {dialogText}]";
			}
			return desc;
		}
	}

	public class SpokenLines
	{
		[Description("The character speaking the line. Valid character id from the game (lowercase, underscores).")]
		public PelnoRoCharacterRef CharacterName;

		/// <summary>
		/// Attribution is added by GetFullDescription, so a name inside the line would appear
		/// twice.
		/// </summary>
		[Description("The line of dialog spoken by the character. Must contain ONLY the spoken words - do NOT include the character's name, colons, or any attribution (e.g. 'Hello there!' not 'John: Hello there!' or 'John says hello').")]
		public string Line;
	}
}

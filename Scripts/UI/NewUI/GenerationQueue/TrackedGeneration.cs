/*
 * Holds the mutable state of one generation, shared by reference between the tracker and the queue
 * and bubble UIs. Arrived assets live in dictionaries keyed by step name. Several readiness flags
 * are derived from those keys together with which media categories the active quality level has
 * providers for. BuildPreviewDef turns whatever has arrived into a minimal game definition for
 * preview.
 */
using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;
using UnityEngine;
using SwitchboardConfigExtensions = PelnoRo.SwitchboardConfigExtensions;

namespace UI.NewUI.GenerationQueue
{
    /// <summary>
    /// Live state for one in-flight (or just-finished) game generation, as
    /// tracked by <see cref="GenerationTracker"/>: progress, the assets that
    /// have arrived so far, and the pre-ready preview metadata the Generation
    /// Bubble / Queue UI renders before the full game definition lands.
    /// </summary>
    public class TrackedGeneration
    {
        public string JobId;
        public string GameId;
        public float Progress;
        public string Step;
        public string Message;
        public bool IsComplete;
        public bool IsFailed;
        public string Title;
        public string Description;
        public string Characters;
        public string Setting;
        public string Objective;
        public string Room;
        public string VisualStyle;
        public string FictionGenre;
        public System.DateTime StartedAt;
        public bool TitlePreviewTriggered;
        public AudioClip ThemeMusic;

        /// <summary>
        /// Textures are keyed by step name, such as "CoverImageReady". Paths maps step names to
        /// local file paths.
        /// </summary>
        public readonly Dictionary<string, Texture2D> Textures = new();
        public readonly Dictionary<string, string> Paths = new();

        /// <summary>
        /// Read by HasAsset, which is separate from the keys in Textures and Paths.
        /// </summary>
        public readonly HashSet<string> ReceivedAssets = new();
        public readonly Dictionary<string, string> ReceivedAssetPaths = new();

        public bool HasAsset(string key) => ReceivedAssets.Contains(key);

        // Whether the active quality level has any provider for this media category.
        static bool TierProduces(MediaCategory cat) =>
            AISwitchboard.Obj.Config.GetProviders(cat, SwitchboardConfigExtensions.ActiveQualityLevel).Count > 0;

        /// <summary>
        /// Keys are matched by prefix, so any key starting with "CoverVideoReady" counts. When the
        /// active level produces no cover video, the cover image texture decides instead.
        /// </summary>
        public bool IsCoverReady => TierProduces(MediaCategory.CoverVideo)
            ? Paths.Keys.Any(k => k.StartsWith("CoverVideoReady"))
            : Textures.ContainsKey("CoverImageReady");
        public bool IsThemeMusicReady => Paths.Keys.Any(k => k.StartsWith("ThemeMusicReady"));

        /// <summary>
        /// Music is required only when the active level has a cover-audio provider.
        /// </summary>
        public bool IsTitleMediaReady => IsCoverReady && (IsThemeMusicReady || !TierProduces(MediaCategory.CoverAudio));
        /// <summary>
        /// Once TitlePreviewTriggered is set, this stays false even while the media remain ready.
        /// </summary>
        public bool IsTitlePreviewReady => IsTitleMediaReady && !TitlePreviewTriggered;

        public AIGameDefinition CachedGameDef;

        /// <summary>
        /// The story title falls back to a placeholder until Title is known. When several keys
        /// share the video prefix, the first in dictionary enumeration order is used.
        /// </summary>
        public AIGameDefinition BuildPreviewDef()
        {
            var def = new AIGameDefinition
            {
                GameId = GameId,
                StoryBrief = new AIStoryBrief { StoryTitle = Title ?? "Generating..." }
            };
            if (Textures.TryGetValue("CoverImageReady", out var coverTex))
                def.CoverImage = coverTex.ToImageData();
            var videoKey = Paths.Keys.FirstOrDefault(k => k.StartsWith("CoverVideoReady"));
            if (videoKey != null && Paths.TryGetValue(videoKey, out var videoPath))
                def.CoverVideoPath = videoPath;
            return def;
        }
    }
}

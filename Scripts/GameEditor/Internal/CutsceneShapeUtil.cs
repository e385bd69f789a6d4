/*
 * Converts cutscenes between the panel form and the clip form, one clip per panel and back again.
 * Descriptions, dialog and sound-effect fields are kept, and the object list is carried across
 * unchanged. Neither conversion copies cached media paths. The two ClearCaches overloads empty
 * those paths on an existing cutscene of either form.
 */
using System.Collections.Generic;

namespace GameEditor.Internal
{
    /// <summary>
    /// Maps between <see cref="CutsceneDescription"/> (panel-based) and
    /// <see cref="UltraCutsceneDescription"/> (clip-based). Also clears cache fields
    /// so changed clips regenerate.
    /// </summary>
    internal static class CutsceneShapeUtil
    {
        public static UltraCutsceneDescription MigrateToUltra(CutsceneDescription standard)
        {
            // A null input or a null panel list still returns a description with an empty clip
            // list, so callers can add clips without a null check.
            var ultra = new UltraCutsceneDescription
            {
                Clips = new List<UltraCutsceneClip>(),
                ObjectsAndCharactersInCutscene = standard?.ObjectsAndCharactersInCutscene
            };
            if (standard?.Panels == null)
                return ultra;
            foreach (var panel in standard.Panels)
            {
                // Every new clip gets the same fixed motion text, since panels have no motion
                // field. Dialog is copied into a new list, so adding or removing lines on the clip
                // leaves the panel's list alone, though the line objects themselves are shared.
                ultra.Clips.Add(new UltraCutsceneClip
                {
                    ImageDescription = panel.Description,
                    MotionDescription = "subtle camera drift",
                    Dialog = panel.Lines != null ? new List<CutsceneDescription.SpokenLines>(panel.Lines) : null,
                    SoundEffect = panel.SoundEffect,
                    SoundEffectKeywords = panel.SoundEffectKeywords,
                    SoundEffectDurationSeconds = panel.SoundEffectDurationSeconds,
                });
            }
            return ultra;
        }

        public static CutsceneDescription MigrateFromUltra(UltraCutsceneDescription ultra)
        {
            var standard = new CutsceneDescription
            {
                Panels = new List<CutsceneDescription.CutscenePanel>(),
                ObjectsAndCharactersInCutscene = ultra?.ObjectsAndCharactersInCutscene
            };
            if (ultra?.Clips == null)
                return standard;
            // The reverse mapping has no place for MotionDescription. A panel to clip to panel
            // round trip keeps the panel fields, but any edited motion text is lost.
            foreach (var clip in ultra.Clips)
            {
                standard.Panels.Add(new CutsceneDescription.CutscenePanel
                {
                    Description = clip.ImageDescription,
                    Lines = clip.Dialog != null ? new List<CutsceneDescription.SpokenLines>(clip.Dialog) : null,
                    SoundEffect = clip.SoundEffect,
                    SoundEffectKeywords = clip.SoundEffectKeywords,
                    SoundEffectDurationSeconds = clip.SoundEffectDurationSeconds,
                });
            }
            return standard;
        }

        /// <summary>
        /// Drops cached image/video/sound/voice paths from a panel-shape cutscene so its
        /// media is generated again.
        /// </summary>
        public static void ClearCaches(CutsceneDescription data)
        {
            if (data == null)
                return;
            data.CachedImagePath = null;
            data.CachedVideoPath = null;
            if (data.Panels == null)
                return;
            foreach (var panel in data.Panels)
            {
                panel.CachedSoundEffectPath = null;
                // The voice-over list is emptied in place rather than replaced, and a null list is
                // left null.
                panel.CachedVoiceOverPaths?.Clear();
            }
        }

        /// <summary>Ultra variant of <see cref="ClearCaches(CutsceneDescription)"/>.</summary>
        public static void ClearCaches(UltraCutsceneDescription data)
        {
            if (data == null)
                return;
            data.CachedImagePaths?.Clear();
            data.CachedVideoPaths?.Clear();
            if (data.Clips == null)
                return;
            foreach (var clip in data.Clips)
            {
                clip.CachedImagePath = null;
                clip.CachedVideoPath = null;
                clip.CachedSoundEffectPath = null;
                clip.CachedVoiceOverPaths?.Clear();
            }
        }
    }
}

/*
 * Produces game audio, music tracks and sound effects, and reuses stored audio before asking an AI
 * generator. For music, the file already at the target path is returned if present. Otherwise an
 * extended prompt is built, the background or theme generator is chosen by the instrumental flag,
 * and non-empty output is saved with metadata. The two WhenReady wrappers poll the game's story
 * brief until their music description appears, then call GenerateMusic with fixed paths and
 * durations. Sound effects are looked up in the asset library by cleaned keywords and are
 * generated only when no stored clip with bytes is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using Backend;
using PelnoRo;
using PelnoRo.Models;
using Math = System.Math;

namespace LanriNia
{
    public static class AudioGenerationLogic
    {
        /// <summary>
        /// Result of a music request; a null result instead means the prompt was empty or the
        /// generator returned no bundle.
        /// </summary>
        public class MusicGenerationResult
        {
            /// <summary>
            /// On a fresh generation this can be null or empty, and in that case nothing was saved
            /// to AssetPath.
            /// </summary>
            public byte[] AudioBytes;
            public string AssetPath;
            /// <summary>
            /// True only when the bytes came from the file already stored at AssetPath.
            /// </summary>
            public bool FromCache;
        }

        /// <summary>
        /// Result of an SFX request; Clip is null when the description was unset or generation
        /// failed.
        /// </summary>
        public class SfxGenerationResult
        {
            public AudioData Clip;
            public byte[] AudioBytes;
            /// <summary>
            /// Null when the description was unset, when no keywords were given, or when parsing
            /// yielded null; still filled on a generation failure.
            /// </summary>
            public List<string> ResolvedKeywords;
            public string ExistingAssetPath; // set when served from the asset library
        }

        /// <summary>
        /// Generate (or load from cache) a background music track.
        /// </summary>
        public static async Task<MusicGenerationResult> GenerateMusic(AIGameDefinition game,
                                                                     string prompt,
                                                                     string audioName,
                                                                     string audioPath,
                                                                     string promptFieldName,
                                                                     double duration,
                                                                     bool forceInstrumental,
                                                                     IEnumerable<string> moodKeywords = null)
        {
            // The cache check comes before the prompt check, so an existing file is returned even
            // when the prompt is empty.
            var (cachedBytes, _) = await DreamFile.Load(audioPath);
            if (cachedBytes != null && cachedBytes.Length > 0)
            {
                return new MusicGenerationResult { AudioBytes = cachedBytes, AssetPath = audioPath, FromCache = true };
            }

            if (string.IsNullOrEmpty(prompt))
            {
                CoreServices.Logger?.LogError($"{promptFieldName} is empty in AIStoryBrief. Cannot generate music without AI-generated description.");
                return null;
            }

            // Enrich prompt with thematic mood keywords if provided
            if (moodKeywords != null)
            {
                // Blank mood entries are dropped, e.g. ["eerie", " ", "calm"] appends ". Mood:
                // eerie, calm" to the prompt.
                var moods = moodKeywords.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
                if (moods.Count > 0)
                {
                    prompt += ". Mood: " + string.Join(", ", moods);
                }
            }

            // Ensure high-quality tags are appended to the prompt for better music generation
            prompt += ", high quality, clean, studio production, no noise, no static, no distortion";

            // Append loop tag for instrumental background music
            if (forceInstrumental)
            {
                prompt += ", seamlessly loopable";
            }

            bool isInstrumental = forceInstrumental;
            // Instrumental tracks go to the background generator with no lyrics; vocal tracks go
            // to the theme generator with the brief's lyrics.
            var (bundle, bytes) = await (isInstrumental
                        ? AISwitchboard.Obj.BackgroundMusicGenerator
                        : AISwitchboard.Obj.ThemeMusicGenerator)
                    .SynthesizeMusic(isInstrumental, isInstrumental ? null : game.StoryBrief.Music.ThemeSongLyrics, prompt, audioPath, duration);

            // Only a null bundle counts as failure; otherwise a result is returned even when the
            // bytes are empty.
            if (bundle == null)
            {
                return null;
            }

            if (bytes != null && bytes.Length > 0)
            {
                // The metadata description is the brief's raw text, while the metadata prompt
                // records the enriched prompt actually sent.
                string description = forceInstrumental ? game.StoryBrief.Music.BackgroundMusicDescription : game.StoryBrief.Music.ThemeSongDescription;
                var meta = AssetMetadataBuilder.BuildBase(audioPath,
                                                          game.Prompt?.GameTitle ?? audioName,
                                                          "Audio",
                                                          forceInstrumental ? MediaCategory.BackgroundMusic : MediaCategory.ThemeMusic,
                                                          null,
                                                          description,
                                                          prompt,
                                                          null);
                meta.duration = duration;
                DreamFile.Save(bytes, meta);
            }

            return new MusicGenerationResult
            {
                AudioBytes = bytes,
                AssetPath = audioPath,
                FromCache = false
            };
        }

        public static async Task<MusicGenerationResult> GenerateThemeSongWhenReady(AIGameDefinition game, Func<bool> cancelled)
        {
            // Timing covers the whole method, including the wait below, because disposal happens
            // at return.
            using var timing = GenerationTimingTracker.Track("Theme Music", "Assets");

            // Polls every 100 ms. A null StoryBrief or Music makes the condition non-true, so the
            // loop keeps waiting instead of throwing. Without a cancel callback it can wait
            // indefinitely.
            while (game.StoryBrief?.Music?.ThemeSongDescription.IsSet() != true)
            {
                if (cancelled?.Invoke() ?? false) return null;
                await Task.Delay(100);
            }

            // Checked again so that a cancellation raised during the last delay stops the method
            // before generation starts.
            if (cancelled?.Invoke() ?? false) return null;

            var path = GamePersistenceUtils.BuildAssetPath("Audio", "ThemeMusic.mp3");
            // Produces a 35-second vocal theme track with no mood keywords.
            return await GenerateMusic(game, game.StoryBrief.Music.ThemeSongDescription, "ThemeMusic", path, "ThemeSongDescription", 35f, false);
        }

        public static async Task<MusicGenerationResult> GenerateBackgroundMusicWhenReady(AIGameDefinition game, Func<bool> cancelled)
        {
            using var timing = GenerationTimingTracker.Track("Background Music", "Assets");

            while (game.StoryBrief?.Music?.BackgroundMusicDescription.IsSet() != true)
            {
                if (cancelled?.Invoke() ?? false) return null;
                await Task.Delay(100);
            }

            if (cancelled?.Invoke() ?? false) return null;

            var path = GamePersistenceUtils.BuildAssetPath("Audio", "BackgroundMusic.mp3");
            // Produces a 45-second loopable instrumental, enriched with the brief's background
            // mood keywords.
            return await GenerateMusic(game, game.StoryBrief.Music.BackgroundMusicDescription, "BackgroundMusic", path, "BackgroundMusicDescription", 45f, true, game.StoryBrief.Music.BackgroundMusicKeywords);
        }

        /// <summary>
        /// Synthesize a sound effect from a text description using the AI audio backend.
        /// Uses a matching clip from the asset library when one exists.
        /// </summary>
        public static async Task<SfxGenerationResult> SynthesizeSFX(
            string soundDescription,
            string keywords = null,
            string assetPath = null,
            int durationSeconds = 5)
        {
            // An unset description yields an empty result with no clip, bytes or keywords.
            if (!soundDescription.IsSet())
            {
                return new SfxGenerationResult();
            }

            // Parse keywords.
            var resolvedKeywords = KeywordUtils.ParseKeywordList(keywords)
                                               ?.Where(k => k.IsSet())
                                               .Select(k => k.Trim())
                                               .Distinct(StringComparer.OrdinalIgnoreCase)
                                               .ToList();

            // Asset library lookup: if the library already has a SFX matching the prompt keywords,
            // use it directly — avoids redundant generation.
            if (resolvedKeywords?.Count > 0)
            {
                // Keywords are trimmed and de-duplicated case-insensitively, so " Rain" and "rain"
                // become one entry that keeps the first spelling. Only the first returned
                // SoundEffect match is used.
                var libraryResults = await DreamFile.LoadAssetByKeywords(
                    resolvedKeywords,
                    "SoundEffect",
                    1);

                if (libraryResults.Count > 0)
                {
                    var (libBytes, _) = await DreamFile.Load(libraryResults[0].AssetPath);
                    // A library entry whose file loads empty falls through to generation instead
                    // of being returned.
                    if (libBytes != null && libBytes.Length > 0)
                    {
                        AIDebugLogger.LogResponse("SFX Generation",
                            $"Success (AssetLibrary cache hit)\nPath: {libraryResults[0].AssetPath}\nPrompt: {TextUtils.Truncate(soundDescription, 120)}");
                        return new SfxGenerationResult
                        {
                            Clip = new AudioData(libBytes),
                            AudioBytes = libBytes,
                            ResolvedKeywords = resolvedKeywords,
                            ExistingAssetPath = libraryResults[0].AssetPath
                        };
                    }
                }
            }

            // No library hit — generate with the requested duration.
            var (clip, bytes) = await AISwitchboard.Obj.SfxGenerator.GenerateSoundEffect(soundDescription, durationSeconds, assetPath);

            // The failure result keeps the keywords so callers can still see what was resolved.
            if (clip == null)
            {
                string kwDisplay = resolvedKeywords?.Count > 0 ? string.Join(", ", resolvedKeywords) : "(none)";
                AIDebugLogger.LogError(
                    $"[SFX] Generation failed\n" +
                    $"Prompt: {TextUtils.Truncate(soundDescription, 120)}\n" +
                    $"Duration: {durationSeconds}s\n" +
                    $"Keywords: {kwDisplay}\n" +
                    $"AssetPath: {assetPath ?? "(null)"}");
                return new SfxGenerationResult { ResolvedKeywords = resolvedKeywords };
            }

            // A generator may return a clip without bytes; the log then reports "clip only".
            string bytesDisplay = bytes != null && bytes.Length > 0 ? $"{bytes.Length:N0} bytes" : "clip only";
            AIDebugLogger.LogResponse(
                "SFX Generation",
                $"Success ({bytesDisplay})\nPrompt: {TextUtils.Truncate(soundDescription, 120)}");

            // AudioBytes may be null here, and ExistingAssetPath stays null for generated clips.
            return new SfxGenerationResult { Clip = clip, AudioBytes = bytes, ResolvedKeywords = resolvedKeywords };
        }
    }
}

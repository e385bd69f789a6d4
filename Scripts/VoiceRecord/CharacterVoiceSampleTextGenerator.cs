/*
 * Produces a passage for the user to read aloud during voice recording, either tailored to a named
 * character or generic. GenerateSampleText waits on AIManager.Init, builds an LLM prompt and
 * returns the trimmed reply. The reply is swapped for a fixed fallback passage when the LLM is
 * absent, returns empty text or throws. Character prompts are enriched with an Overview
 * inspiration entry from CompanionManager when one matches the name.
 */
using System;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using Utils;

namespace VoiceRecord
{
    /// <summary>
    /// Service for generating sample text that the user reads aloud for voice recording
    /// </summary>
    public class CharacterVoiceSampleTextGenerator
    {
        /// <summary>
        /// Turns a character identifier into a readable, title-cased name
        /// </summary>
        private static string FormatCharacterName(string name)
        {
            // Underscores become spaces before title-casing with the current culture, so
            // "old_sailor" becomes "Old Sailor". Callers only pass non-empty names, since a null
            // name would throw here.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name.Replace("_", " "));
        }

        /// <summary>
        /// Generates a sample text for voice comparison - either character-specific or generic
        /// </summary>
        /// <param name="characterName">The character name to generate text for (null for generic)</param>
        /// <returns>Generated sample text</returns>
        public async UniTask<string> GenerateSampleText(string characterName)
        {
            // A null or empty name selects the generic path everywhere below, including the choice
            // of fallback text.
            bool hasCharacter = !string.IsNullOrEmpty(characterName);
            
            // Any exception raised inside, from the readiness wait, the inspiration lookup or the
            // LLM call, is logged and turned into fallback text, so callers get a string rather
            // than an error.
            try
            {
                // Wait for AIManager to be ready
                await AIManager.Init.WaitIfNotReady();

                // The null-conditional check covers both a missing AIManager instance and a
                // missing LLM after the readiness wait.
                if (AIManager.Obj?.LLM == null)
                {
                    Debug.LogWarning("[CharacterVoiceSampleTextGenerator] AIManager.LLM not available, using fallback text");
                    return hasCharacter ? GetFallbackSampleText(characterName) : GetGenericFallbackText();
                }

                // Build the prompt for sample text generation
                string prompt;
                string logTitle;

                if (hasCharacter)
                {
                    var companionData = CompanionManager.Obj?.CompanionData;
                    // Takes the first Overview-category entry whose character name matches
                    // regardless of case; any null step in the chain gives null here.
                    var inspiration = companionData?.Inspiration?.InspirationEntries
                        ?.FirstOrDefault(e => e.Category == AILib.InspirationCategory.Overview &&
                                            string.Equals(e.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
                    
                    string characterInspiration = inspiration?.Inspiration ?? $"A character named {FormatCharacterName(characterName)}";
                    
                    // The prompt asks for roughly 80 to 100 words with no bracketed directions, so
                    // the text can be read aloud as spoken words only.
                    prompt = $@"Generate a monologue (5-7 sentences, about 80-100 words) that a character would say. The text should be natural and conversational, suitable for reading aloud to capture voice. Make it long enough to take at least 12 seconds to read aloud at a normal pace. Do NOT include any stage directions or actions in brackets. Just the spoken words.

Character: {FormatCharacterName(characterName)}
Description: {characterInspiration}

Generate a monologue where they introduce themselves, share something about their life, and express their hopes or fears.";

                    logTitle = $"Voice Sample Text for {characterName}";
                }
                else
                {
                    prompt = @"Generate a sample reading passage (5-7 sentences, about 80-100 words) for voice recording. The text should be natural and conversational, suitable for reading aloud to capture voice characteristics. Make it long enough to take at least 12 seconds to read aloud at a normal pace. Include a variety of sounds and sentence structures. The passage could be about everyday life, memories, or reflections. Do NOT include any stage directions or actions in brackets. Just natural spoken words.";

                    logTitle = "Generic Voice Sample Text";
                }

                // The character suffix is added only when a name was given.
                Debug.Log($"[CharacterVoiceSampleTextGenerator] Generating sample text{(hasCharacter ? $" for {characterName}" : "")}...");

                // logTitle and AILogType.General are handed to the LLM call along with the prompt.
                var result = await AIManager.Obj.LLM.Get<string>(
                    prompt,
                    logTitle,
                    AILogType.General
                );

                // An empty or null reply uses the same fallback choice as a missing LLM. Otherwise
                // the reply has outer whitespace removed and then outer double quotes, so a reply
                // of "Hi there" with quotes comes back as Hi there, while quotes inside the text
                // stay.
                if (string.IsNullOrEmpty(result))
                {
                    return hasCharacter ? GetFallbackSampleText(characterName) : GetGenericFallbackText();
                }

                // Clean up the result (remove any quotes if present)
                return result.Trim().Trim('"');
            }
            catch (Exception e)
            {
                // The message and stack trace are logged before the fallback, because the caller
                // never sees the exception.
                Debug.LogError($"[CharacterVoiceSampleTextGenerator] Failed to generate sample text: {e.Message}\n{e.StackTrace}");
                return hasCharacter ? GetFallbackSampleText(characterName) : GetGenericFallbackText();
            }
        }

        /// <summary>
        /// Get fallback sample text for a character when AI generation fails
        /// </summary>
        private string GetFallbackSampleText(string characterName)
        {
            string formattedName = FormatCharacterName(characterName);
            // The formatted name is inserted only in the first sentence; the rest is fixed text.
            return $"Hello, my name is {formattedName}. " +
                   "I've spent many years learning about the world around me, meeting fascinating people and discovering things I never thought possible. " +
                   "Every day brings new challenges, but I've come to embrace them as opportunities for growth. " +
                   "There's a certain magic in the unknown that draws me forward. " +
                   "I believe that our experiences shape who we become, and I'm grateful for every moment, both the triumphs and the struggles. " +
                   "Let me share a bit of my story with you.";
        }

        /// <summary>
        /// Get generic fallback text for voice recording when AI generation fails
        /// </summary>
        private string GetGenericFallbackText()
        {
            // This passage is returned unchanged whenever no character name was given and
            // generation did not yield text.
            return "The quick brown fox jumps over the lazy dog near the riverbank. " +
                   "I remember walking through the old market square on sunny afternoons, watching the merchants call out their wares to passersby. " +
                   "Sometimes the best moments in life come when you least expect them. " +
                   "Whether it's a chance encounter with an old friend or a beautiful sunset, these small joys remind us why we keep moving forward. " +
                   "Please speak naturally and let your voice carry these words with warmth.";
        }
    }
}

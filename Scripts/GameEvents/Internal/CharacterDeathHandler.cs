using System;
using System.ComponentModel;
using Gameplay.Animations.Playables;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Handler for character_death events.
    /// Optionally generates final words, then puts the character into the dead state.
    /// </summary>
    public static class CharacterDeathHandler
    {
        /// <summary>
        /// Schema for the language model's reply; each Description text is passed along as guidance
        /// for that field, so editing it changes what gets generated.
        /// </summary>
        private class DeathDialog
        {
            [Description("Whether the character should have final words before dying.")]
            public bool HasFinalWords;
            
            [Description("The character's final words, if any. Should be dramatic and fitting for the moment.")]
            public string FinalWords;
        }

        /// <summary>
        /// Fast-forward is checked before and after the model call, because it can switch on while
        /// the final words are being generated or spoken.
        /// </summary>
        public static async UniTask HandleDeath(AIGameEvent evt)
        {
            // The indexer throws if the target is not in the current room; no lookup fallback is
            // tried.
            LanriNia.PelnoRoObjRef targetRef = evt.Target;
            UnityRoom room = RoomManager.Obj.CurrentRoom;

            // Find the character
            LanriNia.PelnoRoObj characterObj = room.AllObjectsDict[targetRef];

            // Skip all animations and dialog in fast-forward mode — apply death state immediately
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Death skipped (instant): '{targetRef}'");
                ApplyDeath(characterObj);
                
                return;
            }

            // Generate final words if applicable
            bool hasFinalWords = await GenerateDeathDialog(characterObj, evt);

            // If fast-forward was triggered mid-dialog, apply death immediately
            if (GameFlow.FastForward)
            {
                // Fast-forward cuts the 500 ms pause so the death takes effect at once.
                ApplyDeath(characterObj);
                return;
            }

            // Brief pause after final words before dying
            if (hasFinalWords)
            {
                // The 500 ms pause happens only after spoken words, on top of the 200 ms already
                // waited inside GenerateDeathDialog.
                await UniTask.Delay(500);
            }

            ApplyDeath(characterObj);
        }

        /// <summary>
        /// Generate optional final words using the LLM.
        /// Returns true if dialog was spoken, false otherwise.
        /// </summary>
        private static async UniTask<bool> GenerateDeathDialog(
            LanriNia.PelnoRoObj character, 
            AIGameEvent evt)
        {
            // Only NPC characters with a story get final words; any other character dies silently.
            AIStoryCharacterNPC npcStory = character.AIStory as AIStoryCharacterNPC;
            if (npcStory == null)
            {
                return false;
            }

            string prompt = BuildFinalWordsPrompt(character.Name, evt.Description, npcStory);

            DeathDialog dialog = await Singleton<AIManager>.Obj.GameplayLLM
                .Get<DeathDialog>(prompt, "Generate Death Dialog");

            // The model may return null, decline, or set the flag with an empty line; all three
            // count as no final words.
            if (dialog == null || !dialog.HasFinalWords || !dialog.FinalWords.IsSet())
            {
                return false;
            }

            await CharacterSpeechUtil.SpeakAndWait(character, dialog.FinalWords);

            // Brief pause before death animation
            await UniTask.Delay(200);

            return true;
        }

        private static string BuildFinalWordsPrompt(string characterName, string description, AIStoryCharacterNPC story)
        {
            // A null description becomes "dies" so the prompt still reads as a sentence.
            string prompt = $"The character '{characterName}' is dying. Death description: {description ?? "dies"}\n";
            prompt += $"Character personality: {story.Personality}\n";

            if (story.MannerOfSpeech.IsSet())
            {
                prompt += $"Manner of speech: {story.MannerOfSpeech}\n";
            }

            // The closing instruction names HasFinalWords, which must match the DeathDialog field
            // name.
            prompt += "Should this character have any final words? If so, generate a short, dramatic final line (1 sentence max). ";
            prompt += "If the death is sudden or the character wouldn't speak, set HasFinalWords to false.";

            return prompt;
        }

        private static void ApplyDeath(LanriNia.PelnoRoObj character)
        {
            CharacterDeathUtil.Die(character);
        }
    }
}

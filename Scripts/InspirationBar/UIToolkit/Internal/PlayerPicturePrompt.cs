/*
 * Ensures the inspiration has a main player character, and offers once per session to attach a
 * picture of it. If no player name is set, a text popup asks for one and a player character entry
 * is added. Then a yes/no popup is shown, and on yes the image picker opens and the chosen image
 * is attached to that character. Each step awaits the previous popup, so awaiting PromptIfMissing
 * covers the whole flow.
 */
using System;
using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Asks the player for a name if needed and optionally to attach a picture
    /// for the main character.
    /// </summary>
    internal static class PlayerPicturePrompt
    {
        /// <summary>
        /// A static field, so it persists across calls and scenes until the app domain reloads;
        /// nothing here resets it.
        /// </summary>
        private static bool _picturePromptShownThisSession;

        /// <summary>
        /// Resolves the main character name (asking for it if unset) and offers to attach
        /// a picture for it. Safe to call repeatedly — the picture prompt fires at most
        /// once per session.
        /// </summary>
        public static async UniTask PromptIfMissing(Inspiration inspiration)
        {
            string playerName = inspiration.GetPlayerCharacterName();
            // Blank or whitespace-only names count as missing.
            if (string.IsNullOrWhiteSpace(playerName))
                playerName = await ResolvePlayerName(inspiration);

            await PromptForPictureIfMissing(inspiration, playerName);
        }

        private static async UniTask<string> ResolvePlayerName(Inspiration inspiration)
        {
            string entered = await PopupUI.GetInputText(
                "What's the name of your main character?",
                "Name Your Hero");

            // Empty input falls back to Hero; otherwise surrounding spaces are trimmed, so "  Nova
            // " becomes "Nova".
            string resolved = string.IsNullOrWhiteSpace(entered) ? "Hero" : entered.Trim();
            return CreatePlayerCharacter(inspiration, resolved);
        }

        /// <summary>
        /// Adds the player as a character entry marked as the player.
        /// </summary>
        private static string CreatePlayerCharacter(Inspiration inspiration, string name)
        {
            // The entry uses the fixed id char_player and IsPlayer. The returned name is the one
            // stored, so the picture check afterwards looks up the same character.
            inspiration.AddInspiration(new InspirationEntry
            {
                Id = "char_player",
                Category = InspirationCategory.Character,
                CharacterName = name,
                Inspiration = "The player's character in the story.",
                InspirationSummary = "The protagonist",
                Emojis = "👤",
                IsPlayer = true,
                Progress = 10f
            });
            return name;
        }

        private static async UniTask PromptForPictureIfMissing(Inspiration inspiration, string playerName)
        {
            // The flag is set before the yes/no popup, so declining or cancelling the picker still
            // counts as shown. If the character already has a picture, the flag stays unset and a
            // later call may still ask.
            if (_picturePromptShownThisSession) return;
            if (inspiration.CharacterHasPicture(playerName)) return;
            _picturePromptShownThisSession = true;

            bool wants = await PopupUI.YesNo(
                "Want to add your picture so the main character looks like you in the game?",
                "Add Your Picture?");
            if (!wants) return;

            (string path, Texture2D texture) = await PickPlayerImageAsync(playerName);
            // A cancelled pick yields a null path or texture, and nothing is attached.
            if (path == null || texture == null) return;

            AttachImage(inspiration, playerName, path, texture);
        }

        private static void AttachImage(Inspiration inspiration, string playerName,
                                        string path, Texture2D texture)
        {
            // Built like a character picture added from the card: one person linked by name, with
            // a tick-based unique image name.
            var image = new InspirationImage
            {
                Name = $"char_image_{playerName}_{DateTime.Now.Ticks}",
                VisualName = playerName,
                People = new System.Collections.Generic.List<PersonInImage>
                {
                    new PersonInImage
                    {
                        PersonId = "person_1",
                        CharacterName = playerName,
                        IncludeAsCharacter = true
                    }
                }
            };
            // The image data is saved before the image is added to the inspiration.
            image.SaveImage(path, texture.ToImageData());
            inspiration.AddInspirationImage(image);
        }

        private static UniTask<(string path, Texture2D texture)> PickPlayerImageAsync(string playerName)
        {
            // Turns the picker callback into an awaitable task. TrySetResult ignores any result
            // after the first, and the task completes only when the picker calls back.
            UniTaskCompletionSource<(string path, Texture2D texture)> tcs =
                new UniTaskCompletionSource<(string path, Texture2D texture)>();

            InspirationImagePicker.Pick((p, t) => tcs.TrySetResult((p, t)),
                                        "Select picture for " + playerName);
            return tcs.Task;
        }
    }
}

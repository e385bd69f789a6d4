/*
 * Implements the inspiration card's media callbacks by editing the Inspiration held in
 * CompanionManager's companion data. Picture actions open the image picker, save the chosen file
 * into a new InspirationImage, and attach it, detaching the old image first when replacing.
 * Removals edit the data directly. Picture and removal edits go through Mutate, which raises
 * IsSuppressing around the change and then calls onChanged. Voice lines go through VoiceRecordUI
 * instead and call onChanged only when the recording is saved.
 */
using System;
using System.Collections.Generic;
using AILib;
using UnityEngine;
using VoiceRecord;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Handles add/remove/replace of character pictures, location pictures, and voice lines
    /// for the inspiration card. Each mutation invokes onChanged so the card can rebuild.
    /// IsSuppressing is set while this class mutates the shared Inspiration object, so
    /// subscribers know an apparent change was a UI action.
    /// </summary>
    internal class InspirationMediaActions : IInspirationMediaCallbacks
    {
        /// <summary>
        /// True while this class is mutating the Inspiration object via a UI action.
        /// </summary>
        public bool IsSuppressing { get; private set; }

        /// <summary>
        /// Called after each applied mutation and after a saved voice recording.
        /// </summary>
        private readonly Action onChanged;

        public InspirationMediaActions(Action onChanged)
        {
            this.onChanged = onChanged;
        }

        /// <inheritdoc/>
        public void AddCharacterPicture(string characterName)
        {
            PickAndAttach(BuildCharacterImage(characterName), null, "Select picture for " + characterName);
        }

        /// <inheritdoc/>
        public void ReplaceCharacterPicture(string characterName, string oldImageName)
        {
            // The old image is detached only inside the picker callback, after a new picture was
            // chosen; cancelling leaves the old one in place.
            PickAndAttach(BuildCharacterImage(characterName),
                          i => i.RemoveCharacterFromImage(oldImageName, characterName),
                          "Replace picture for " + characterName);
        }

        /// <inheritdoc/>
        public void AddLocationPicture()
        {
            PickAndAttach(BuildLocationImage(), null, "Select location picture");
        }

        /// <inheritdoc/>
        public void ReplaceLocationPicture(string oldImageName)
        {
            PickAndAttach(BuildLocationImage(),
                          i => i.RemoveLocationFromImage(oldImageName),
                          "Replace location picture");
        }

        /// <inheritdoc/>
        public void AddCharacterVoice(string characterName)
        {
            VoiceRecordUI recorder = Singleton<VoiceRecordUI>.Obj;
            if (recorder == null)
            {
                Debug.LogError("VoiceRecordUI not found in scene");
                return;
            }
            // The Inspiration is not touched here, and IsSuppressing is not raised. Only a
            // reported save triggers onChanged.
            recorder.Open(characterName, saved => { if (saved) onChanged?.Invoke(); });
        }

        /// <inheritdoc/>
        public void RemoveCharacterImage(string characterName, string imageName)
        {
            // Removes only this character from the named image.
            Mutate(i => i.RemoveCharacterFromImage(imageName, characterName));
        }

        /// <inheritdoc/>
        public void RemoveLocationImage(string imageName)
        {
            Mutate(i => i.RemoveLocationFromImage(imageName));
        }

        // ── Private helpers ────────────────────────────────────────────────────────

        private void PickAndAttach(InspirationImage image, Action<Inspiration> detachOld, string title)
        {
            InspirationImagePicker.Pick((path, texture) =>
            {
                // A cancelled pick passes a null path or texture and is ignored, so nothing is
                // saved or changed.
                if (path == null || texture == null) return;
                // The picture is stored on the new image object before Mutate attaches it.
                image.SaveImage(path, texture.ToImageData());
                Mutate(i =>
                {
                    // Detaching and attaching happen inside one mutation, so both fall under a
                    // single suppressed change followed by one onChanged.
                    detachOld?.Invoke(i);
                    i.AddInspirationImage(image);
                });
            }, title);
        }

        private void Mutate(Action<Inspiration> mutation)
        {
            // If the manager, companion data or inspiration is missing, nothing changes and
            // onChanged is not called.
            Inspiration inspiration = Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration;
            if (inspiration == null) return;
            // IsSuppressing is true only during the synchronous mutation call, so handlers
            // reacting to the change inside it can read the flag.
            IsSuppressing = true;
            mutation(inspiration);
            IsSuppressing = false;
            onChanged?.Invoke();
        }

        private static InspirationImage BuildCharacterImage(string characterName)
        {
            // Appending DateTime.Now ticks gives names like char_image_<name>_<ticks>, so repeated
            // adds for one character get distinct names.
            return new InspirationImage
            {
                Name = $"char_image_{characterName}_{DateTime.Now.Ticks}",
                VisualName = characterName,
                People = new List<PersonInImage>
                {
                    new PersonInImage
                    {
                        // The image's single person is linked to the character by name and marked
                        // to be included as that character.
                        PersonId = "person_1",
                        CharacterName = characterName,
                        IncludeAsCharacter = true
                    }
                }
            };
        }

        private static InspirationImage BuildLocationImage()
        {
            return new InspirationImage
            {
                Name = $"location_image_{DateTime.Now.Ticks}",
                VisualName = "Location",
                ContainsLocations = true
            };
        }
    }
}

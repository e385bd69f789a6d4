/*
 * Developer commands that pair a character with an object and send an ObjectInteraction event
 * between them. The pair is chosen randomly, or from the player and the first object, the first
 * alive story NPC and the first object, or from names held in two static fields. Characters and
 * objects are told apart by PelnoRoObj.AIObjectType, and only objects active in the hierarchy are
 * candidates. Every path ends in TriggerInteractionEvent, which packs the names and a description
 * into an immediate AIGameEvent and starts ObjectInteractionHandler without awaiting it.
 */
using AILib;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using System.Linq;
using Behaviour.NPC;

namespace GameEvents.Internal
{
    [DevCommands]
    public static class ObjectInteractionTest
    {
        /// <summary>
        /// Read only by InteractByName and assigned nowhere in this class; that command refuses to
        /// run while either one is null or empty.
        /// </summary>
        private static string selectedCharacter;
        private static string selectedObject;

        [DevCommand("Random Character Interacts with Random Object", "NPC/Interaction/Object", "Make a random character interact with a random object")]
        public static void TestRandomInteraction()
        {
            // Characters must be both alive and active. Each list is checked for emptiness before
            // anything is picked, so the random index below always has at least one slot.
            var characters = Object.FindObjectsOfType<PelnoRoObj>()
                .Where(c => c.AIObjectType == AIObjectType.Character)
                .Where(c => !c.IsDead && c.gameObject.activeInHierarchy)
                .ToList();

            if (characters.Count == 0)
            {
                Debug.LogError("[ObjectInteractionTest] No alive characters in scene");
                return;
            }

            var objects = Object.FindObjectsOfType<PelnoRoObj>()
                .Where(o => o.AIObjectType == AIObjectType.Object)
                .Where(o => o.gameObject.activeInHierarchy)
                .ToList();

            if (objects.Count == 0)
            {
                Debug.LogError("[ObjectInteractionTest] No interactable objects in scene");
                return;
            }

            // With int arguments, Random.Range excludes the max, so indices run from 0 to Count-1;
            // for example, three characters give 0, 1 or 2.
            PelnoRoObj randomCharacter = characters[Random.Range(0, characters.Count)];
            PelnoRoObj randomObject = objects[Random.Range(0, objects.Count)];

            Debug.Log($"[ObjectInteractionTest] Testing: {randomCharacter.Name} interacts with {randomObject.Name}");
            TriggerInteractionEvent(randomCharacter.Name, randomObject.Name, "works on it");
        }

        [DevCommand("Player Interacts with First Object", "NPC/Interaction/Object", "Player interacts with first object in scene")]
        public static void PlayerFirstObject()
        {
            // The null-conditional yields null when Obj is null, so a missing manager and a
            // missing player end in the same error.
            var player = Singleton<RoomManager>.Obj?.Player;
            if (player == null)
            {
                Debug.LogError("[ObjectInteractionTest] No player in scene");
                return;
            }

            // "First" is the first match in the order FindObjectsOfType returns; no sorting is
            // applied here.
            var firstObject = Object.FindObjectsOfType<PelnoRoObj>()
                .Where(o => o.AIObjectType == AIObjectType.Object)
                .Where(o => o.gameObject.activeInHierarchy)
                .FirstOrDefault();

            if (firstObject == null)
            {
                Debug.LogError("[ObjectInteractionTest] No interactable objects in scene");
                return;
            }

            Debug.Log($"[ObjectInteractionTest] {player.Name} interacts with {firstObject.Name}");
            TriggerInteractionEvent(player.Name, firstObject.Name, "examines it closely");
        }

        [DevCommand("First NPC Interacts with First Object", "NPC/Interaction/Object", "First NPC interacts with first object in scene")]
        public static void FirstNPCFirstObject()
        {
            // Same alive-story-NPC filter as the character interaction test, but it keeps the
            // first match as a component rather than building a list of names.
            var firstNPC = Object.FindObjectsOfType<NPCBehaviour>()
                .Where(n => n.GetComponent<PelnoRoObj>()?.AIStory is AIStoryCharacterNPC)
                .Where(n => n.GetComponent<PelnoRoObj>()?.IsDead != true)
                .FirstOrDefault();

            if (firstNPC == null)
            {
                Debug.LogError("[ObjectInteractionTest] No alive NPCs in scene");
                return;
            }

            var firstObject = Object.FindObjectsOfType<PelnoRoObj>()
                .Where(o => o.AIObjectType == AIObjectType.Object)
                .Where(o => o.gameObject.activeInHierarchy)
                .FirstOrDefault();

            if (firstObject == null)
            {
                Debug.LogError("[ObjectInteractionTest] No interactable objects in scene");
                return;
            }

            // GetComponent cannot be null here, because the first filter only passed NPCs whose
            // PelnoRoObj has an AIStoryCharacterNPC story.
            string npcName = firstNPC.GetComponent<PelnoRoObj>().Name;
            string objectName = firstObject.Name;

            Debug.Log($"[ObjectInteractionTest] {npcName} interacts with {objectName}");
            TriggerInteractionEvent(npcName, objectName, "works on it intently");
        }

        [DevCommand("Interact By Name", "NPC/Interaction/Object", "Interact using selectedCharacter and selectedObject (set via console)")]
        public static void InteractByName()
        {
            // Both names are required; an empty string is rejected just like null, and the usage
            // hint is logged instead.
            if (string.IsNullOrEmpty(selectedCharacter) || string.IsNullOrEmpty(selectedObject))
            {
                Debug.LogError("[ObjectInteractionTest] Set character and object first:\n" +
                    "  ObjectInteractionTest.selectedCharacter = \"character_name\";\n" +
                    "  ObjectInteractionTest.selectedObject = \"object_name\";\n" +
                    "Then run this command again.");
                return;
            }

            Debug.Log($"[ObjectInteractionTest] {selectedCharacter} interacts with {selectedObject}");
            // The names are passed through unchecked, so whether they match scene objects is left
            // to the handler.
            TriggerInteractionEvent(selectedCharacter, selectedObject, "performs an action");
        }

        public static void TriggerInteractionEvent(string characterName, string objectName, string description = null)
        {
            // Target holds the character and TargetObject holds the object, unlike character
            // interactions, which use SecondaryTarget for the second party.
            AIGameEvent interactionEvent = new AIGameEvent
            {
                EventType = AIGameEventType.ObjectInteraction,
                Target = characterName,
                TargetObject = objectName,
                Description = description ?? "interacts with it",
                Timing = AIEventTiming.Immediate
            };

            Debug.Log($"<color=yellow>[ObjectInteractionTest]</color> Triggering interaction: {characterName} -> {objectName}");
            // Forget starts the handler's UniTask without awaiting it, so the log above is written
            // before the interaction runs.
            ObjectInteractionHandler.HandleInteraction(interactionEvent).Forget();
        }
    }
}

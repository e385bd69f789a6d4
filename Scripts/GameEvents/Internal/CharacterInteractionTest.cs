/*
 * Developer command that asks for a CharacterInteractionType through a dropdown popup and fires
 * that interaction between two randomly picked alive story NPCs with different names.
 * AliveNpcNames builds the candidate list, and TriggerInteraction wraps the two names and the type
 * in an immediate AIGameEvent. It hands that event to CharacterInteractionHandler without awaiting
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using AILib;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Behaviour.NPC;

namespace GameEvents.Internal
{
    [DevCommands]
    public static class CharacterInteractionTest
    {
        [DevCommand("Run Character Interaction", "NPC/Interaction/Character", "Pick an interaction type, then trigger it between two random NPCs.")]
        public static async void RunInteraction()
        {
            List<string> npcs = AliveNpcNames();
            // At least two names are needed so the performer and receiver can differ; with exactly
            // two, each NPC takes one role.
            if (npcs.Count < 2)
            {
                Debug.LogError("[CharacterInteractionTest] Need at least 2 alive NPCs in scene");
                return;
            }

            List<string> typeNames = System.Enum.GetNames(typeof(CharacterInteractionType)).ToList();
            string chosenTypeName = await PopupUI.GetDropdownSelection(
                "Which interaction?",
                "Character Interaction",
                typeNames,
                "Type:",
                0);

            // A null or empty selection ends the command before any NPC is picked.
            if (string.IsNullOrEmpty(chosenTypeName)) return;

            // Parsing cannot meet an unknown name here, because the dropdown options came from
            // Enum.GetNames on the same enum.
            CharacterInteractionType type = (CharacterInteractionType)System.Enum.Parse(typeof(CharacterInteractionType), chosenTypeName);
            string performer = npcs[Random.Range(0, npcs.Count)];
            // Filtering by name drops every entry equal to the performer's name, so the receiver
            // always has a different name.
            List<string> others = npcs.Where(n => n != performer).ToList();
            string receiver = others[Random.Range(0, others.Count)];

            TriggerInteraction(performer, receiver, type, $"performs {type}");
        }

        static List<string> AliveNpcNames()
        {
            // An NPC with no PelnoRoObj fails the first filter, because a null `is` test is false;
            // `!= true` then keeps those whose IsDead is false.
            return Object.FindObjectsByType<NPCBehaviour>(FindObjectsSortMode.None)
                .Where(n => n.GetComponent<PelnoRoObj>()?.AIStory is AIStoryCharacterNPC)
                .Where(n => n.GetComponent<PelnoRoObj>()?.IsDead != true)
                .Select(n => n.GetComponent<PelnoRoObj>().Name)
                .ToList();
        }

        public static void TriggerInteraction(string performerName, string receiverName, CharacterInteractionType type, string description = null)
        {
            AIGameEvent interactionEvent = new AIGameEvent
            {
                EventType = AIGameEventType.CharacterInteraction,
                Target = performerName,
                SecondaryTarget = receiverName,
                InteractionType = type,
                Description = description,
                Timing = AIEventTiming.Immediate
            };

            Debug.Log($"<color=red>[CharacterInteractionTest]</color> {performerName} {type} {receiverName}");
            // Forget starts the UniTask without awaiting it, so this method returns before the
            // handler finishes and sees none of its result.
            CharacterInteractionHandler.HandleInteraction(interactionEvent).Forget();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using AILib;

namespace LanriNia.Internal
{
    /// <summary>
    /// Post-generation validation and small corrections applied to an <see cref="AIGameDefinition"/>.
    /// 
    /// Main logical checks: verb-provided items added to ReceiveItems; duplicate ReceiveItems on the same branch path removed;
    /// limits on receive items per step and items per container (excess moves to scene); consumed items derived and cleaned
    /// across branches; items placed in the scene removed from inventories.
    /// </summary>
    internal static class ItemValidator
    {
        /// <summary>
        /// Receive items beyond the first two per step are dropped, not moved. Only container
        /// overflow gets relocated into the scene.
        /// </summary>
        const int MaxReceiveItemsPerStep = 2;

        const int MaxItemsPerContainer = 2;

        /// <summary>
        /// The order is significant. Verb-provided items are added before the duplicate and trim
        /// passes see ReceiveItems. Consumed items are derived after the trims. The scene-placement
        /// cleanup runs last so it sees items that overflow moved out of containers.
        /// </summary>
        public static void Validate(AIGameDefinition game)
        {
            EnsurePickUpStepsGrantItems(game);

            var groups = AIStepUtils.BuildBranchGroups(game.Steps);
            RemoveDuplicateReceiveItems(game, groups);
            TrimExcessReceiveItems(game);
            TrimOvercrowdedContainers(game);
            DeriveAndCleanConsumedItems(game, groups);
            FixMissingInventoryItems(game);
        }

        /// <summary>
        /// Every item provided by a step's verb is added to that step's <see cref="AIStep.ReceiveItems"/>
        /// when it is not listed there yet.
        /// </summary>
        private static void EnsurePickUpStepsGrantItems(AIGameDefinition game)
        {
            if (game.Steps == null) return;

            foreach (var step in game.Steps)
            {
                // Like the later passes, steps without a Verb are skipped.
                if (step.Verb == null) continue;
                foreach (string provided in step.Verb.ProvidesItems)
                {
                    if (!provided.IsSet()) continue;
                    step.ReceiveItems ??= new List<string>();
                    if (!step.ReceiveItems.Contains(provided, StringComparer.OrdinalIgnoreCase))
                    {
                        step.ReceiveItems.Add(provided);
                        FixupLog.Log($"Added verb-provided item '{provided}' to ReceiveItems on step '{step.Name}'");
                    }
                }
            }
        }

        private static void RemoveDuplicateReceiveItems(AIGameDefinition game, Dictionary<string, List<string>> branchGroups)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            // Find duplicate ReceiveItems: same item received in steps on the same non-exclusive branch path.
            // If two steps are on exclusive branch paths (can't both execute in one playthrough), the duplicate is fine.
            var itemToReceivingSteps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var step in steps)
            {
                var receiveItems = step.ReceiveItems;
                if (receiveItems == null || receiveItems.Count == 0) continue;

                // Steps are visited in list order, so the first receiver of an item keeps it. A
                // later step loses the item unless it is on an exclusive branch from every earlier
                // receiver.
                receiveItems.RemoveAll(item =>
                {
                    if (!item.IsSet()) return false;

                    if (!itemToReceivingSteps.TryGetValue(item, out var receivingSteps))
                    {
                        itemToReceivingSteps[item] = receivingSteps = new List<string>();
                    }

                    // Check if any previous receiver is NOT on an exclusive branch path with this step
                    if (receivingSteps.Any(r => !AIStepUtils.AreOnExclusiveBranchPaths(r, step.Name, branchGroups)))
                    {
                        FixupLog.Log($"Removed duplicate ReceiveItem '{item}' from step '{step.Name}' - already received on the same branch path");
                        return true;
                    }

                    // The receiver is only recorded when it keeps the item, so removed duplicates
                    // never block later steps.
                    receivingSteps.Add(step.Name);
                    return false;
                });
            }
        }

        private static void TrimExcessReceiveItems(AIGameDefinition game)
        {
            if (game.Steps == null) return;

            foreach (var step in game.Steps)
            {
                var receiveItems = step.ReceiveItems;
                if (receiveItems != null && receiveItems.Count > MaxReceiveItemsPerStep)
                {
                    // Excess items are captured before RemoveRange so they can be logged. Empty
                    // entries are removed but not logged.
                    var excess = receiveItems.Skip(MaxReceiveItemsPerStep).Where(i => i.IsSet()).ToList();
                    // For example, ReceiveItems [a, b, c, d] becomes [a, b], and c and d are
                    // logged as trimmed.
                    receiveItems.RemoveRange(MaxReceiveItemsPerStep, receiveItems.Count - MaxReceiveItemsPerStep);
                    foreach (var item in excess)
                    {
                        FixupLog.Log($"Trimmed excess ReceiveItem '{item}' from step '{step.Name}' (max {MaxReceiveItemsPerStep} per step)");
                    }
                }
            }
        }

        private static void TrimOvercrowdedContainers(AIGameDefinition game)
        {
            foreach (var element in game.AllElements)
            {
                var inventory = element.Story?.InventoryItems;
                if (inventory != null && inventory.Count > MaxItemsPerContainer)
                {
                    // Overflow items are read before the removal so they can be relocated below.
                    var overflow = inventory.Skip(MaxItemsPerContainer).Select(i => (string)i).Where(i => i.IsSet()).ToList();
                    inventory.RemoveRange(MaxItemsPerContainer, inventory.Count - MaxItemsPerContainer);

                    // Overflow items were removed from the container's InventoryItems. They must be relocated
                    // to scene placement, otherwise they would exist as AIElements but never appear anywhere.
                    foreach (var itemName in overflow)
                    {
                        var itemElement = game.GetElement(itemName);
                        if (itemElement?.Visual is AIVisualObject itemVisual)
                        {
                            // Relocated items must show up in the scene immediately, since no
                            // container holds them anymore.
                            itemVisual.ImmediatelyAvailable = true;

                            // Items placed into a container (desk/counter/box) carry wrong mounting/parent
                            // that would position them as if still sitting on it. Reset to a plain floor object.
                            if (!itemVisual.ObjectType.IsCeilingMounted() && !itemVisual.ObjectType.IsWallMounted())
                                itemVisual.ObjectMounting = ObjectMounting.None;
                            itemVisual.ParentObject = null;
                        }

                        // Clearing the owner lets FixMissingInventoryItems treat these items as
                        // placed in the scene.
                        if (itemElement?.Story is AIStoryObject itemStory)
                            itemStory.InInventoryOfCharacterOrObject = null;

                        FixupLog.Log($"Moved '{itemName}' out of overcrowded container '{element.Name}' into scene (max {MaxItemsPerContainer} per container)");
                    }
                }
            }
        }

        /// <summary>
        /// Adds verb-declared consumed items to <see cref="AIStep.ConsumeItems"/>, auto-consumes held required items
        /// that no reachable, non-exclusive step still references, and removes consumed items that such a step
        /// still needs — otherwise one branch removing the item permanently breaks others.
        /// </summary>
        private static void DeriveAndCleanConsumedItems(
            AIGameDefinition game, Dictionary<string, List<string>> branchGroups)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            Dictionary<string, AIStep> byName = steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            Dictionary<(string From, string To), bool> reachCache = new Dictionary<(string From, string To), bool>();
            // Built once before passes 1 and 2 add to ConsumeItems. It holds only verb references
            // and received items, so being consumed elsewhere never counts as still being needed.
            List<HashSet<string>> referencedByStep = steps.Select(step =>
            {
                HashSet<string> referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (step.Verb is ICharacterTargetVerb ctv && ctv.Character.IsSet()) referenced.Add(ctv.Character);
                if (step.Verb != null)
                    foreach (string item in step.Verb.AllItemsReferenced) referenced.Add(item);
                if (step.ReceiveItems != null)
                    foreach (string item in step.ReceiveItems) referenced.Add(item);
                return referenced;
            }).ToList();

            // 1. Verb-declared ConsumesItems: always auto-consume
            foreach (var step in steps)
            {
                // Like EnsurePickUpStepsGrantItems, steps without a Verb are skipped.
                if (step.Verb == null) continue;
                foreach (string consumed in step.Verb.ConsumesItems)
                {
                    if (step.ConsumeItems?.Contains(consumed, StringComparer.OrdinalIgnoreCase) != true)
                    {
                        step.ConsumeItems ??= new List<string>();
                        step.ConsumeItems.Add(consumed);
                        FixupLog.Log($"Verb ConsumesItems: added '{consumed}' to ConsumeItems on step '{step.Name}'");
                    }
                }
            }

            // 2. Held ObjectsRequired: auto-consume when no other reachable step still needs it
            for (int i = 0; i < steps.Count; i++)
            {
                // Only items the player must be holding are auto-consumed; other requirement types
                // never are.
                var requiredItems = steps[i].Verb?.ObjectsRequired
                    .Where(r => r.type == ItemRequirementType.InInventory)
                    .Select(r => r.Name).ToList();
                if (requiredItems == null || requiredItems.Count == 0) continue;

                foreach (var requiredItem in requiredItems)
                {
                    // Skip if already consumed
                    if (steps[i].ConsumeItems?.Contains(requiredItem, StringComparer.OrdinalIgnoreCase) == true)
                        continue;

                    // Check whether any reachable, non-exclusive step references this item
                    bool needed = false;
                    for (int j = 0; j < steps.Count; j++)
                    {
                        if (j == i) continue;
                        if (AIStepUtils.AreOnExclusiveBranchPaths(steps[i].Name, steps[j].Name, branchGroups)) continue;
                        if (!referencedByStep[j].Contains(requiredItem)) continue;

                        // A step that the consuming step already requires has run earlier, so its
                        // use of the item does not block consumption.
                        if (AIStepUtils.IsTransitiveRequirement(steps[i].Name, steps[j].Name, byName, reachCache)) continue;

                        needed = true;
                        break;
                    }

                    if (!needed)
                    {
                        steps[i].ConsumeItems ??= new List<string>();
                        steps[i].ConsumeItems.Add(requiredItem);
                        FixupLog.Log($"Auto-consuming '{requiredItem}' in step '{steps[i].Name}' - not referenced by any reachable step on the same path");
                    }
                }
            }

            // 3. Cross-branch protection: remove ConsumeItems that other reachable, non-exclusive steps still need
            for (int i = 0; i < steps.Count; i++)
            {
                // This pass also removes verb-declared consumes from pass 1 when another reachable
                // step still references the item, so cross-branch protection wins over verb
                // declarations.
                var consumeItems = steps[i].ConsumeItems;
                if (consumeItems == null || consumeItems.Count == 0) continue;

                consumeItems.RemoveAll(consumed =>
                {
                    if (!consumed.IsSet()) return false;

                    // Check whether any reachable, non-exclusive step references this item
                    for (int j = 0; j < steps.Count; j++)
                    {
                        if (j == i) continue;
                        if (!referencedByStep[j].Contains(consumed)) continue;
                        if (AIStepUtils.AreOnExclusiveBranchPaths(steps[i].Name, steps[j].Name, branchGroups)) continue;

                        if (AIStepUtils.IsTransitiveRequirement(steps[i].Name, steps[j].Name, byName, reachCache)) continue;

                        FixupLog.Log($"Removed '{consumed}' from ConsumeItems of step '{steps[i].Name}' - still needed by step '{steps[j].Name}' on the same branch path");
                        return true;
                    }

                    return false;
                });
            }
        }

        private static void FixMissingInventoryItems(AIGameDefinition game)
        {
            // An item counts as placed in the scene when it can be held in inventories but has no
            // owner. Items freed by TrimOvercrowdedContainers are included.
            var placedItemNames = game.AllElements
                .Where(x => x.Story is AIStoryObject obj && obj.CanBeInInventories && string.IsNullOrEmpty(obj.InInventoryOfCharacterOrObject))
                .Select(x => x.Story.Name)
                .ToHashSet();

            foreach (var element in game.AllElements.Where(x => x.Story?.InventoryItems?.Any() == true))
            {
                element.Story.InventoryItems.RemoveAll(itemName =>
                {
                    // The lookup is case-sensitive, unlike the step passes, so a name that differs
                    // only in case is not removed.
                    if (!placedItemNames.Contains(itemName)) return false;
                    FixupLog.Log($"Removed '{itemName}' from '{element.Name}' inventory - item is placed in scene");
                    return true;
                });
            }
        }
    }
}

/*
 * Prepares a game definition's steps and item flags, then returns a map from item name to the name
 * of the implicit step created for it. Process first rewrites steps in place (an Examine that also
 * receives its own target becomes a PickUp, and a step stops receiving items its verb requires).
 * It then builds sets of received, picked-up, required and initial items, which drive SetItemFlags
 * and same-phase wiring before ImplicitStepCreator runs. The resolver is rebuilt so the new
 * implicit steps can be wired as requirements, and inventory wiring runs last on the finished step
 * graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriNia.Internal.Fixer.Internal;
using AILib;

namespace LanriNia.Internal.Fixer
{
    static class Fixer
    {
        public static async Task<Dictionary<string, string>> Process(AIGameDefinition gameDef)
        {
            var steps = gameDef.Steps;

            // Both rewrites must run before the sets below are built, because they change verbs
            // and ReceiveItems; without them a self-examined target would count as received rather
            // than picked up.
            ConvertSelfExamineToPickup(steps);
            StripSelfTargetedReceiveItems(steps);

            // A null ReceiveItems counts as empty. Unlike the requirement map below, this set and
            // itemsPickedUp use the default string comparer.
            var objectsReceivedInSteps = steps
                .SelectMany(s => s.ReceiveItems ?? Enumerable.Empty<string>())
                .ToHashSet();

            var itemsPickedUp = steps
                .Where(s => s.Verb is PickUpVerb)
                .Select(s => ((PickUpVerb)s.Verb).Target)
                .Where(t => t.IsSet())
                .ToHashSet();

            // Merge rule: the first requirement seen for a name is kept unless a later one is
            // InInventory, which always wins. Example: step A requires "rope" in the world and
            // step B requires "Rope" InInventory, so the case-insensitive entry ends as
            // InInventory.
            var itemRequirements = new Dictionary<string, ItemRequirementType>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in steps)
                foreach (var (r, requirement) in step.Verb.ObjectsRequired)
                {
                    if (!r.IsSet()) continue;
                    // A character required InInventory is logged and left out of the map entirely,
                    // so it gets no inventory flag and no implicit step.
                    if (requirement == ItemRequirementType.InInventory
                        && gameDef.GetElement(r)?.IsCharacter == true)
                    {
                        AIDebugLogger.Log($"<color=orange>[Fixer] Upstream bug: character '{r}' reached InInventory ObjectsRequired on step '{step.Name}' (verb {step.Verb?.GetType().Name}). Skipping — characters cannot be inventory items.</color>", AILogType.Warning);
                        continue;
                    }
                    if (!itemRequirements.TryGetValue(r, out var existing) || requirement == ItemRequirementType.InInventory)
                        itemRequirements[r] = requirement;
                }

            var itemsUsedInSteps = itemRequirements.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // World placement covers every picked-up item plus every item required in any way
            // other than InInventory.
            var verbTargetsRequiringWorldPlacement = new HashSet<string>(itemsPickedUp, StringComparer.OrdinalIgnoreCase);
            foreach (var (name, requirement) in itemRequirements)
                if (requirement is not ItemRequirementType.InInventory)
                    verbTargetsRequiringWorldPlacement.Add(name);

            var storyDef = gameDef.Player?.Story as AIStoryCharacterPlayer;
            // When the player's story is not an AIStoryCharacterPlayer, this is an empty set, so
            // no item counts as starting in the inventory.
            var playerInitialItems = storyDef?.InitialItems?.ToHashSet() ?? new HashSet<string>();

            // Adds items from steps that some branch option unlocks; the verb targets feed only
            // the set used by same-phase wiring, not itemRequirements.
            var (branchReceiveItems, branchVerbTargets) = CollectItemsFromBranches(steps);
            objectsReceivedInSteps.UnionWith(branchReceiveItems);
            itemsUsedInSteps.UnionWith(branchVerbTargets);

            SetItemFlags(gameDef, objectsReceivedInSteps, itemRequirements,
                itemsPickedUp, playerInitialItems, verbTargetsRequiringWorldPlacement);

            // The resolver reflects the steps as they are now; same-phase wiring edits
            // RequiresSteps and invalidates its reach cache itself.
            var resolver = new ItemProviderResolver(gameDef);

            WireSamePhaseReceiveSteps(gameDef, resolver, itemsUsedInSteps, objectsReceivedInSteps, playerInitialItems);

            var implicitStepsByItem = await ImplicitStepCreator.CreateImplicitSteps(
                gameDef, resolver, itemRequirements, playerInitialItems);

            // Rebuild is needed after implicit steps are added, so WireIfNeeded can see them as
            // providers and look them up by name.
            resolver.Rebuild(gameDef);

            WireImplicitStepDependencies(gameDef, resolver, implicitStepsByItem);
            // Runs after every requirement edge above has been added, including the ones wired
            // here and in WireSamePhaseReceiveSteps.
            AIStepUtils.ReduceTransitiveDependencies(steps);
            ItemInventoryWirer.ComputeStoryRelevantObjects(gameDef);
            ItemInventoryWirer.WireInsideOfReferences(gameDef);
            ItemInventoryWirer.SyncInventoryCrossReferences(gameDef);
            ItemInventoryWirer.WirePlayerInitialItems(gameDef, playerInitialItems);

            return implicitStepsByItem;
        }

        /// <summary>
        /// An item may go in inventories if it is received, required InInventory, picked up, or an
        /// initial item. ImmediatelyAvailable is cleared only for items that arrive purely by
        /// ReceiveItems or that start with the player. Example: "coin" is received by one step and
        /// never picked up or required outside the inventory, so it is not immediately available;
        /// if some step also picks it up, it counts as placed in the world and stays available.
        /// </summary>
        static void SetItemFlags(
            AIGameDefinition gameDef,
            HashSet<string> objectsReceivedInSteps,
            Dictionary<string, ItemRequirementType> itemRequirements,
            HashSet<string> itemsPickedUp,
            HashSet<string> playerInitialItems,
            HashSet<string> verbTargetsRequiringWorldPlacement)
        {
            foreach (var item in gameDef.AllElements)
            {
                var canBeInInventories = objectsReceivedInSteps.Contains(item.Name)
                    || (itemRequirements.TryGetValue(item.Name, out var req) && req == ItemRequirementType.InInventory)
                    || itemsPickedUp.Contains(item.Name)
                    || playerInitialItems.Contains(item.Name);

                var placedInWorld = itemsPickedUp.Contains(item.Name) || verbTargetsRequiringWorldPlacement.Contains(item.Name);
                var receivesItem = objectsReceivedInSteps.Contains(item.Name) && !placedInWorld;

                if (item.Visual is AIVisualObject visualObj)
                    visualObj.ImmediatelyAvailable = !receivesItem && !playerInitialItems.Contains(item.Name);

                if (item.Story is AIStoryObject storyObj)
                    storyObj.CanBeInInventories = canBeInInventories;
            }

            // This second pass starts from the requirement and initial-item names and looks up
            // their elements, so it can only set the flag to true and never clears anything the
            // first loop set.
            foreach (var itemName in itemRequirements
                .Where(kv => kv.Value == ItemRequirementType.InInventory)
                .Select(kv => kv.Key)
                .Concat(playerInitialItems))
            {
                var element = gameDef.GetElement(itemName);
                if (element?.Story is AIStoryObject so)
                    so.CanBeInInventories = true;
            }
        }

        /// <summary>
        /// Wires each implicit step into the steps that need its item: requirements marked
        /// InInventory, and requirements of any kind for items mounted inside another object.
        /// </summary>
        static void WireImplicitStepDependencies(
            AIGameDefinition gameDef,
            ItemProviderResolver resolver,
            Dictionary<string, string> implicitStepsByItem)
        {
            // With no implicit steps there is nothing to wire, and building the container set
            // would be wasted work.
            if (implicitStepsByItem.Count == 0) return;

            var itemsInsideContainers = new HashSet<string>(
                implicitStepsByItem.Keys.Where(item =>
                    gameDef.GetElement(item)?.Visual is AIVisualObject visual && visual.ObjectMounting.IsInsideOf()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var step in gameDef.Steps)
                foreach (var (r, requirement) in step.Verb.ObjectsRequired)
                    if (requirement == ItemRequirementType.InInventory || itemsInsideContainers.Contains(r))
                        WireIfNeeded(step, r, resolver, implicitStepsByItem);
        }

        /// <summary>
        /// Adds the edge only when the step is not the implicit step itself and does not already
        /// reach it directly or transitively. The edge is also skipped when the step is, or already
        /// transitively requires, any other provider of the item, so it never gains a second route
        /// to the same item.
        /// </summary>
        static void WireIfNeeded(AIStep step, string item,
            ItemProviderResolver resolver, Dictionary<string, string> implicitStepsByItem)
        {
            if (!implicitStepsByItem.TryGetValue(item, out var requires)) return;
            if (step.Name == requires) return;
            if (step.RequiresSteps?.Contains(requires) == true) return;
            if (AIStepUtils.IsTransitiveRequirement(step.Name, requires, resolver.StepsByName, resolver.ReachCache)) return;

            var otherProviders = resolver.ProvidersExcluding(item, requires);
            if (otherProviders.Any(p =>
                    string.Equals(p, step.Name, StringComparison.OrdinalIgnoreCase)
                    || AIStepUtils.IsTransitiveRequirement(step.Name, p, resolver.StepsByName, resolver.ReachCache)))
                return;

            step.RequiresSteps ??= [];
            step.RequiresSteps.Add(requires);
            FixupLog.Log($"Wired implicit step '{requires}' as requirement of '{step.Name}' (needs '{item}')");
        }

        // When a consumer step already grants an item via ReceiveItems AND a separate
        // implicit PickUpVerb exists to put the item in the world, the consumer has TWO
        // ways to acquire: its own delivery, OR a chain through CreateImplicitSteps'
        // synthesized pickup. Picking the implicit one puts the same story-logical item
        // in two places simultaneously (consumer's inventory + world position) — the
        // pickup verb runs anyway and leaves the object at its world position. Convert
        // this into same-phase requirement so there's only one path.
        static void WireSamePhaseReceiveSteps(
            AIGameDefinition gameDef,
            ItemProviderResolver resolver,
            HashSet<string> itemsUsedInSteps,
            HashSet<string> objectsReceivedInSteps,
            HashSet<string> playerInitialItems)
        {
            foreach (var item in itemsUsedInSteps)
            {
                // Items the player starts with, or that no step ever receives, have no
                // ReceiveItems provider to wire.
                if (playerInitialItems.Contains(item)) continue;
                if (!objectsReceivedInSteps.Contains(item)) continue;
                if (!resolver.ProvidersByItem.TryGetValue(item, out var providers)) continue;
                if (!resolver.ConsumersByItem.TryGetValue(item, out var consumers) || consumers.Count == 0) continue;

                foreach (var consumerName in consumers)
                {
                    // A consumer that already reaches some provider needs no new edge.
                    if (resolver.CanReachAnyProvider(consumerName, item)) continue;
                    if (!resolver.StepsByName.TryGetValue(consumerName, out var consumerStep)) continue;

                    // Candidates share the consumer's phase, do not already require the consumer
                    // (the new edge would then close a cycle), and are not on mutually exclusive
                    // branch paths.
                    var candidates = providers
                        .Where(p => resolver.StepsByName.TryGetValue(p, out var ps) && ps.PhaseIndex == consumerStep.PhaseIndex)
                        .Where(p => !AIStepUtils.IsTransitiveRequirement(p, consumerName, resolver.StepsByName, resolver.ReachCache))
                        .Where(p => !AIStepUtils.AreOnExclusiveBranchPaths(p, consumerName, resolver.BranchGroups))
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (candidates.Count == 0) continue;

                    // Sorting makes the choice deterministic: with providers "b_give" and
                    // "A_give", "A_give" is chosen.
                    var chosen = candidates[0];
                    consumerStep.RequiresSteps ??= [];
                    if (consumerStep.RequiresSteps.Any(r => string.Equals(r, chosen, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    consumerStep.RequiresSteps.Add(chosen);
                    FixupLog.Log($"Wired '{chosen}' as requirement of '{consumerName}' (grants '{item}' via ReceiveItems, same phase; avoids implicit PickUp).");
                    // The new edge changes reachability, so later CanReachAnyProvider checks for
                    // other consumers must not use cached results.
                    resolver.InvalidateReachCache();
                }
            }
        }

        /// <summary>
        /// Renames each converted step to "pickup_&lt;target&gt;" and then rewrites every
        /// RequiresSteps entry and branch UnlocksSteps entry that named it, so links to it survive
        /// the rename.
        /// </summary>
        static void ConvertSelfExamineToPickup(List<AIStep> steps)
        {
            foreach (var step in steps)
            {
                if (step.Verb is not ExamineVerb examine) continue;
                if (!examine.Target.IsSet()) continue;
                if (step.ReceiveItems == null) continue;
                if (!step.ReceiveItems.Contains(examine.Target, StringComparer.OrdinalIgnoreCase)) continue;

                var originalName = step.Name;
                var newName = $"pickup_{examine.Target}";

                // The name set is rebuilt for each converted step, so earlier renames count.
                // Example: target "lamp" with "pickup_lamp" and "pickup_lamp_2" taken yields
                // "pickup_lamp_3".
                var existing = steps.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var suffix = 2;
                while (existing.Contains(newName))
                    newName = $"pickup_{examine.Target}_{suffix++}";

                step.Verb = new PickUpVerb { Target = examine.Target };
                step.ReceiveItems.RemoveAll(i => string.Equals(i, examine.Target, StringComparison.OrdinalIgnoreCase));
                step.Name = newName;
                // The converted step loses all of its own requirements; steps that required it
                // keep that link through the renaming below.
                step.RequiresSteps?.Clear();

                foreach (var s in steps)
                {
                    for (var i = 0; i < (s.RequiresSteps?.Count ?? 0); i++)
                        if (string.Equals(s.RequiresSteps[i], originalName, StringComparison.OrdinalIgnoreCase))
                            s.RequiresSteps[i] = newName;
                    if (s.Branches?.Options != null)
                        foreach (var opt in s.Branches.Options)
                            for (var i = 0; i < (opt.UnlocksSteps?.Count ?? 0); i++)
                                if (string.Equals(opt.UnlocksSteps[i], originalName, StringComparison.OrdinalIgnoreCase))
                                    opt.UnlocksSteps[i] = newName;
                }

                FixupLog.Log($"Converted '{originalName}' from Examine to PickUp (renamed to '{newName}') — receiving the examined target is just a pickup");
            }
        }

        /// <summary>
        /// For verbs other than PickUp, Examine and Custom, a step cannot both need an item and
        /// receive it. Example: a step whose verb requires "key" and whose ReceiveItems is [key,
        /// map] ends with [map].
        /// </summary>
        static void StripSelfTargetedReceiveItems(List<AIStep> steps)
        {
            foreach (var step in steps)
            {
                if (step.Verb is PickUpVerb or ExamineVerb or CustomVerb) continue;
                if (step.ReceiveItems == null) continue;

                var verbRequiredItems = step.Verb.ObjectsRequired
                    .Where(r => r.Item1.IsSet())
                    .Select(r => r.Item1)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // A verb with no set required items has nothing to strip.
                if (verbRequiredItems.Count == 0) continue;

                step.ReceiveItems.RemoveAll(item =>
                {
                    if (!verbRequiredItems.Contains(item)) return false;
                    FixupLog.Log($"Removed '{item}' from ReceiveItems of step '{step.Name}' — verb requires this item; cannot also receive it (circular dependency)");
                    return true;
                });
            }
        }

        /// <summary>
        /// First gathers the names of all steps that any branch option unlocks, then collects
        /// ReceiveItems and verb-required names from the steps with those names. Both sets are
        /// case-insensitive.
        /// </summary>
        static (HashSet<string> receiveItems, HashSet<string> verbTargets) CollectItemsFromBranches(List<AIStep> steps)
        {
            var receiveItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var verbTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var branchTargetSteps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var step in steps)
            {
                if (step.Branches?.Options == null) continue;
                foreach (var option in step.Branches.Options)
                {
                    if (option.UnlocksSteps == null) continue;
                    foreach (var unlock in option.UnlocksSteps.Where(s => s.IsSet()))
                        branchTargetSteps.Add(unlock);
                }
            }

            foreach (var step in steps)
            {
                if (!branchTargetSteps.Contains(step.Name)) continue;
                if (step.ReceiveItems != null)
                    receiveItems.UnionWith(step.ReceiveItems);
                verbTargets.UnionWith(step.Verb.ObjectsRequired.Select(r => r.Item1));
            }

            return (receiveItems, verbTargets);
        }
    }
}

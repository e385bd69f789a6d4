using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using LanriNia.Internal.Fixer.Internal;

namespace LanriNia.Internal.Fixer
{
    /// <summary>
    /// Adds a plain pick-up step for every item a step needs that no reachable step provides: items
    /// needed in the inventory, and items needed anywhere that sit inside a container and must be
    /// taken out first. The new steps are marked implicit (the player's own "manual" moves).
    /// </summary>
    static class ImplicitStepCreator
    {
        /// <summary>Returns item name → name of the implicit step that provides it.</summary>
        public static Task<Dictionary<string, string>> CreateImplicitSteps(
            AIGameDefinition gameDef,
            ItemProviderResolver resolver,
            Dictionary<string, ItemRequirementType> itemRequirements,
            HashSet<string> playerInitialItems)
        {
            var implicitStepsByItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var usedNames = gameDef.Steps.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var (item, requirement) in itemRequirements)
            {
                if (!item.IsSet() || playerInitialItems.Contains(item)) continue;
                var element = gameDef.GetElement(item);
                // Only real objects of the game can be picked up; characters never can.
                if (element == null || element.IsCharacter) continue;

                bool insideContainer = element.Visual is AIVisualObject visual && visual.ObjectMounting.IsInsideOf();
                if (requirement != ItemRequirementType.InInventory && !insideContainer) continue;

                var unreachable = resolver.UnreachableConsumers(item).ToList();
                if (unreachable.Count == 0) continue;

                string name = UniqueName($"pick_up_{item}", usedNames);
                string displayName = element.Visual?.VisualName.IsSet() == true ? element.Visual.VisualName : item.Replace('_', ' ');
                // The step lives in the earliest phase that needs the item, so it shows up once
                // that phase is being played.
                int phase = unreachable
                    .Select(c => resolver.StepsByName.TryGetValue(c, out var s) ? s.PhaseIndex : int.MaxValue)
                    .DefaultIfEmpty(0).Min();

                var step = new AIStep
                {
                    Name = name,
                    Description = $"Pick up the {displayName}.",
                    Clue = $"The {displayName} might come in handy.",
                    Verb = new PickUpVerb { Target = item },
                    RequiresSteps = new List<string>(),
                    Events = new List<AIGameEvent>(),
                    IsImplicit = true,
                    PhaseIndex = phase == int.MaxValue ? 0 : phase,
                };
                step.PhaseName = gameDef.Steps.FirstOrDefault(s => s.PhaseIndex == step.PhaseIndex)?.PhaseName;
                gameDef.Steps.Add(step);
                implicitStepsByItem[item] = name;
                FixupLog.Log($"Created implicit step '{name}' so '{item}' can be obtained (needed by {unreachable.CommaList()})");
            }

            return Task.FromResult(implicitStepsByItem);
        }

        private static string UniqueName(string baseName, HashSet<string> usedNames)
        {
            string name = baseName;
            for (int i = 2; !usedNames.Add(name); i++)
                name = $"{baseName}_{i}";
            return name;
        }
    }
}

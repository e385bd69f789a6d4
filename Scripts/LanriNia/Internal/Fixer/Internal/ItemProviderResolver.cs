using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriNia.Internal.Fixer.Internal
{
    /// <summary>
    /// Pre-builds a dictionary of item → providing step names from an AIGameDefinition,
    /// and caches transitive reachability results so repeated queries are O(1).
    /// </summary>
    internal class ItemProviderResolver
    {
        /// <summary>
        /// Creates a resolver that indexes all items provided and consumed across steps.
        /// </summary>
        public ItemProviderResolver(AIGameDefinition gameDef)
        {
            // ToDictionary throws on two steps whose names differ only in case, since the comparer
            // ignores case.
            StepsByName = gameDef.Steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
            BranchGroups = AIStepUtils.BuildBranchGroups(gameDef.Steps);

            foreach (AIStep step in gameDef.Steps)
            {
                foreach (string item in step.AllProvidedItems.Where(TextUtils.IsSet))
                {
                    GetOrAdd(ProvidersByItem, item).Add(step.Name);
                }

                // Only the item name of each requirement is indexed; the second tuple element is
                // ignored, so a step needing the same item twice is listed twice as a consumer.
                foreach ((string reqItem, _) in step.Verb.ObjectsRequired.Where(r => TextUtils.IsSet(r.Item1)))
                {
                    string itemName = reqItem;
                    GetOrAdd(ConsumersByItem, itemName).Add(step.Name);
                }
            }
        }

        /// <summary>
        /// Returns true if the consumer can transitively reach at least one provider of the item.
        /// </summary>
        public bool CanReachAnyProvider(string consumerName, string itemName)
        {
            // An item with no provider makes every consumer of it unreachable.
            if (!ProvidersByItem.TryGetValue(itemName, out List<string> providers) || providers.Count == 0)
            {
                return false;
            }

            // A step that both provides and requires the same item counts as reaching its own
            // provider without a graph walk; otherwise ReachCache memoizes each (consumer,
            // provider) pair.
            return providers.Any(p =>
                string.Equals(p, consumerName, StringComparison.OrdinalIgnoreCase) ||
                AIStepUtils.IsTransitiveRequirement(consumerName, p, StepsByName, ReachCache));
        }

        /// <summary>
        /// Returns consumer steps for the item that cannot reach any provider transitively.
        /// </summary>
        public IEnumerable<string> UnreachableConsumers(string itemName)
        {
            // Items nobody consumes yield an empty sequence. The sequence is lazy, so it reads the
            // index and cache as they are when enumerated, not when called.
            if (!ConsumersByItem.TryGetValue(itemName, out List<string> consumers))
            {
                yield break;
            }

            foreach (string consumer in consumers)
            {
                if (!CanReachAnyProvider(consumer, itemName))
                {
                    yield return consumer;
                }
            }
        }

        /// <summary>
        /// All step names that provide the given item, excluding a specific step.
        /// </summary>
        public List<string> ProvidersExcluding(string itemName, string excludeStepName)
        {
            if (!ProvidersByItem.TryGetValue(itemName, out List<string> providers))
            {
                return new List<string>();
            }

            // Returns a new list, so callers can change it without touching ProvidersByItem.
            return providers.Where(p => !string.Equals(p, excludeStepName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Rebuild the index after game definition changes. Clears cached reachability.</summary>
        public void Rebuild(AIGameDefinition gameDef)
        {
            // Clear the reach cache first, because its (consumer, provider) results describe the
            // old step graph and would give stale answers after the index changes.
            ReachCache.Clear();
            StepsByName.Clear();
            ProvidersByItem.Clear();
            ConsumersByItem.Clear();

            foreach (AIStep step in gameDef.Steps)
            {
                // Unlike the constructor, the indexer overwrites, so on Rebuild the last step with
                // a given name wins instead of throwing. BranchGroups is not recomputed here and
                // keeps its values from construction.
                StepsByName[step.Name] = step;

                foreach (string item in step.AllProvidedItems.Where(TextUtils.IsSet))
                {
                    GetOrAdd(ProvidersByItem, item).Add(step.Name);
                }

                foreach ((string reqItem, _) in step.Verb.ObjectsRequired.Where(r => TextUtils.IsSet(r.Item1)))
                {
                    string itemName = reqItem;
                    GetOrAdd(ConsumersByItem, itemName).Add(step.Name);
                }
            }
        }

        /// <summary>Clear only the reachability cache without rebuilding the full index.</summary>
        public void InvalidateReachCache() => ReachCache.Clear();

        private static List<string> GetOrAdd(Dictionary<string, List<string>> dict, string key)
        {
            if (!dict.TryGetValue(key, out List<string>? list))
            {
                // Stores the new list in the dictionary before returning it, so the caller's Add
                // lands in the index.
                dict[key] = list = new List<string>();
            }

            return list;
        }

        /// <summary>Map from step name to step for O(1) lookup.</summary>
        public readonly Dictionary<string, AIStep> StepsByName;

        /// <summary>Map from item name to the names of steps that provide it.</summary>
        public readonly Dictionary<string, List<string>> ProvidersByItem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Map from item name to the names of steps that consume it.</summary>
        public readonly Dictionary<string, List<string>> ConsumersByItem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Mutual exclusion branch groups (step name -> mutually exclusive step names).</summary>
        public readonly Dictionary<string, List<string>> BranchGroups;

        /// <summary>Cached transitive reachability results keyed by (consumer, provider) pair.</summary>
        public Dictionary<(string, string), bool> ReachCache = new Dictionary<(string, string), bool>();
    }
}

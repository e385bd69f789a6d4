using System.Collections.Generic;
using AILib;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;

namespace LanriNia
{
    /// <summary>Discovers and launches visual generation in parallel with game step generation.</summary>
    public static class VisualOrchestrator
    {
        public static async Task RunAsync(
            AIGameDefinition game,
            Task allVisualsAdded,
            System.Func<AIElement, Task> onVisualReady,
            System.Action<int, int> onProgress = null,
            CancellationToken ct = default)
        {
            var processedNames = new HashSet<string>();
            var activeTasks = new List<Task>();

            while (true)
            {
                // Discover newly ready elements
                var newlyReady = new List<AIElement>();
                bool allAdded = allVisualsAdded.IsCompleted;
                // The list is copied because elements may be added to the game while this loop
                // runs.
                foreach (var element in game.AllElements.ToList())
                {
                    if (IsElementReadyForGeneration(element, processedNames, allAdded))
                    {
                        // Marking the name here makes sure each visual is handed off only once,
                        // even if its element shows up again in a later pass.
                        processedNames.Add(element.Visual.Name);
                        newlyReady.Add(element);
                    }
                }

                // Prioritize: cover elements first, then characters, then everything else
                if (newlyReady.Count > 0)
                {
                    // The sort applies only within one discovery pass. An item found in a later
                    // pass is launched after earlier ones, whatever its priority.
                    newlyReady.Sort((a, b) => GetVisualPriority(a.Visual).CompareTo(GetVisualPriority(b.Visual)));
                    foreach (var element in newlyReady)
                    {
                        activeTasks.Add(onVisualReady(element));
                    }
                }

                // Prune completed tasks
                activeTasks.RemoveAll(t => t.IsCompleted);
                onProgress?.Invoke(processedNames.Count, activeTasks.Count);

                // Exit when all visuals discovered and all tasks complete
                if (allAdded && activeTasks.Count == 0)
                    break;

                // Cancellation is seen only here, and it throws. Tasks already started are not
                // awaited.
                await Task.Delay(50, ct);
            }
        }

        public static bool IsElementReadyForGeneration(
            AIElement element,
            HashSet<string> processedNames,
            bool allVisualsAdded = true)
        {
            var visual = element.Visual;
            if (visual == null) return false;

            if (!visual.Name.IsSet()) return false;
            if (processedNames.Contains(visual.Name)) return false;

            // Only unprocessed visuals are picked up, so visuals already generated or in progress
            // are skipped.
            if (visual.GenerationStatus != VisualGenerationStatus.NotStarted)
                return false;

            // Characters: only need VisualDescription
            if (visual is AIVisualCharacter character)
            {
                return character.VisualDescription.IsSet();
            }

            // Objects: need either VisualDescription or DescriptionInPicture
            if (visual is AIVisualObject obj)
            {
                // Compound objects wait until all visuals have been added
                if (obj.ObjectType == ObjectType.CompoundObject && !allVisualsAdded)
                    return false;

                return obj.VisualDescription.IsSet() || obj.DescriptionInPicture.IsSet();
            }

            // Visual types other than characters and objects are never generated here.
            return false;
        }

        /// <summary>
        /// Lower number = higher priority. Cover scene elements get highest priority (0),
        /// then characters (1), then everything else (2).
        /// </summary>
        public static int GetVisualPriority(AIVisualBase visual)
        {
            if (visual != null)
            {
                if (visual.IsCoverPriority) return 0;
                if (visual is AIVisualCharacter) return 1;
            }
            return 2;
        }
    }
}

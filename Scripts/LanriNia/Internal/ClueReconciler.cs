/*
 * After the placer moves objects onto new surfaces, rewrites the clues of the game's steps that
 * mention those objects so their place phrases name the new parent. Reconcile finds each moved
 * object's new ParentObject and picks the steps whose clue names the object as a whole word. It
 * hands each such clue to Repoint and assigns the result back only when it changed. All work is
 * done synchronously and a completed UniTask is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Keeps step clues true to the arranged room: when the placer moved an object onto another
    /// surface than the story put it on, a clue that places that object "on/in/under/beside" some
    /// other object is pointed at the object's new surface.
    /// </summary>
    public static class ClueReconciler
    {
        private static readonly string[] Prepositions = { "on", "in", "under", "beside", "behind", "near", "inside", "atop", "on top of" };

        public static UniTask Reconcile(AIGameDefinition game, List<string> reparentedObjects)
        {
            if (game?.Steps == null || reparentedObjects == null || reparentedObjects.Count == 0)
                return UniTask.CompletedTask;

            var elementNames = game.AllElements.Select(e => e.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            foreach (var name in reparentedObjects.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Objects whose visual is not an AIVisualObject, or that report no parent, are
                // left alone.
                var visual = game.AllElements.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Visual as AIVisualObject;
                string newParent = visual?.ParentObject;
                if (string.IsNullOrEmpty(newParent)) continue;

                foreach (var step in game.Steps.Where(s => !string.IsNullOrEmpty(s.Clue) && Mentions(s.Clue, name)))
                {
                    var updated = Repoint(step.Clue, name, newParent, elementNames);
                    if (updated == step.Clue) continue;
                    Debug.Log($"[ClueReconciler] '{name}' now rests on '{newParent}': \"{step.Clue}\" -> \"{updated}\"");
                    step.Clue = updated;
                }
            }
            return UniTask.CompletedTask;
        }

        private static bool Mentions(string text, string name) =>
            Regex.IsMatch(text, $@"\b{Regex.Escape(name)}\b", RegexOptions.IgnoreCase);

        /// <summary>Replaces "&lt;preposition&gt; the &lt;other object&gt;" with the new surface's name.</summary>
        public static string Repoint(string clue, string objectName, string newParent, IEnumerable<string> elementNames)
        {
            var result = clue;
            // The object itself and its new parent are never rewritten. Longer names go first, so
            // a multi-word name is replaced whole before a shorter name inside it could match.
            foreach (var other in elementNames.Where(n => !string.Equals(n, objectName, StringComparison.OrdinalIgnoreCase) &&
                                                          !string.Equals(n, newParent, StringComparison.OrdinalIgnoreCase))
                                              .OrderByDescending(n => n.Length))
            {
                foreach (var prep in Prepositions)
                {
                    var pattern = $@"\b({Regex.Escape(prep)})\s+(the\s+|a\s+|an\s+)?{Regex.Escape(other)}\b";
                    // Every such phrase in the clue is rewritten, keeping the preposition as
                    // written and replacing any article with "the"; for example "under an old
                    // desk" becomes "under the shelf" when the parent is shelf.
                    result = Regex.Replace(result, pattern, m => $"{m.Groups[1].Value} the {newParent}", RegexOptions.IgnoreCase);
                }
            }
            return result;
        }
    }
}

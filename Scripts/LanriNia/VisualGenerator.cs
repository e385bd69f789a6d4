/*
 * Fills in the story, visual and light data of an AIGameDefinition by sending prompts to
 * LLMDefault.Instance and writing the answers back onto the definition's elements.
 * LinkVisualsToNeededItems reads the inspiration images and returns StyledObjects.
 * GenerateMissingVisuals later uses those StyledObjects to attach an in-picture description to
 * each new visual by name. GenerateMissingObjectStories, GenerateNeededVisuals and
 * GenerateLightData each select the elements that lack data, request it in batches, and write each
 * result back in a callback. Names returned by the model are replaced with the requested names, so
 * elements, stories and visuals stay under the same string, and each public step runs inside a
 * GenerationTimingTracker scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using PelnoRo;

namespace LanriNia;

public static class VisualGenerator
{
    /// <summary>
    /// Object-type counts produced by FurnitureRules.FindObjectNeedsAndDuplicateToSuit;
    /// GenerateNeededVisuals puts the types in Needs ahead of those in OptionalNeeds.
    /// </summary>
    public class NeedReport
    {
        public Dictionary<ObjectType, int> Needs;
        public Dictionary<ObjectType, int> OptionalNeeds;

        /// <summary>
        /// Combines the keys of both dictionaries through LinqUtils.ConcatNullSafe; the counts
        /// stored as values are not part of the result.
        /// </summary>
        public IEnumerable<ObjectType> All => LinqUtils.ConcatNullSafe(Needs.Keys, OptionalNeeds.Keys);
    }

    public class StyledObjects
    {
        public List<StyledObject> Objects = new();
    }

    public class StyledObject
    {
        [Description("A descriptive name for the object in the room. which will identify it in the reference image.")]
        public string ObjectDescriptiveName;

        [Description("If this object can be reimagined to one of the items we need, set this to true. Otherwise leave it false.")]
        public bool CanReimagineToExistingObject;

        [Description("If reimagining to a listed needed item, the EXACT name from the provided list only. Leave null if not needed.")]
        [AllowEmpty]
        public PelnoRoObjRef? MatchingNeededObjectName;

        [Description("The ID for this object, a simple name, all lowercase, underscores instead of spaces, used as an ID. If MatchingNeededObjectName is set, this should be the same as that.")]
        [TreatAsID]
        public string ObjectIDName;

        /// <summary>
        /// Prefers the matched needed-item name, so a reimagined object resolves to the existing
        /// story element's name; otherwise falls back to ObjectIDName. Example: a lamp matched to
        /// "brass_key" resolves to "brass_key", and an unmatched lamp resolves to its own ID such
        /// as "red_lamp".
        /// </summary>
        public string NameToUse { get
            {
                if(MatchingNeededObjectName.IsSet())
                    return MatchingNeededObjectName.GetValue();
                return this.ObjectIDName;
            }
        }
    }

    public class RoomObjects
    {
        public List<RoomObject> Objects = new();
    }

    public class RoomObject
    {
        public string Name;
        public string Description;
    }

    public static async Task<StyledObjects> LinkVisualsToNeededItems(AIGameDefinition gameDef, GamePrompt prompt)
    {
        using (GenerationTimingTracker.Track( "Link Visuals", "Defs"))
        {
            // Only images flagged ContainsLocations that also carry image data are sent; if none
            // qualify, the method returns an empty StyledObjects before any model call.
            var fullImagesWithLocations = prompt.Inspiration.InspirationImages.Where(x => x.ContainsLocations && x.Image != null).ToArray();
            // The candidate names are those of non-character story elements, with null names
            // dropped and duplicates removed; they are listed at the end of the prompt.
            var needed = gameDef.StoryElements.Where(x => !x.IsCharacter)
                .SelectNonNull(x => x.Name)
                .Distinct()
                .ToList();

            if (!fullImagesWithLocations.Any())
            {
                return new StyledObjects();
            }

            var prompt2 = @"Look at the inspiration image(s), and describe each indoor object thats placed in the room.
For each object, consider if it can be reimagined as one of our story objects, and if so assign that in MatchingNeededObjectName.
SEATING (chairs, stools, sofas) must ALWAYS be listed individually - NEVER as sets. Each chair is a separate entry.
HANDHELD ITEMS: If there are 3+ of the same handheld item (tennis rackets, golf clubs, books, tools, etc.), describe them as a single grouped set with their container/holder.
IMPORTANT: Use unique, consistent names for each object. Avoid creating duplicates with different naming (e.g., don't create both 'red lamp' and 'red_lamp' - use one consistent format).
Needed story objects that you can match to objects in the room:
" + TextUtils.NewlineList(needed, 1);

            var r = await LLMDefault.Instance.Get<StyledObjects>(prompt2, "Link Visuals to Needed Items", AILogType.Objects, images: fullImagesWithLocations.Select(x => x.Image).ToArray());

            // Every returned name goes through GetOrAddElement, so objects seen in the picture but
            // matched to no need are also registered, under their ObjectIDName.
            foreach (var obj in r.Objects)
            {
                gameDef.GetOrAddElement(obj.NameToUse);
            }

            return r;
        }
    }

    public static async Task GenerateMissingObjectStories(AIGameDefinition gameDef)
    {
        using (GenerationTimingTracker.Track( "Missing Stories", "Story"))
        {
            // Collects names from every step's AllObjectsMentioned and deduplicates them with
            // default, case-sensitive string equality.
            var allElementsMentioned = gameDef.Steps.SelectMany(x => x.AllObjectsMentioned()).Distinct().ToArray();
            AIDebugLogger.Log($"[GenerateMissingObjectStories] All objects mentioned in steps: {string.Join(", ", allElementsMentioned)}");

            // Diagnostic logging only; this loop changes nothing on gameDef.
            foreach (var name in allElementsMentioned)
            {
                var elem = gameDef.GetElement(name);
                var hasStory = gameDef.GetStory(name) != null;
                var isChar = elem?.IsCharacter ?? false;
                var visualType = elem?.Visual?.GetType().Name ?? "null";
                var storyType = elem?.Story?.GetType().Name ?? "null";
                AIDebugLogger.Log($"[GenerateMissingObjectStories] '{name}': hasStory={hasStory}, isCharacter={isChar}, visualType={visualType}, storyType={storyType}");
            }

            // A name with no element still passes the character test, because a null from
            // `?.IsCharacter` is not equal to true, so unknown names also get stories.
            var needingStories = allElementsMentioned
                .Where(x => gameDef.GetStory(x) == null && gameDef.GetElement(x)?.IsCharacter != true)
                .ToArray();
            AIDebugLogger.Log($"[GenerateMissingObjectStories] Items needing stories (after filter): {string.Join(", ", needingStories)}");

            if (needingStories.Any())
            {
                var prompt = "Create story entries for the following objects in the scene.\nKeep StoryRole short - 1-2 sentences, under 200 words. Say each point once. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.";
                // Each name is listed as " - name", and the apply callback receives the original
                // name paired with the story the model produced for it.
                await LLMDefault.Instance.GetInBatches<AIStoryObject, string>(prompt, "Generate Missing Stories", AILogType.Objects, needingStories, x => " - " + x,
                    null, 30,
                    // apply
                    (originalName, story) =>
                    {
                        AIDebugLogger.Log($"[GenerateMissingObjectStories] Generated story for '{originalName}' -> '{story.Name}' (type: {story.GetType().Name})");
                        // Replaces the model's name with the requested one, so the story carries
                        // exactly the name used in the steps even if the model changed spacing or
                        // case.
                        story.Name = originalName;
                        var element = gameDef.GetOrAddElement(originalName);
                        element.Story = story;
                        // Also update visual name to match
                        if (element.Visual != null)
                        {
                            element.Visual.Name = originalName;
                        }
                    }
                );
            }
        }
    }

    /// <summary>
    /// Shared rules appended to the prompts of both GenerateMissingVisuals and
    /// GenerateNeededVisuals, covering grouping, hidden items, and size limits.
    /// </summary>
    private static string VisualDescriptionText => @"CHARACTERS: Each character must be described as a single individual - NEVER as a group, pair, pack, or collection. Each character is one person/creature.
SEATING ITEMS (chairs, stools, highchairs, sofas) must ALWAYS be described as individual objects - NEVER as sets or groups. Each chair is a separate entry.
HANDHELD ITEMS: If you need 3+ of the same handheld item (tennis rackets, golf clubs, books, tools, etc.), you MUST use ObjectType 'ItemSet' with CountInRoom=1. Describe them as a grouped arrangement with a container/holder (e.g., 'six tennis rackets standing in a wooden rack', 'golf clubs in a leather bag'). Individual handheld items are limited to CountInRoom of 2 maximum.
HIDDEN ITEMS: For story items hidden inside other objects (a key in a drawer, a note in a book, a vial in a cabinet), set ParentObject to the container name and ObjectMounting to InsideOf. These items won't be placed visually in the room until discovered.
Tables should be described without anything on top of them (those can be described separately).
Do not create objects that represent the room itself, the floor, the ceiling, or the walls — those are handled separately. Object sizes should reflect real-world dimensions. No single object should exceed 7m in any dimension.";

    public static async Task GenerateMissingVisuals(AIGameDefinition gameDef, StyledObjects? styledObjects, GamePrompt prompt)
    {
            using (GenerationTimingTracker.Track( "Fill Visuals", "Defs"))
        {
            // Lookup is case-insensitive, and DistinctBy keeps the first object per name. Example:
            // "Red_Lamp" followed by "red_lamp" keeps only the first one's descriptive name.
            var nameToImageDesc = styledObjects.Objects.DistinctBy(x => x.NameToUse, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.NameToUse, x => x.ObjectDescriptiveName, StringComparer.OrdinalIgnoreCase);

            // An element needs a visual when it has none, or when its Visual.Description fails
            // TextUtils.IsSet.
            var needingVisuals = gameDef.AllElements.Where(x => x.Visual == null || !TextUtils.IsSet(x.Visual.Description)).ToList();

            AIDebugLogger.Log($"[GenerateMissingVisuals] Elements needing visuals: {string.Join(", ", needingVisuals.Select(e => $"'{e.Name}' (IsChar={e.IsCharacter}, Visual={e.Visual?.GetType().Name ?? "null"}, Story={e.Story?.GetType().Name ?? "null"})"))}");

            var p = "Create visuals for the following objects in the room.\n" + VisualDescriptionText + "\nUse the exact same name format for each object as provided in the list. Do not change naming conventions (spaces vs underscores, capitalization, etc.).\nKeep descriptions short - 1-2 sentences. Say each visual detail once.";

            // Each line tags the expected visual class from IsCharacter. Example: " - brass_key
            // (AIVisualObject)".
            await LLMDefault.Instance.GetInBatches<AIVisualBase, AIElement>(p, "Fill In Missing Visuals", AILogType.Objects, needingVisuals, x => " - " + x.Name + " (" + (x.IsCharacter ? "AIVisualCharacter" : "AIVisualObject") + ")",
                null, 30,
                // apply
                (originalElement, visual) =>
                {
                    AIDebugLogger.Log($"[GenerateMissingVisuals] Generated visual for '{originalElement.Name}' -> '{visual.Name}' (type: {visual.GetType().Name})");
                    // Restores the requested name onto the visual, and then onto any existing
                    // story, so all three stay aligned.
                    visual.Name = originalElement.Name;
                    originalElement.Visual = visual;
                    if (originalElement.Story != null)
                    {
                        originalElement.Story.Name = originalElement.Name;
                    }
                    // Attaches the image description gathered by LinkVisualsToNeededItems, found
                    // by element name.
                    visual.DescriptionInPicture = nameToImageDesc.GetOrDefault(originalElement.Name);
                });
        }
    }

    public static async Task GenerateNeededVisuals(AIGameDefinition gameDef)
    {
        using (GenerationTimingTracker.Track( "Needed Visuals", "Defs"))
        {
            var stuffNeeded = await FurnitureRules.FindObjectNeedsAndDuplicateToSuit(gameDef);

            // The neededItem argument is ignored; the target element is chosen by the name the
            // model gave the visual, and that element then receives the visual.
            void AddViz(string neededItem, AIVisualBase visual)
            {
                var element = gameDef.GetOrAddElement(visual.Name);
                element.Visual = visual;
            }

            if (stuffNeeded != null)
            {
                // Wall paintings, dining table sets and lights are requested first, then the other
                // Needs, then OptionalNeeds, and Take(8) caps the list. Example: 3 priority, 4
                // other and 2 optional types yield the first 8 entries, so the second optional
                // type is dropped. The counts in the dictionaries are not used here.
                var sortedValues = stuffNeeded.Needs
                    .Where(x => x.Key == ObjectType.WallPainting || x.Key == ObjectType.DiningTableSet || x.Key.IsLight());
                var isolated = stuffNeeded.Needs
                    .Where(x => x.Key != ObjectType.WallPainting && x.Key != ObjectType.DiningTableSet && !x.Key.IsLight());

                var needed = sortedValues.Concat(isolated).Concat(stuffNeeded.OptionalNeeds).Select(x => $"A {x.Key} object").Take(8).ToArray();

                if (needed.Any())
                {
                    var p = "Generate room furniture and fixtures to complement the existing objects.\n" + VisualDescriptionText + "\nIMPORTANT: Use unique, consistent names for each item. Check existing objects to avoid duplicates with different naming (e.g., 'red lamp' vs 'red_lamp').\nThey should fit the room's atmosphere (" + gameDef.StoryBrief.Overview.Atmosphere + ") and description (" + gameDef.RoomDescription.RoomDescription + ").\nKeep descriptions short - 1-2 sentences per field.";
                    await LLMDefault.Instance.GetInBatches<AIVisualBase, string>(p, "Generate Needed Visuals", AILogType.Objects, needed, s => " - " + s, null, 30, AddViz);
                }
            }

            // After generation, counts are topped up per category; each EnsureMinimumCount call
            // raises CountInRoom on at most one object in objs.
            var objs = gameDef.Objects.ToList();

            EnsureMinimumCount(objs, 5, x => x.ObjectType == ObjectType.DiningTableSet);
            EnsureMinimumCount(objs, 5, x => x.ObjectType.IsLight());
            EnsureMinimumCount(objs, 6, x => x.ObjectType.IsSmallSeating());
            EnsureMinimumCount(objs, 6, x => x.ObjectType.IsFloorDecoration());
            EnsureMinimumCount(objs, 15, x => x.ObjectType.IsWallMounted() && x.ObjectType != ObjectType.WallPainting);
        }

    }

    /// <summary>
    /// Sums CountInRoom over the matching objects. If the sum is below minimum, it raises one
    /// eligible match toward the minimum, capped by that type's MaxTotalInRoom. Example: minimum 6,
    /// current 4, chosen count 2 and max 3 give maxAdditional 1, so the count becomes 3 and the
    /// total 5, still short of 6. Nothing changes when no match is eligible.
    /// </summary>
    private static void EnsureMinimumCount(List<AIVisualObject> objects, int minimum, Func<AIVisualObject, bool> predicate)
    {
        var currentCount = objects.Sum(x => predicate(x) ? x.CountInRoom : 0);
        if (currentCount >= minimum)
            return;

        // The object taken is the first eligible match after Shuffle; centerpieces and
        // UniqueInRoom objects are never raised.
        var toIncrement = objects.Shuffle().FirstOrDefault(x => predicate(x) && !x.IsCenterpiece && !x.UniqueInRoom);

        if (toIncrement != null)
        {
            var maxTotal = toIncrement.ObjectType.MaxTotalInRoom();
            // Math.Max keeps the increase non-negative when CountInRoom already exceeds the type's
            // maximum.
            var maxAdditional = Math.Max(0, maxTotal - toIncrement.CountInRoom);
            toIncrement.CountInRoom += Math.Min(minimum - currentCount, maxAdditional);
        }
    }

    private class StoryList
    {
        public List<AIStoryObject> Objects;
    }


    public static async Task GenerateLightData(AIGameDefinition gameDef)
    {
        using (GenerationTimingTracker.Track( "Light Data", "Defs"))
        {
            // Only objects marked HasLight that have no LightData are selected, so existing light
            // data is never overwritten. The method returns early when neither list has entries.
            var objsWithLight = gameDef.Objects.Where(x => x.HasLight && x.LightData == null).ToList();
            var charsWithLight = gameDef.Characters.Where(x => x.LightData == null).ToList();

            if (!objsWithLight.Any() && !charsWithLight.Any())
                return;

            if (objsWithLight.Any())
            {
            var prompt = @"Generate light data for the following light-emitting objects. Each object has been marked as having a light source.
Consider the object's description and type when determining light color, intensity, range, and position.";
            // Each object is listed with its name, description and ObjectType, and the callback
            // stores the returned LightData on the object it was generated for.
            await LLMDefault.Instance.GetInBatches<LightData, AIVisualObject>(
                    prompt,
                    "Generate Object Light Data",
                    AILogType.Objects,
                    objsWithLight,
                    obj => $" - {obj.Name}: {obj.Description} (Type: {obj.ObjectType})",
                    null,
                    30,
                    (obj, lightData) =>
                    {
                        obj.LightData = lightData;
                    });
            }
        }

    }
}

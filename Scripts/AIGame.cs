using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using LanriNia;
using AILib;
using PelnoRo;
using PelnoRo.Models;
using Newtonsoft.Json;
using Utils;
using static PelnoRo.CoreServices;

// =============================================================================
// AI GAME DEFINITION (orchestrates all AI content)
// =============================================================================

#region The Game

public class AIGameDefinition : IPrettyPrintable
{
    /// <summary>
    /// Static and shared by every game definition; subscribers receive the definition that was
    /// generated or updated.
    /// </summary>
    public static DreamEvent<AIGameDefinition> OnGameDefGeneratedOrUpdated = new();

    /// <summary>
    /// Snapshot that refreshes are drawn from. It equals CurrentGame after SetCurrentGame and
    /// becomes a separate deep copy after FinalizeGenerationAndClone.
    /// </summary>
    public static AIGameDefinition? CurrentPristineGame
    {
        get => _currentPristineGame.Value;
        private set => _currentPristineGame.Value = value;
    }

    public static AIGameDefinition? CurrentGame
    {
        get => _currentGame.Value;
        private set => _currentGame.Value = value;
    }
    
    /// <summary>
    /// Backing stores for both current-game slots, kept as static readonly DualLocal fields that
    /// only the private setters assign.
    /// </summary>
    private static readonly DualLocal<AIGameDefinition?> _currentGame = new();
    private static readonly DualLocal<AIGameDefinition?> _currentPristineGame = new();
    
    /// <summary>
    /// Yields an empty string rather than null when no game is active, so callers can compare or
    /// log it without a null check.
    /// </summary>
    public static string CurrentGameId => CurrentGame?.GameId ?? string.Empty;
    
    /// <summary>
    /// Sets both slots to the same instance. Until FinalizeGenerationAndClone runs, edits to the
    /// current game also show up in the pristine one.
    /// </summary>
    public static void SetCurrentGame(AIGameDefinition game)
    {
        CurrentGame = game;
        CurrentPristineGame = game; // Also set the pristine game at the same time
        
        // Update the persistent last game ID
        if (game != null && game.GameId.IsSet() && GameConfig.Obj.LastGameId != game.GameId)
        {
            // Only writes and saves the config when the ID actually changes, so re-selecting the
            // same game does not rewrite the file.
            GameConfig.Obj.LastGameId = game.GameId;
            GameConfig.Obj.Save();
        }
    }
    
    /// <summary>
    /// Call only after generation is done. Later play changes CurrentGame alone, while the clone
    /// keeps the generated state for refreshes.
    /// </summary>
    public static void FinalizeGenerationAndClone()
    {
        // Nothing to snapshot; the pristine slot keeps whatever it held before.
        if (CurrentGame == null) return;
        // The current game at this point is already previously used for generation.
        // This is the snapshot where we'll draw upon for refreshes.
        CurrentPristineGame = JsonUtils.DeepClone(CurrentGame);
    }
    
    /// <summary>
    /// Clears both slots together, so a stale pristine snapshot cannot outlive the game it was
    /// taken from.
    /// </summary>
    public static void ClearCurrentGame()
    {
        CurrentGame = null;
        CurrentPristineGame = null;
    }

    /// <summary>
    /// Explicitly destroys all loaded texture (RenderedImage) objects for the current game.
    /// Call this when the player exits an adventure to avoid lingering GPU memory.
    /// </summary>
    public static void DestroyCurrentGameTextures()
    {
        // Reads the field once into a local so the whole cleanup works on a single instance.
        var game = CurrentGame;
        if (game == null)
            return;

        // Dispose the cover image if it was loaded
        if (game.coverImage != null)
        {
            // Uses the private field, not CoverImage, because the property getter would load the
            // image from disk just to dispose it.
            game.coverImage?.Dispose();
            game.coverImage = null;
        }

        int destroyed = 0;

        // Dispose all visual element rendered images
        foreach (var element in game.AllElements)
        {
            if (element.Visual != null)
            {
                // Reads the direct field so an image that was never loaded is not loaded here only
                // to be destroyed.
                var rendered = element.Visual.RenderedImageDirect;
                if (rendered != null)
                {
                    rendered.Dispose();
                    // Nulled after disposing so no later access touches a disposed image.
                    element.Visual.RenderedImage = null;
                    destroyed++;
                }
            }
        }

        // Also clear the pristine game snapshot if it is a different instance
        var pristine = CurrentPristineGame;
        // The pristine copy may refer to the same images as the current game, so its references
        // are only nulled and never disposed a second time. When both slots hold one instance, the
        // loop above has already handled it.
        if (pristine != null && pristine != game)
        {
            pristine.coverImage = null;
            foreach (var element in pristine.AllElements)
            {
                if (element.Visual != null)
                    element.Visual.RenderedImage = null;
            }
        }

        if (destroyed > 0)
            Logger.Log($"[Memory] Destroyed {destroyed} RenderedImage texture(s) on game exit");
    }
    
    /// <summary>
    /// New games start with only an ID and generation info. The story, cast and steps are filled in
    /// by later generation phases.
    /// </summary>
    public static AIGameDefinition CreateNew()
    {
        AIGameDefinition gameDefinition = new AIGameDefinition();

        // Game IDs are meaningless for LLMs and consume plenty of tokens.
        gameDefinition.GameId = "game-" + SharedUtils.GenerateUpperHex(6);

        // Capture the system-wide quality level at creation time so all
        // image generation during this game uses the correct resolution
        var qualityLevel = SwitchboardConfigExtensions.ActiveQualityLevel;

        // Capture custom resolution overrides from the tier config UI
        var categorySelections = GenerationTierConfig.LastAppliedSelections;
        // Overrides exist only after the tier config UI has applied a selection; otherwise the
        // field stays null.
        var categoryOverrides = categorySelections != null
            ? GenerationTierConfig.GetCategoryOverrides(categorySelections, qualityLevel) : null;

        // Quality and overrides are captured once here, so changing the global setting later does
        // not alter image resolution for a game already in progress.
        gameDefinition.GenerationInfo = new GameGenerationInfo
        {
            GeneratedAt = DateTime.Now,
            GeneratedBy = PlayerInformation.Load().Name ?? "Unknown",
            QualityTier = qualityLevel,
            CategoryOverrides = categoryOverrides,
        };

        return gameDefinition;
    }
    
    /// <summary>
    /// Replace makes deserialization swap in a new dictionary. That dictionary takes the default
    /// ordinal comparer, so it is rebuilt with the ignore-case comparer once deserialization
    /// completes.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    private ConcurrentDictionary<string, AIElement> NameToElement = new(StringComparer.OrdinalIgnoreCase);

    [OnDeserialized]
    private void RestoreNameComparer(StreamingContext context)
    {
        if (NameToElement == null) return;
        var rebuilt = new ConcurrentDictionary<string, AIElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in NameToElement)
            rebuilt[pair.Key] = pair.Value;
        NameToElement = rebuilt;
    }

    /// <summary>
    /// Unique identifier for this game
    /// </summary>
    public string GameId { get; set; } = string.Empty;
    
    /// <summary>
    /// NAME/IDs of all characters currently in the scene.
    /// This maps to Ai.Objects with IsCharacter = true.
    /// </summary>
    [JsonIgnore]
    [ExcludeFromSerialization(SerializationType.Minimal)] // Server-only, NEVER send to AI
    public List<string> CharactersInScene = [];

    /// <summary>
    /// NAME/IDs of all story-relevant objects discovered
    /// </summary>
    [ExcludeFromSerialization(SerializationType.Minimal)] // Server-only, NEVER send to AI
    public HashSet<string> StoryRelevantObjects = [];
    
    /// <summary>
    /// All journal entries the player has acquired
    /// </summary>
    public List<string> JournalEntries = [];
    
    /// <summary>
    /// Room description and dimensions for 3D scene
    /// </summary>
    public AIRoomDescription RoomDescription = new();
    
    /// <summary>
    /// Null only when the definition was built without CreateNew, for example by a deserialized
    /// file that lacks it.
    /// </summary>
    public GameGenerationInfo? GenerationInfo { get; set; }
    
    /// <summary>
    /// Story brief (metadata for the entire game)
    /// </summary>
    public AIStoryBrief? StoryBrief;
    
    /// <summary>
    /// The goal of the game that drives into the player going through the steps - AND what the model needs to help the player achieve.
    /// </summary>
    public AIGoal? Goal;
    
    /// <summary>
    /// Never assigned here; it stays null until set elsewhere.
    /// </summary>
    public GamePrompt Prompt;

    /// <summary>
    /// The cover image for the game. Loads and caches on first access.
    /// </summary>
    [JsonIgnore]
    [ExcludeFromSerialization(SerializationType.IgnoreAll)]
    public ImageData? CoverImage
    {
        // A failed load leaves the field null, so every later access tries the disk again.
        get => coverImage ??= ImageProcessor.LoadFromPath(FileUtils.GetLocalPathFromAssetPath(CoverImagePath))!;
        set => coverImage = value;
    }

    /// <summary>
    /// Left out of file serialization because export rewrites this path to the copy stored in the
    /// exportable package.
    /// </summary>
    [ExcludeFromSerialization(SerializationType.File)] // AFTER decisions are made, a copy of the file is stored and this file path is updated accordingly (because the assets are now in an exportable package)
    public string? CoverImagePath;

    [JsonIgnore]
    private ImageData? coverImage;

    [ExcludeFromSerialization(SerializationType.File)] // Same as CoverImagePath: stored with mod-relative path, re-encoded on export
    public TitleTextStyle? TitleStyle;

    // Local file path to the intro cinematic version of the cover image.
    [ExcludeFromSerialization(SerializationType.File)] // Same as CoverImagePath: stored with mod-relative path, re-encoded on export
    public string? CoverVideoPath;

    public List<AIStep> Steps;
        
    /// <summary>
    /// Runtime-only flag that DetermineGenerationPhase checks. It is not serialized, so a reloaded
    /// game reports false.
    /// </summary>
    [JsonIgnore]
    public bool CastGenerated = false;

    // Local file path to the generated goal icon image (set after GoalIconTask completes)
    [ExcludeFromSerialization(SerializationType.File)] // Same as CoverImagePath: stored with mod-relative path, re-encoded on export
    public string? GoalIconPath;

    // Local file path to the generated background landscape image (set after GoalIconTask completes, shared model call)
    [ExcludeFromSerialization(SerializationType.File)] // Same as CoverImagePath: stored with mod-relative path, re-encoded on export
    public string? BackgroundSplatFolder;

    /// <summary>
    /// Held only in memory; the generated paths are what persist.
    /// </summary>
    [JsonIgnore]
    public Task? GoalIconTask;

    /// <summary>Event triggered by MarkUpdated().</summary>
    public event Action<bool>? OnUpdated;

    // Convenience methods for quick lookups
    public static float[] RoomSize => CurrentGame?.RoomDescription?.Dimensions ?? new float[3];

    // Visual and story element accessors
    public IEnumerable<AIVisualBase> Visuals
    {
        get
        {
            // May yield null entries, since Visual is null for hidden elements.
            return NameToElement.Values.Select(e => e.Visual);
        }
    }

    public IEnumerable<AIStoryElementBase> Stories
    {
        get
        {
            return NameToElement.Values.Select(e => e.Story);
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name; use GetElement for a lookup that can fail.
    /// </summary>
    public AIVisualBase GetVisual(string name) => NameToElement[name].Visual;
    public AIStoryElementBase GetStory(string name) => NameToElement[name].Story;
    
    /// <summary>
    /// Gets all elements (both visual and story) for unified access.
    /// </summary>
    public IEnumerable<AIElement> AllElements => NameToElement.Values;
    
    /// <summary>
    /// Gets elements that can be part of the story (filters out decorative objects).
    /// Characters and Important objects are included.
    /// </summary>
    public IEnumerable<AIElement> StoryElements 
    {
        get
        {
            // Elements without an object visual, such as characters or hidden elements, always
            // pass. Objects pass only when their type can be part of the story.
            return NameToElement.Values.Where(e =>
            {
                var obj = e.Visual as AIVisualObject;
                return obj == null || obj.ObjectType.CanBePartOfStory();
            });
        }
    }
    
    public IEnumerable<AIVisualObject> Objects => NameToElement.Values.Select(e => e.Visual).OfType<AIVisualObject>();

    public IEnumerable<AIVisualCharacter> Characters => NameToElement.Values.Select(e => e.Visual).OfType<AIVisualCharacter>();

    private string? playerName;

    /// <summary>
    /// Cached after the first lookup that finds a player. Replacing the player element later leaves
    /// the cached name unchanged; if no player is found, the lookup runs again on the next access.
    /// </summary>
    public string PlayerName => playerName ??= NameToElement
        .FirstOrDefault(c => c.Value.Story is AIStoryCharacterPlayer).Key;

    /// <summary>
    /// Indexes the dictionary directly, which throws if the cached player name has since been
    /// removed.
    /// </summary>
    public AIElement? Player => PlayerName == null ? null : NameToElement[PlayerName];


    /// <summary>
    /// The flag is passed through to subscribers, who decide whether the model should be told of
    /// the change.
    /// </summary>
    public void MarkUpdated(bool notifyAI = true)
    {
        OnUpdated?.Invoke(notifyAI);
    }

    /// <summary>
    /// Determines what the model should be doing next based on the current game state.
    /// This is used for AI messaging to guide what generation should happen next.
    /// </summary>
    public string DetermineGenerationPhase()
    {
        // 1. No story brief yet?
        if (StoryBrief == null) return "Story Generation";
        
        // 2. All characters already added from StoryBrief+CastOnlyResponse?
        if (!CastGenerated) return "Cast Generation";

        // 3. Check for characters in progress - must complete before moving on
        bool charClaimedInProgress = Characters.Any(c => c.GenerationStatus == VisualGenerationStatus.InProgress);
        // Phases are checked in order, and the first match wins. Characters still in progress
        // block object and room work even when objects are also pending.
        if (charClaimedInProgress) return "Character Generation";
        
        // 4. Check for objects in progress - must complete before moving on
        bool objClaimedInProgress = Objects.Any(o => o.GenerationStatus == VisualGenerationStatus.InProgress);
        if (objClaimedInProgress) return "Object Generation";
        
        // Also the answer once everything is complete, so this never reports a finished state.
        return "Room Generation"; // From either startup or the add element flow, it's time to do the room
    }
    
    /// <summary>
    /// Pretty prints the current game state for debugging
    /// </summary>
    public string PrettyPrint(SerializationType serializationType = SerializationType.IgnoreAll)
    {
        var output = new StringBuilder();
        output.AppendLine("====Current Game State====");
        
        output.AppendLine("Story:");
        // Requires StoryBrief to be set. Calling this during story generation throws.
        output.AppendLine(StoryBrief!.ToStringPretty(1, serializationType));

        output.AppendLine("\nElements in scene:");

        foreach (var element in NameToElement.Values)
        {
            output.AppendLine($"  {ElementTypeToString(element)}: {element.Visual.Name}");
            output.AppendLine(element.Visual.ToStringPretty(2, serializationType));
            if (element.Story != null)
            {
                output.AppendLine(element.Story.ToStringPretty(2, serializationType));
            }
        }

        output.AppendLine("\nGoal:");
        // Goal may be null here, so the outcome depends on whether ToStringPretty accepts a null
        // receiver.
        output.Append(Goal.ToStringPretty(1, serializationType));

        return output.ToString();
    }
    
    private string ElementTypeToString(AIElement element)
    {
        return element.Visual switch
        {
            AIVisualCharacter => "Character",
            AIVisualObject => "Object",
            _ => "Unknown"
        };
    }
    
    /// <summary>
    /// Gets the element with the specified name, or the default if not found.
    /// </summary>
    public AIElement GetElement(string name)
    {
        // Returns null when the name is absent; lookup ignores case while the comparer from
        // construction is still in place.
        return NameToElement.GetOrDefault(name);
    }
    
    /// <summary>
    /// Sets the element with the specified name.
    /// </summary>
    public void SetElement(string name, AIElement element)
    {
        // Ensure the element's name matches the key
        element.Name = name;
        // Overwrites any element already stored under the same key, with case ignored as in the
        // constructor's comparer.
        NameToElement[name] = element;
    }
    
    /// <summary>
    /// Gets or adds an element with the specified name. If the element doesn't exist, creates a new one.
    /// </summary>
    public AIElement GetOrAddElement(string name)
    {
        // Empty names are rejected because the name is the element's key and the model refers to
        // elements by it.
        if (!name.IsSet())
        {
            throw new Exception("Cannot add element with empty name");
        }

        // The check and the insert are two separate steps. Two threads adding the same new name
        // can each create an element, and the last write wins.
        if (NameToElement.TryGetValue(name, out var existing))
            return existing;

        var newElement = new AIElement { Name = name };
        NameToElement[name] = newElement;

        return newElement;

    }

    /// <summary>
    /// Creates context to inject into chat completions.
    /// Injected every API call to keep model aware of current state.
    /// </summary>
    public string CreateContext()
    {
        // Rebuilt from scratch on every call, so the text always reflects the latest state. Each
        // section is left out when it has nothing to show.
        var sb = new StringBuilder();
        
        sb.AppendLine("=== GAME MASTER INSTRUCTIONS ===");
        sb.AppendLine("You are running a story game for the player. Your responsibilities:");
        sb.AppendLine("- Decide the outcome of player actions based on the story and game state");
        sb.AppendLine("- Provide engaging challenges and track progress through steps");
        sb.AppendLine("- Voice characters with dialog matching their personality and the story tone");
        sb.AppendLine("- Keep the player immersed in the world, not feeling like they're 'playing a game'");
        sb.AppendLine("- Drive interactions with characters - that's where the game shines");
        sb.AppendLine("- Challenge the player appropriately, rewarding clever actions");
        sb.AppendLine("- Always respond in English only");
        sb.AppendLine("- All dialog should match the tone: " + (StoryBrief?.Tone ?? "engaging and immersive"));
        sb.AppendLine("- Call tools as needed, then call 'YieldToPlayer' to return control");
        sb.AppendLine();
        
        // Story
        sb.AppendLine("=== STORY ===");
        sb.AppendLine($"Title: {StoryBrief?.StoryTitle ?? "Unknown"}");
        if (StoryBrief?.Overview?.FullPlotContext.IsSet() == true)
            sb.AppendLine($"Plot: {StoryBrief.Overview.FullPlotContext}");
        if (Goal != null)
            sb.AppendLine($"Goal: {Goal.Title} - {Goal.Description}");
        
        sb.AppendLine();
        
        // CRITICAL: Show all characters so model knows who's in the game and can actually direct the story
        var allCharacters = NameToElement.Values.Where(e => e.IsCharacter).ToList();
        // A set removes duplicate names, so the "in scene" list shows each character once. Its
        // lookups compare case exactly, unlike the element dictionary.
        var presentCharacters = CharactersInScene?.ToHashSet() ?? new HashSet<string>();
        
        if (allCharacters.Any())
        {
            sb.AppendLine("=== CHARACTERS ===");
            if (presentCharacters.Any())
                sb.AppendLine($"Currently in scene: {string.Join(", ", presentCharacters)}");
            foreach (var element in allCharacters)
            {
                var visual = element.Visual as AIVisualCharacter;
                var story = element.Story as AIStoryCharacter;
                var isPresent = presentCharacters.Contains(element.Name);
                sb.Append($"- {element.Name}");
                if (!isPresent)
                    sb.Append(" [not in scene]");
                // The visual name is shown only when it differs from the key, so the line does not
                // repeat the same name.
                if (visual?.VisualName.IsSet() == true && visual.VisualName != element.Name)
                    sb.Append($" ({visual.VisualName})");
                if (story?.StoryRole.IsSet() == true)
                    sb.Append($": {story.StoryRole}");
                
                // For player character, always show starting items as default inventory
                if (story is AIStoryCharacterPlayer player && player.InitialItems?.Any() == true)
                {
                    sb.Append($" [Starting Items: {string.Join(", ", player.InitialItems)}]");
                }
                // For NPCs, show actual inventory if they have anything
                else if (story?.InventoryItems?.Any() == true)
                {
                    sb.Append($" [Inventory: {string.Join(", ", story.InventoryItems)}]");
                }
                
                sb.AppendLine();
            }
            sb.AppendLine();
        }
        
        // Objects (non-characters), leaving out those destroyed at runtime
        var objects = StoryElements.Where(e => !e.IsCharacter && e.Visual != null && !RuntimeDestroyedStoryObjects.Ids.Contains(e.Name)).ToList();
        if (objects.Any())
        {
            sb.AppendLine("=== OBJECTS ===");
            foreach (var element in objects)
            {
                var visual = element.Visual as AIVisualObject;
                var story = element.Story as AIStoryObject;
                
                sb.Append($"- {element.Name}");
                if (visual?.VisualName.IsSet() == true && visual.VisualName != element.Name)
                    sb.Append($" ({visual.VisualName})");
                
                // Show location/inventory info
                if (story?.InInventoryOfCharacterOrObject.IsSet() == true)
                    sb.Append($" [in {story.InInventoryOfCharacterOrObject}'s inventory]");
                else if (visual?.ParentObject.IsSet() == true)
                    sb.Append(visual.ObjectMounting.IsInsideOf() 
                        ? $" [hidden inside {visual.ParentObject}]" 
                        : $" [on {visual.ParentObject}]");
                else if (visual?.ObjectMounting.IsWallMounted() == true)
                    sb.Append($" [mounted on {visual.ObjectMounting.ToString().RemoveCamelCase().ToLower()}]");
                
                // Include description so model knows what the object is
                if (visual?.Description.IsSet() == true)
                {
                    // Descriptions are cut to 60 characters plus "..." to keep the text short; for
                    // example, a 100-character description becomes 63.
                    var desc = visual.Description.Length > 60 
                        ? visual.Description.Substring(0, 60) + "..." 
                        : visual.Description;
                    sb.Append($": {desc}");
                }
                
                // Show takeable items
                if (story?.CanBeInInventories == true)
                    sb.Append($" [item]");
                
                // Show alternate state descriptions
                if (visual?.AlternateStateDescriptions.Count > 0)
                {
                    var stateDescs = string.Join("; ", visual.AlternateStateDescriptions);
                    if (visual.IsInAlternateState)
                        sb.Append($" [state: {stateDescs}]");
                    else
                        sb.Append($" [can change to: {stateDescs}]");
                }
                
                sb.AppendLine();
            }
            sb.AppendLine();
        }
        
        // Active effects
        var activeEffects = GetActiveEffects();
        if (activeEffects.Count > 0)
        {
            sb.AppendLine("=== ACTIVE EFFECTS ===");
            foreach (var (name, effectType) in activeEffects)
            {
                sb.AppendLine($"- {name}: {effectType}");
            }
            sb.AppendLine();
        }
        
        // Active room effects
        var activeRoomEffects = GetActiveRoomEffects();
        if (activeRoomEffects.Count > 0)
        {
            sb.AppendLine("=== ACTIVE ROOM EFFECTS ===");
            foreach (var roomEffect in activeRoomEffects)
            {
                sb.AppendLine($"- {roomEffect}");
            }
            sb.AppendLine();
        }

        // Game progress/steps
        if (Steps?.Any() == true)
        {
            sb.AppendLine("=== PROGRESS ===");
            var completed = Steps.Where(s => s.Complete).ToList();
            // The three lists together cover every step. Complete takes priority, so a step that
            // is both open and complete is listed only as completed.
            var open = Steps.Where(s => s.Open && !s.Complete).ToList();
            var awaiting = Steps.Where(s => !s.Open && !s.Complete).ToList();
            
            if (open.Any())
            {
                sb.AppendLine("Open (player can do now):");
                foreach (var step in open)
                    sb.AppendLine($"  - {step.Name}: {step.Description}");
            }
            
            if (awaiting.Any())
            {
                sb.AppendLine("\nAwaiting (locked until prerequisites met):");
                foreach (var step in awaiting)
                    sb.AppendLine($"  - {step.Name}: {step.Description}");
            }
            
            if (completed.Any())
            {
                sb.AppendLine("\nCompleted:");
                foreach (var step in completed)
                {
                    sb.Append($"  - {step.Name}: {step.Description}");
                    // Show what information was learned from this step
                    if (step.NewInformationLearned.IsSet())
                    {
                        sb.Append($" [Player learned: {step.NewInformationLearned}]");
                    }
                    sb.AppendLine();
                }
            }
            sb.AppendLine();
        }

        // Clues of open steps
        var activeClues = Steps?.Where(s => s.Open && !s.Complete && s.Clue.IsSet()).ToList();
        if (activeClues != null && activeClues.Any())
        {
            sb.AppendLine("=== ACTIVE CLUES ===");
            foreach (var step in activeClues)
                sb.AppendLine($"- {step.Clue}");
        }
            
        return sb.ToString();
    }

    private static List<(string Name, VisualEffectType EffectType)> GetActiveEffects()
    {
        // When the game layer has not registered a provider, this returns an empty list and the
        // section is left out.
        return GetActiveEffectsFunc?.Invoke() ?? [];
    }

    private static List<RoomEffectType> GetActiveRoomEffects()
    {
        return GetActiveRoomEffectsFunc?.Invoke() ?? [];
    }

    /// <summary>
    /// Function provided by the game layer to get active visual effects.
    /// Returns list of (name, effectType) tuples for elements with effects.
    /// </summary>
    public static Func<List<(string Name, VisualEffectType EffectType)>>? GetActiveEffectsFunc;

    /// <summary>
    /// Function provided by the game layer to get active room-level effects.
    /// Returns list of RoomEffectType values currently active in the scene.
    /// </summary>
    public static Func<List<RoomEffectType>>? GetActiveRoomEffectsFunc;
}
#endregion

#region The Elements of the Game

/// <summary>
/// Name is both the dictionary key and this field; SetElement keeps the two in sync.
/// </summary>
public class AIElement
{
    /// <summary>
    /// The primary key for this game element.
    /// </summary>
    public string Name;
    /// <summary>
    /// Visual description for rendering. Null if hidden/not visible.
    /// </summary>
    [ExcludeFromSerialization(SerializationType.Verbose)]
    public AIVisualBase Visual;

    /// <summary>
    /// Story information (always present). For simple decorative objects, this is minimal.
    /// </summary>
    public AIStoryElementBase Story;

    /// <summary>
    /// Gets whether this element represents a character.
    /// </summary>
    public bool IsCharacter => Visual is AIVisualCharacter || Story is AIStoryCharacter;
}

/// <summary>
/// The Description texts become the model's field instructions, so wording changes here change what
/// the model produces.
/// </summary>
public class ScriptedDialogLine
{
    [Description("The character speaking this line. Use the player character's name for player lines, or 'Player' as shorthand.")]
    public PelnoRoCharacterRef Speaker = null!;
    [Description("The character being spoken to. Use the player character's name or 'Player' when speaking to the player. Leave null if not needed.")]
    [AllowEmpty]
    public PelnoRoCharacterRef? Target;
    [Description("What the character says. Must contain ONLY the spoken words - do NOT include the character's name, colons, or any attribution (e.g. 'Hello there!' not 'John: Hello there!' or 'John says: Hello'). Do NOT include stage directions, action descriptions, or non-verbal cues - neither in angle brackets like <smiles> nor asterisks like *waves*. Use the Performance field for delivery cues.")]
    public string Line;
    [Description("Animation style for how the character delivers the line. Use 'none' if no specific style needed, otherwise pick the closest match to the character's emotion.")]
    public TalkingStyle Style;
    [Description("Optional acting direction for how this line is delivered (e.g. 'whispered, fearful', 'shouting in anger', 'sad and resigned'). Keep under 100 chars. Leave empty for neutral delivery.")]
    [AllowEmpty]
    public string Performance;
}

#endregion

// =============================================================================
// AI RUN-TIME TEMP DATA
// =============================================================================

#region Instance state helpers

/// <summary>
/// IDs of story objects the player destroyed at runtime. They are permanently gone for this
/// gameplay run and are left out of the context given to the model.
/// </summary>
public static class RuntimeDestroyedStoryObjects
{
    /// <summary>
    /// Held per DualLocal, and created with an ignore-case comparer the first time it is read.
    /// </summary>
    private static readonly DualLocal<HashSet<string>> _ids = new();
    public static HashSet<string> Ids => _ids.Value ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reading Ids creates the set if needed, so Clear never fails on a missing set.
    /// </summary>
    public static void Clear() => Ids.Clear();
}

#endregion

using System.ComponentModel;

/// <summary>
/// Represents different types of game events
/// </summary>
public enum AIGameEventType
{
    /// <summary>No event. Use when no special event is needed for this step.</summary>
    [Description("No event. Use when no special event is needed for this step.")]
    None,

    /// <summary>Narration spoken by a narrator voice. Use for context, exposition, or inner thoughts that aren't shown visually. Do NOT narrate what another event already depicts - they must complement each other, not duplicate.</summary>
    [Description("Narration spoken by a narrator voice. Use for context, exposition, or inner thoughts that aren't shown visually. Do NOT narrate what another event already depicts - they must complement each other, not duplicate.")]
    Narration,

    /// <summary>A character physically enters the room by passing THROUGH the EntranceObject — they spawn just outside it and walk in through that opening. Set Target to the character. Set EntranceObject to the wall opening they come through (a door, window, curtain, fireplace, or wall decoration). Write Description to depict them coming through that opening into the room — NOT walking up to it, standing behind it, or using it as a vantage point to look through. So only pick an object a person could actually pass through. If omitted the system picks a door, but rooms without doors will place the character in the middle of the room — so always set it when you can.</summary>
    [Description("A character physically enters the room by passing THROUGH the EntranceObject — they spawn just outside it and walk in through that opening. Set Target to the character. Set EntranceObject to the wall opening they come through (a door, window, curtain, fireplace, or wall decoration). Write Description to depict them coming through that opening into the room — NOT walking up to it, standing behind it, or using it as a vantage point to look through. So only pick an object a person could actually pass through. If omitted the system picks a door, but rooms without doors will place the character in the middle of the room — so always set it when you can. Every CharacterEntrance must be followed up with some kind of action by then, talking to another character in the room typically. You can also do other events too like narration or object interaction, etc.")]
    CharacterEntrance,

    /// <summary>A character exits the scene by walking to the door and leaving. Use when a character departs mid-game.</summary>
    [Description("A character exits the scene by walking to the door and leaving. Use when a character departs mid-game.")]
    CharacterExit,

    /// <summary>A character dies. Use for dramatic death scenes. The dying character (Target) may be the player, for a fatal ending where the player meets their end -- only on a final/ending step that nothing follows.</summary>
    [Description("A character dies. Use for dramatic death scenes. The dying character (Target) may be the player, for a fatal ending where the player meets their end -- only on a final/ending step that nothing follows.")]
    CharacterDeath,

    /// <summary>A scripted conversation between characters. The initiator approaches the target and dialog lines are played in order. Do NOT use if the step has a cutscene - the cutscene already presents the dialog visually.</summary>
    [Description("A scripted conversation between characters. The initiator approaches the target and dialog lines are played in order. Do NOT use if the step has a cutscene - the cutscene already presents the dialog visually.")]
    ScriptedConversation,

    /// <summary>A cutscene showing key story moments in comic-book panel style. Reserve for rare, climactic turning points — a major betrayal, a final confrontation, a dramatic death. Most steps should not have a cutscene. Prefer Narration or ScriptedConversation for ordinary dramatic beats.</summary>
    [Description("A cutscene showing key story moments in comic-book panel style. Reserve for rare, climactic turning points — a major betrayal, a final confrontation, a dramatic death. Most steps should not have a cutscene. Prefer Narration or ScriptedConversation for ordinary dramatic beats.")]
    Cutscene,

    /// <summary>A character speaks their thoughts aloud to themselves. Use for introspective moments, player character inner monologue, or dramatic asides.</summary>
    [Description("A character speaks their thoughts aloud to themselves. Use for introspective moments, player character inner monologue, or dramatic asides.")]
    Soliloquy,

    /// <summary>One character performs a physical action on another: the performer approaches the receiver and a paired animation plays. Covers social and aggressive beats (slap, hug, kiss, handshake, punch, etc.) and lethal attacks (the Kill interaction, which replaces the old separate murder event). Set Target to the performer, SecondaryTarget to the receiver, and InteractionType to the action.</summary>
    [Description("One character performs a physical action on another: the performer approaches the receiver and a paired animation plays. Covers social and aggressive beats (slap, hug, kiss, handshake, punch, etc.) and lethal attacks (the Kill interaction, which replaces the old separate murder event). Set Target to the performer, SecondaryTarget to the receiver, and InteractionType to the action.")]
    CharacterInteraction,

    /// <summary>Apply a visual effect to an object or character. Set Target to the object/character name and EffectType to the desired visual effect. Use OnStepCompleted when the effect results from the player's action, OnStepAvailable if the effect should already be present. Only add to objects and characters where it makes sense. For effects that should only play for a short time (sparks, electricity), set EffectDurationSeconds instead of using RemoveEffect.</summary>
    [Description("Apply a visual effect to an object or character. Set Target to the object/character name and EffectType to the desired visual effect. Use OnStepCompleted when the effect results from the player's action, OnStepAvailable if the effect should already be present. Only add to objects and characters where it makes sense. For effects that should only play for a short time (sparks, electricity), set EffectDurationSeconds instead of using RemoveEffect.")]
    ApplyEffect,

    /// <summary>Remove a previously applied visual effect from an object or character. Set Target to the object/character name and EffectType to the effect to remove.</summary>
    [Description("Remove a previously applied visual effect from an object or character. Set Target to the object/character name and EffectType to the effect to remove.")]
    RemoveEffect,

    /// <summary>Apply a room-wide environmental effect (flood, blackout, party lights). Set RoomEffectType to the desired effect. Use OnStepCompleted when the effect results from the player's action, OnStepAvailable if the effect should already be present.</summary>
    [Description("Apply a room-wide environmental effect (flood, blackout, party lights). Set RoomEffectType to the desired effect. Use OnStepCompleted when the effect results from the player's action, OnStepAvailable if the effect should already be present.")]
    ApplyRoomEffect,

    /// <summary>Remove a room-wide environmental effect. Set RoomEffectType to the effect to remove.</summary>
    [Description("Remove a room-wide environmental effect. Set RoomEffectType to the effect to remove.")]
    RemoveRoomEffect,

    /// <summary>A character performs an action on an object (e.g., operating equipment, tampering with evidence, activating a device). The character approaches the object and plays a working animation. Target is the character's name (not an object), TargetObject is the object being acted on.</summary>
    [Description("A character performs an action on an object (e.g., operating equipment, tampering with evidence, activating a device). The character approaches the object and plays a working animation. Target is the character's name (not an object), TargetObject is the object being acted on.")]
    ObjectInteraction,

    /// <summary>Change an object's visual state permanently (e.g., destroyed, opened, bloomed, lit up, broken, unlocked). Set Target to the object name and StateDescription to describe what the target object looks like after the change. The game generates an alternate 3D mesh that replaces the original.</summary>
    [Description("Change an object's visual state permanently (e.g., destroyed, opened, bloomed, lit up, broken, unlocked). Set Target to the object name and StateDescription to describe what the target object looks like after the change. The game generates an alternate 3D mesh that replaces the original.")]
    ChangeObjectState,

    /// <summary>Permanently remove a story object or inventory item from play. Set Target to the object/item ID and EffectType to the visual particle (Fire, Explosion, Smoke, Sparks, Electricity — same as ApplyEffect). The effect plays at the object's position when it is still in the room (visible) and is removed after a few seconds; if the item is only in the player inventory, it is removed silently with no effect. After this event, the target must not appear in later steps or events — use ChangeObjectState instead if the prop should remain visible in an altered form.</summary>
    [Description("Permanently remove a story object or inventory item from play. Set Target to the object/item ID and EffectType to the visual particle (Fire, Explosion, Smoke, Sparks, Electricity — same as ApplyEffect). The effect plays at the object's position when it is still in the room (visible) and is removed after a few seconds; if the item is only in the player inventory, it is removed silently with no effect. After this event, the target must not appear in later steps or events — use ChangeObjectState instead if the prop should remain visible in an altered form.")]
    DestroyObject,

    /// <summary>Set by the game itself, never generated: a disguised or hidden character is revealed, and the name it went by leaves the scene.</summary>
    [Description("Set by the game itself. Never generate this event.")]
    CharacterReveal,

    /// <summary>Set by the game itself, never generated: a character is taken out of the scene without walking out.</summary>
    [Description("Set by the game itself. Never generate this event.")]
    CharacterRemoval,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    StoryTeller,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    GenerateScript,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    Navigation,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    MovingObject,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    KillObject,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    Dialog,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    SimpleDialog,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    BotTasksInteraction,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    ResultNotification,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    Exception,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    NavigateToScene,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    StopSpawnEnemies,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    SpawnEnemies,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    DialogReroll,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    MoveCharacter,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    ShowCharacter,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    HideCharacter,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    CharacterInteract,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    CharacterDialog,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    NarrationPopup,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    NarratorSpeech,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    AnimateCharacter,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    FadeCharacter,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    SpawnParticle,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    FadeRoom,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    FlashPuzzlePieces,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    INFORM,

    [Description("An event kind of games made before the current set. Never generate this event.")]
    GameOver
}

/// <summary>
/// Shared word, item, furnishing, and character limits referenced in AI prompts.
/// </summary>
public static class AILimits
{
    /// <summary>Standard word limit for prompts that allow ~200 words</summary>
    public const string WordLimit = "200";
    
    /// <summary>Short word limit for prompts that allow ~100 words</summary>
    public const string WordLimitShort = "100";
    
    /// <summary>Word limit for companion-facing dialog and descriptions</summary>
    public const string CompanionWords = "65";
    
    /// <summary>Maximum characters allowed in a scene</summary>
    public const string MaxCharacters = "4";
    
    /// <summary>Maximum inventory items allowed in a scene</summary>
    public const string MaxItems = "15";
    
    /// <summary>Maximum furnishings/props allowed in a scene</summary>
    public const string MaxFurnishings = "15";
    
    /// <summary>Standard brevity enforcement suffix</summary>
    public const string BrevityRule = " HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.";
}

/// <summary>
/// All valid event names as a comma-separated string (for error messages and validation)
/// </summary>
public static class AIGameEventTypeUtils
{
    /// <summary>
    /// All valid game event names as a comma-separated string (for error messages and validation)
    /// </summary>
    public const string AllGameEvents = "Narration, CharacterEntrance, CharacterExit, CharacterDeath, ScriptedConversation, Cutscene, Soliloquy, CharacterInteraction, ApplyEffect, RemoveEffect, ApplyRoomEffect, RemoveRoomEffect, ObjectInteraction, ChangeObjectState, DestroyObject";
    
    /// <summary>
    /// All valid visual effect types as a comma-separated string
    /// </summary>
    public const string AllVisualEffects = "Fire, Explosion, Smoke, Sparks, Electricity";
    
    /// <summary>
    /// All valid room-wide effect types as a comma-separated string
    /// </summary>
    public const string AllRoomEffects = "Flood, PowerBlackout, PartyLights";
    
        /// <summary>
        /// All valid character interaction types as a comma-separated string
        /// </summary>
        public const string AllCharacterInteractions = "Slap, Hug, Kiss, Handshake, HighFive, FistBump, Push, Punch, PatOnBack, Comfort, Kill";
}

    /// <summary>
    /// Represents the timing of when an event should be triggered.
    /// </summary>
    public enum AIEventTiming
    {
        /// <summary>Event triggers when the step becomes available (before the player performs the action). Use for entrances when the step targets that character.</summary>
        [Description("Event triggers when the step becomes available (before the player performs the action). Use for entrances when the step targets that character.")]
        OnStepAvailable,
        /// <summary>Event triggers after the step is completed (after the player performs the action). Default for most events.</summary>
        [Description("Event triggers after the step is completed (after the player performs the action). Default for most events.")]
        OnStepCompleted,
        /// <summary>Event triggers at once, outside the step flow; not for story steps (direct interactions only).</summary>
        [Description("Event triggers at once, outside the step flow; not for story steps (direct interactions only).")]
        Immediate
    }

/// <summary>
/// Represents the type of log message for filtering.
/// </summary>
public enum AILogType
{
    /// <summary>
    /// Categories for filtering log output. Each member's integer value comes from its position, so
    /// append new members at the end rather than reordering if these values are ever stored or
    /// compared as numbers.
    /// </summary>
    General,
    /// <summary>
    /// Story generation output. StoryError below keeps failures separate so they can be filtered
    /// without the normal story traffic.
    /// </summary>
    Story,
    /// <summary>
    /// Failures in story generation, split from Story so errors can be shown on their own.
    /// </summary>
    StoryError,
    Visual,
    Cutscene,
    /// <summary>
    /// Gameplay-side messages, kept apart from the story and visual categories.
    /// </summary>
    Gameplay,
    Companion,
    /// <summary>
    /// Reserved for test runs so their output can be filtered out of normal logs.
    /// </summary>
    Test,
    Debug,
    DebugSimple,
    Trace,
    Info,
    Warning,
    Error,
    Normal,
    Low,
    All,
    Reasoning,
    Request,
    Prompt,
    AI,
    AIFunctionResponse,
    Utility,
    Progress,
    Objects,
    ObjectCleaner,
    Character,
    NPCRelated,
    Image,
    SpriteGeneration,
    Creative,
    GameGeneration,
    GameMaker,
    GameEvent,
    Event,
    PlayerSpokenMessage
}

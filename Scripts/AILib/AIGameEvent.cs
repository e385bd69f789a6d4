/*
 * Represents one scripted story event and checks that it is complete before use. Validate is the
 * entry point. It rejects an untyped event, clears the fields the event type does not use, then
 * checks that type's required fields and fills defaults for unset interaction choices.
 * ShouldValidateProperty and UsesTarget apply the same per-type rules as the clearing step, so
 * property validation skips references that the type ignores. EnumerateReferencedEntityIds reports
 * whichever references remain set, so calling it after Validate gives only the ids the event type
 * actually uses.
 */
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using LanriNia;

namespace AILib;

public class AIGameEvent : IValidated
{
    [Description("The type of event to trigger.")]
    public AIGameEventType EventType;

    /// <summary>
    /// What this reference means depends on EventType. It is nulled and skipped in property
    /// validation for Narration, ApplyRoomEffect and RemoveRoomEffect, and required by every type
    /// that Validate checks for it.
    /// </summary>
    [Description("The character who initiates this event (enters, exits, dies, speaks soliloquy, or starts the conversation). For ObjectInteraction, this is the character who performs the action (not the object). For Cutscene, this can be empty. For ApplyEffect/RemoveEffect, this is the object or character to apply the effect to. Leave null if not needed.")]
    [AllowEmpty]
    public PelnoRoObjRef Target;

    [Description("For ScriptedConversation: the character being approached (if empty, approaches the player). For CharacterInteraction: the receiver the performer acts on. Leave null if not needed.")]
    [AllowEmpty]
    public PelnoRoCharacterRef SecondaryTarget;

    [Description("A brief description of how this event should play out (e.g., 'bursts through the door angrily' or 'collapses after being poisoned'). For Cutscene, describes the scene to depict.")]
    [AllowEmpty]
    public string Description;

    /// <summary>
    /// This is nullable so Validate can tell an unset choice from a chosen one. Only an unset value
    /// becomes Handshake, and ClearIrrelevantFields nulls it for any type other than
    /// CharacterInteraction.
    /// </summary>
    [Description("For CharacterInteraction: the physical action the performer (Target) performs on the receiver (SecondaryTarget). Required for CharacterInteraction; defaults to Handshake if omitted.")]
    [AllowEmpty]
    public CharacterInteractionType? InteractionType;

    /// <summary>
    /// ValidateCharacterEventTiming reads this on CharacterEntrance events. An entrance marked
    /// OnStepCompleted on the same step whose verb targets that character is reported as an error.
    /// </summary>
    [Description("When the event should trigger. Use OnStepAvailable if this step targets the character (so they're present for the interaction). Use OnStepCompleted for events that happen as a result of the action.")]
    public AIEventTiming Timing;

    [Description("Dialog lines for ScriptedConversation events (the whole conversation). For a CharacterInteraction, these are the lines spoken BEFORE the physical action — the lead-in (e.g. a threat or accusation that builds into the slap). Leave empty for none.")]
    [AllowEmpty]
    public List<ScriptedDialogLine> DialogLines;

    /// <summary>
    /// ClearIrrelevantFields nulls this for any type other than CharacterInteraction, so for other
    /// types AllDialogLines yields only DialogLines.
    /// </summary>
    [Description("For CharacterInteraction only: lines spoken AFTER the physical action — the reaction or aftermath (e.g. the receiver recoiling, a parting threat). Independent of DialogLines: set the before lines, the after lines, both, or neither — but prefer BOTH, since most interactions read best with a lead-in and a reaction. Leave empty for none.")]
    [AllowEmpty]
    public List<ScriptedDialogLine> AfterDialogLines;

    [Description("For Soliloquy: the thought or line the character says to themselves. Must contain ONLY the spoken words. Do NOT include stage directions, action descriptions, or non-verbal cues - neither in angle brackets like <sighs> nor asterisks like *whispers*. Use SoliloquyPerformance for delivery cues.")]
    [AllowEmpty]
    public string SoliloquyLine;

    [Description("For Soliloquy: the talking style for delivery.")]
    [AllowEmpty]
    public TalkingStyle SoliloquyStyle;

    [Description("For Soliloquy: optional acting direction for how the line is delivered (e.g. 'whispered, fearful', 'sad and resigned'). Keep under 100 chars. Leave empty for neutral delivery.")]
    [AllowEmpty]
    public string SoliloquyPerformance;

    [Description("For Narration: the text spoken by the narrator. Must contain ONLY the spoken words. Do NOT include stage directions, action descriptions, or non-verbal cues - neither in angle brackets like <ominously> nor asterisks like *pauses*.")]
    [AllowEmpty]
    public string NarrationText;

    /// <summary>
    /// This is excluded from every serialization type. For Validate, a Cutscene with no Description
    /// still passes when this is non-null, while UltraCutsceneData alone does not satisfy that
    /// check.
    /// </summary>
    [Description("For Cutscene: pre-generated cutscene description with panels. If null during playback, will be generated from Description.")]
    [AllowEmpty]
    [ExcludeFromSerialization(SerializationType.All)]
    public CutsceneDescription? CutsceneData;

    [Description("For Cutscene: pre-generated ultra cutscene description with video clips. Used for premium video cutscenes.")]
    [AllowEmpty]
    [ExcludeFromSerialization(SerializationType.All)]
    public UltraCutsceneDescription? UltraCutsceneData;

    [Description("For CharacterEntrance: the wall opening the character physically passes THROUGH to enter the room (door, window, curtain, fireplace, or wall decoration). The character spawns just outside this object and walks in through it, so it must be something a person can actually come through — not a spot to walk up to, stand behind, or look through from outside. Set this whenever possible — rooms without doors will place the character awkwardly if omitted.")]
    [AllowEmpty]
    public PelnoRoObjRef? EntranceObject;

    [Description("For ApplyEffect/RemoveEffect: the visual effect type (required, not None). For DestroyObject: which existing visual effect prefab to play at the object's position when destroyed in the room (required, not None).")]
    [AllowEmpty]
    public VisualEffectType EffectType;

    [Description("For ApplyEffect only: if greater than 0, the effect is removed automatically after this many seconds. 0 = keep until RemoveEffect.")]
    [AllowEmpty]
    public float EffectDurationSeconds;

    [Description("For ApplyRoomEffect/RemoveRoomEffect: the room effect type. Only used when EventType is ApplyRoomEffect or RemoveRoomEffect — ignored on all other event types. Leave as None unless EventType is ApplyRoomEffect or RemoveRoomEffect.")]
    [AllowEmpty]
    public RoomEffectType RoomEffectType;

    [Description("For ObjectInteraction: the non-character object being acted on (e.g., a control panel, safe, device). Required for ObjectInteraction. Leave null if not needed.")]
    [AllowEmpty]
    public PelnoRoObjRef? TargetObject;

    /// <summary>
    /// This is nullable so Validate can fill InspectItem only when no animation was chosen.
    /// </summary>
    [Description("For ObjectInteraction: animation while interacting with the object. Omit, JSON null, or the string null if unsure — validation defaults to InspectItem.")]
    [AllowEmpty]
    public InteractAnimation? InteractAnim;

    [Description("For ObjectInteraction: a short line the character says aloud to themselves WHILE the interact animation plays. Make it fit the action: a muttered observation while inspecting or using a device, a count or grunt of effort while exercising or digging, a whispered incantation while casting a spell, a snatch of song while singing, one side of the call while on the phone, a toast or satisfied sigh while drinking, a murmured prayer while bowing, encouraging words to a plant while planting. One short sentence — it has to land inside a ~3s animation. Must contain ONLY the spoken words: no names, no stage directions in <> or **. Leave empty for a silent interaction.")]
    [AllowEmpty]
    public string InteractLine;

    [Description("For ObjectInteraction: the talking style for the InteractLine delivery.")]
    [AllowEmpty]
    public TalkingStyle InteractLineStyle;

    [Description("For ObjectInteraction: optional acting direction for the InteractLine (e.g. 'straining', 'reverent whisper', 'cheerful'). Keep under 100 chars. Leave empty for neutral delivery.")]
    [AllowEmpty]
    public string InteractLinePerformance;

    [Description("For ChangeObjectState: describes what the target object looks like in its new state. The description must be about the target object itself, not something else. Examples: 'shattered into pieces with broken glass scattered around', 'opened wide with glowing contents visible inside'.")]
    [AllowEmpty]
    public string StateDescription;

    [Description("If set, this event only triggers when the specified branch was chosen. Leave empty to always trigger. Specified by name of the branch.")]
    [AllowEmpty]
    [TreatAsID]
    public string RequiresBranch;

    /// <summary>
    /// Yields lazily, in the order Target, SecondaryTarget, EntranceObject, TargetObject, and skips
    /// any that are not set. For example, a validated CharacterInteraction with both characters set
    /// yields two ids, and EntranceObject and TargetObject have already been nulled.
    /// </summary>
    public IEnumerable<string> EnumerateReferencedEntityIds()
    {
        if (Target.IsSet()) yield return Target.GetValue();
        if (SecondaryTarget.IsSet()) yield return SecondaryTarget.GetValue();
        if (EntranceObject.IsSet()) yield return EntranceObject.GetValue();
        if (TargetObject.IsSet()) yield return TargetObject.GetValue();
    }

    /// <summary>
    /// Combined dialog lines across both the before and after lists.
    /// </summary>
    public IEnumerable<ScriptedDialogLine> AllDialogLines =>
        (DialogLines ?? Enumerable.Empty<ScriptedDialogLine>())
        .Concat(AfterDialogLines ?? Enumerable.Empty<ScriptedDialogLine>());

    /// <summary>
    /// Returns null on success, or the first failure found as a message. It also changes the event:
    /// irrelevant fields are cleared, defaults are filled, and an effect event may be turned into
    /// None.
    /// </summary>
    public string? Validate()
    {
        // This check runs before any field is touched, so an untyped event is rejected unchanged.
        if (EventType == AIGameEventType.None)
            return "EventType cannot be None";

        // Clearing runs before the per-type checks. It only nulls fields that the current type
        // never requires, so the checks below see the same required fields either way, and stale
        // references from another type are gone before the event is stored.
        ClearIrrelevantFields();

        switch (EventType)
        {
            case AIGameEventType.Narration:
                if (!NarrationText.IsSet())
                    return "Narration event requires NarrationText";
                break;

            case AIGameEventType.Soliloquy:
                if (!SoliloquyLine.IsSet())
                    return "Soliloquy event requires SoliloquyLine";
                break;

            case AIGameEventType.ScriptedConversation:
                if (!Target.IsSet())
                    return "ScriptedConversation event requires Target";
                // A null list and an empty list both fail, so a conversation always has at least
                // one line.
                if (DialogLines == null || DialogLines.Count == 0)
                    return "ScriptedConversation event requires DialogLines";
                break;

            case AIGameEventType.Cutscene:
                // Either text to build the scene from or pre-built CutsceneData satisfies this
                // check.
                if (!Description.IsSet() && CutsceneData == null)
                    return "Cutscene event requires Description";
                break;

            case AIGameEventType.CharacterEntrance:
            case AIGameEventType.CharacterExit:
            case AIGameEventType.CharacterDeath:
                // The three lifecycle types share one check, and the message names the type, for
                // example "CharacterExit event requires Target".
                if (!Target.IsSet())
                    return $"{EventType} event requires Target";
                break;

            case AIGameEventType.CharacterInteraction:
                if (!Target.IsSet())
                    return "CharacterInteraction event requires Target (the performer)";
                if (!SecondaryTarget.IsSet())
                    return "CharacterInteraction event requires SecondaryTarget (the receiver)";
                // An explicitly chosen interaction type, such as Kill, is kept. Only null becomes
                // Handshake.
                InteractionType ??= CharacterInteractionType.Handshake;
                break;

            case AIGameEventType.ApplyEffect:
            case AIGameEventType.RemoveEffect:
                if (!Target.IsSet())
                    return $"{EventType} event requires Target";
                // A missing effect type is not reported as an error here. The event becomes None
                // and Validate returns success, unlike DestroyObject below, where a missing effect
                // type is an error.
                if (EffectType == VisualEffectType.None)
                {
                    EventType = AIGameEventType.None;
                    return null;
                }
                break;

            case AIGameEventType.ObjectInteraction:
                if (!Target.IsSet())
                    return "ObjectInteraction event requires Target (the character)";
                if (!TargetObject.IsSet())
                    return "ObjectInteraction event requires TargetObject";
                // Fills the default only when no animation was given, so a chosen animation is
                // kept.
                InteractAnim ??= InteractAnimation.InspectItem;
                break;

            case AIGameEventType.ChangeObjectState:
                if (!Target.IsSet())
                    return "ChangeObjectState event requires Target (the object to change)";
                if (!StateDescription.IsSet())
                    return "ChangeObjectState event requires StateDescription";
                break;

            case AIGameEventType.DestroyObject:
                if (!Target.IsSet())
                    return "DestroyObject event requires Target (object or item ID)";
                // DestroyObject needs an effect to play where the object was, so None is rejected
                // here.
                if (EffectType == VisualEffectType.None)
                    return "DestroyObject event requires EffectType (visual effect to play in room)";
                // If there is no current game, or no element matches the id, the null-conditionals
                // make the character check pass and the destroy is accepted.
                var destroyTargetEntity = AIGameDefinition.CurrentGame?.GetElement(Target.GetValue());
                if (destroyTargetEntity?.IsCharacter == true)
                    return "DestroyObject cannot target a character";
                break;
        }

        return null;
    }

    /// <summary>
    /// Tells property validation whether to check a property for the current EventType. The rules
    /// match ClearIrrelevantFields, so a reference that would be nulled is not validated. For
    /// example, Narration with "Target" returns false, and any property not listed returns true.
    /// </summary>
    public bool ShouldValidateProperty(string propertyName)
    {
        return propertyName switch
        {
            // Target is used by most event types but not Narration or ApplyRoomEffect/RemoveRoomEffect
            nameof(Target) => UsesTarget(),
            nameof(SecondaryTarget) => EventType == AIGameEventType.ScriptedConversation || EventType == AIGameEventType.CharacterInteraction,
            nameof(EntranceObject) => EventType == AIGameEventType.CharacterEntrance,
            nameof(TargetObject) => EventType == AIGameEventType.ObjectInteraction,
            _ => true,
        };
    }

    /// <summary>
    /// Whether this event type uses the Target field.
    /// </summary>
    private bool UsesTarget()
    {
        // Every type outside the three listed, including None, counts as using Target.
        return EventType switch
        {
            AIGameEventType.Narration => false,
            AIGameEventType.ApplyRoomEffect => false,
            AIGameEventType.RemoveRoomEffect => false,
            _ => true,
        };
    }

    /// <summary>
    /// Clears fields that are not relevant for the current event type so stale data
    /// from a previous event type doesn't leak into the saved game.
    /// </summary>
    private void ClearIrrelevantFields()
    {
        // This shares UsesTarget with ShouldValidateProperty, so clearing and validation agree on
        // which types keep Target.
        if (!UsesTarget())
            Target = null;

        // SecondaryTarget is the approached character for ScriptedConversation and the receiver
        // for CharacterInteraction. No other type keeps it.
        if (EventType != AIGameEventType.ScriptedConversation && EventType != AIGameEventType.CharacterInteraction)
            SecondaryTarget = null;

        // Clearing this keeps a Handshake or Kill choice from another type from surviving. The
        // murder tracking in CollectCharacterEvents looks only at CharacterInteraction events with
        // InteractionType Kill.
        if (EventType != AIGameEventType.CharacterInteraction)
            InteractionType = null;

        if (EventType != AIGameEventType.CharacterInteraction)
            AfterDialogLines = null;

        // For example, an event changed from CharacterEntrance to CharacterExit loses its
        // EntranceObject here, so EnumerateReferencedEntityIds no longer reports it.
        if (EventType != AIGameEventType.CharacterEntrance)
            EntranceObject = null;

        // The three object-interaction fields are cleared together when the type is anything but
        // ObjectInteraction. For example, an ObjectInteraction retyped as Narration loses
        // TargetObject, InteractLine and InteractLinePerformance here, and Target above.
        if (EventType != AIGameEventType.ObjectInteraction)
        {
            TargetObject = null;
            InteractLine = null;
            InteractLinePerformance = null;
        }
    }
}

/*
 * Describes one character or NPC for generation: appearance text, height, animation style, gender,
 * voice and the object it starts near. An optional light is kept out of AI and
 * internal-persistence serialization. Fixed properties report a count of one, no multiple copies
 * and no rotation adjustment, and the display category is a constant label.
 */
using AILib;
using PelnoRo;
using System.ComponentModel;

/// <summary>
/// Visual properties for a character/NPC.
/// </summary>
public class AIVisualCharacter : AIVisualBase
{
    [Description("A detailed visual description of this single character's intrinsic appearance, clothing, and physical traits. This will be used to generate the character's image and 3D model. Describe exactly one individual - never a group, pair, or collection of characters. Only describe the character itself (face, body, hair/fur, clothing, accessories, materials, colors). Do not include pose, action, emotion, camera framing, nearby objects, room placement, or any background/scene details. If based on a real person, include their name. Keep to 2-3 sentences.")]
    public string VisualDescription;

    [Description("The approximate height of the character in meters.")]
    public float Height { get; set; }

    [Description("The character's overall physical animation style, governing how they walk and perform physical interactions (slaps, hugs, handshakes, etc.). Male and Female are the standard human styles. Use the others when the character's demeanor or condition clearly calls for it: MaleConfident/FemaleConfident for cocky, regal, or self-assured characters; Scared for timid, anxious, or fearful characters; Drunk for inebriated or unsteady characters; Old for frail/elderly characters; Young for children or spry youthful characters.")]
    public AnimationStyle AnimationStyle { get; set; }

    [Description("The character's gender. Use Male or Female for human/humanoid characters. Use Undefined for non-human or genderless creatures (robots, monsters, aliens, abstract beings).")]
    public Gender Gender { get; set; }

    [Description("The character's voice. Description should include: age, tone, accent, region, time period, and unique vocal traits. Gender is set separately via the Gender field and will be applied automatically. For non-human characters (orcs, monsters, aliens, robots, etc.) push the voice to extremes with inhuman qualities that make the voice unmistakably non-human. Do not use child or teenage descriptions as they are forbidden.")]
    public DreamVoice Voice = new DreamVoice();

    [Description("The name of the object the character is standing near in the room. For the player with StartsInRoom=true, this determines their starting position (e.g., near a desk, window, or other relevant object). If not set, player defaults to starting near the door.")]
    [AllowEmpty]
    [TreatAsID]
    public string StandingNearObject;

    [Description("Visual properties and lighting for the character.  Set to null if there is no light source.")]
    [AllowEmpty]
    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public LightData LightData;

    // Characters always have a count of 1
    public int CountInRoom => 1;

    // Characters are always unique - cannot have multiple copies
    public bool SupportsMultipleCopies => false;

    // We generate 3D characters, so no rotation adjustment needed
    public bool NeedsRotationAdjustment => false;

    /// <summary>
    /// Returns the same label for every character, unlike AIVisualObject, which derives its
    /// category text from its ObjectType.
    /// </summary>
    public override string DisplayCategory() => "Character";

}

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LanriNia;

namespace AILib;

public abstract class AIVerb
{
	/// <summary>
	/// Takes the class name with "Verb" removed; "PickUpVerb" gives "PickUp". CustomVerb overrides
	/// this to show its own action name.
	/// </summary>
	public virtual string VerbName => GetType().Name.Replace("Verb","");

	/// <summary>
	/// ALL objects that this verb references, whether they are required or optional.
	/// </summary>
	public IEnumerable<string> AllItemsReferenced => ObjectsRequired.Select(r => r.Name).Concat(ProvidesItems);
	public virtual IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired => [];
	public virtual IEnumerable<string>ProvidesItems => [];
	public virtual IEnumerable<string>ConsumesItems => [];
	public virtual bool ItemsMustMatch => true;
	public virtual bool Matches(AIVerb other)
	{
		// Verbs of different concrete types never match, except where GiveVerb and UseOnTargetVerb
		// add their cross-type check after this base call fails.
		if (GetType() != other.GetType())
			return false;

		if (this is ITargetedVerb targeted && other is ITargetedVerb otherTargeted)
		{
			if (targeted.Target != otherTargeted.Target) return false;
		}

		if (this is ICharacterTargetVerb charTargeted && other is ICharacterTargetVerb otherCharTargeted)
		{
			if (charTargeted.Character != otherCharTargeted.Character) return false;
		}

		// Item lists are compared in order, so the same items listed in a different order do not
		// match. A verb that references no items skips this check entirely.
		if(ItemsMustMatch) //custom verbs require exact item match, we can match on name if we want
		{
			// Only this verb's item list gates the check: if this verb has no items it matches an
			// otherwise equal verb that has some, but not the reverse.
			if (AllItemsReferenced.Any() && AllItemsReferenced.SequenceEqual(other.AllItemsReferenced) == false)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Based on the verb type in use, get the target.
	/// </summary>
	public string? GetTarget()
	{
		return (this as ITargetedVerb)?.Target;
	}
	public PelnoRoCharacterRef? GetCharacter()
	{
		return (this as ICharacterTargetVerb)?.Character;
	}
}

[Description("A verb for the player talking to a character (objects cannot speak).")]
public class TalkToVerb : AIVerb, ICharacterTargetVerb, IValidated
{
	public enum ConversationTypeNeeded
	{
		// === Cooperative / Trust-Building ===
		Persuade,        // Move someone toward a desired outcome via reasoning and emotion
		Convince,        // Change someone's belief or mind through argument
		Reason,          // Share logic without emotional pressure, appeal to facts
		Argue,           // Present and defend a position against opposition
		Debate,          // Formal exchange of competing viewpoints
		Appeal,          // Ask someone to consider something based on shared values
		Advocate,        // Speak on behalf of someone else's interests
		Negotiate,       // Exchange something to reach mutual agreement
		Bargain,         // Quick back-and-forth over terms or terms of trade
		Compromise,      // Meet in the middle, give ground to reach resolution
		Mediate,         // Resolve conflict between two parties who disagree
		Reframe,         // Recast how someone sees a situation rather than what they see

		// === Emotionally Resonant / Charming ===
		Flatter,         // Insincere excessive praise, toadying
		Compliment,      // Sincere praise, lift someone's mood toward you
		Charm,			 // Make someone like you through warmth and personality
		Woo,			 // Slow, deliberate charm to win someone's affection
		ButterUp,        // Enthusiastic light flattery, makes someone feel special
		Endear,          // Make someone genuinely fond of you over time
		Seduce,          // Use charm and charisma for romantic or sexual persuasion
		Befriend,        // Build genuine friendship, shared moments and honesty
		Reassure,        // Comfort someone's anxiety, promise safety or support
		Validate,        // Confirm someone's feelings, ideas, or experiences as real

		// === Manipulative / Deceptive ===
		Deceive,         // Mislead someone about facts or intent for personal gain
		Lie,			 // Version of deceive
		Mislead,         // Imply or suggest untrue things without stating them outright
		Gaslight,        // Undermine someone's perception of reality
		Con,             // Use trust to extract money or advantage through deceit
		Bluff,           // Misrepresent strength or confidence to deter or bluff opponent
		Obfuscate,       // Deliberately confuse or overcomplicate to hide the truth
		Spin,            // Put a positive or self-serving interpretation on facts
		Withhold,        // Strategically omit relevant information
		HalfTruth,       // Use technically accurate but misleading statements

		// === Coercive / Authoritarian ===
		Intimidate,      // Make someone fearful through power, threat, or menace
		Threaten,        // Warn of punishment or consequences if they don't comply
		Coerce,          // Force compliance through pressure rather than argument
		Bully,           // Repeated harassment to make someone submit or comply
		StrongArm,       // Use physical size, presence, or force to dominate a moment
		Blackmail,       // Threaten to reveal damaging secrets or information
		Pressure,        // Apply sustained social or authority-based pressure
		Ultimatum,       // Present a non-negotiable deadline or all-or-nothing choice
		Command,         // Give a direct, unquestionable instruction
		Order,			 // direct command
		Decree,          // Make an official proclamation, the words carry the force
		InvokeAuthority, // Use a role or position (officer, security, authority) as leverage
		CiteLaw,         // Reference a rule or law to back a position
		Enforce,         // Require compliance with a rule already established
		Officialize,     // Give a verbal action the weight of an official record
		Sanction,        // Authorize or legitimize something using official authority

		// === Cooperative / Negotiation ===
		Empathize,       // Show you understand how someone feels
		Listen,          // Reflect back what someone said to confirm understanding
		Confide,         // Share your own vulnerability or concern to build trust
		Console,         // Comfort someone who is distressed or overwhelmed
		Support,         // Speak up for or defend someone
		Encourage,       // Build someone's confidence in a goal or decision
		Relate,          // Connect through shared experience or common ground
		ShareVulnerability, // Reveal something personal to deepen connection

		// === Adversarial / Diagnostic ===
		Question,        // Ask direct questions to gather information
		Probe,           // Ask persistent follow-up questions to dig deeper
		Interrogate,     // Aggressive, high-pressure questioning
		CrossExamine,    // Challenge someone's story for holes or inconsistencies
		Investigate,     // Actively seek facts or truth from a source
		Clarify,         // Ask for precision or detail to resolve confusion
		FactCheck,       // Verify information against known truth
		Verify,          // Confirm something is true or accurate

		// === Performed / Strategic ===
		Perform,         // Behave or speak in an exaggerated artificial way
		RolePlay,        // Act out a persona or scenario knowingly
		Pretend,         // Claim to be someone or something you're not
		ActNaive,        // Feign ignorance to get someone to say more
		PlayDumb,        // Pretend not to notice or understand something
		PlayAlong,       // Respond in a way that matches and advances the fiction
		Distract,        // Redirect attention away from something important
		Entertain,       // Speak in a way that amuses or diverts

		// === Broken / Provocative ===
		Provoke,         // Deliberately antagonistic to get a reaction
		Incite,          // Motivate or urge someone toward action or anger
		Agitate,         // Intentionally stir unease or discontent
		Taunt,           // Tease or mock to get under someone's skin
		Mock,            // Ridicule or make fun of someone's expense
		Undermine,       // Weaken someone's status through words
		Sabotage,        // Destroy their arguments or intentions through words
		VerbalSabotage,  // Disrupt a conversation, deflect and derail the topic
		GuiltTrip,       // Use guilt to manipulate toward your desired goal, appeal to social or moral guilt

		Shame,           // Moral guilting and appeals to disgrace
		Inspire,         // Speak with passion or grandeur to move someone
		Moralize,        // Frame things in ethical language and judgment
		Preach,          // Frame things in ethical language and judgment
		AppealToDuty,    // Invoke obligation rather than emotion or logic
		AppealToFear,    // Raise fear of danger as a reason to follow a path
		AppealToHope,    // Appeal to someone's optimism, raise possibilities

		// === Passive / Minimal ===
		Calm,            // Slow down and soften the energy of the exchange
		Defuse,          // Reduce tension in a charged moment
		Placate,         // Say what is needed to stop conflict or escalation
		Soothe,          // Respond gently to anger or sadness to calm them down
		Stall,           // Buy time through confusion or delay tactics
		Delay,           // Slow progress without explicit resistance
		Redirect,        // Steer the conversation away from something thorny
		DePrioritize,    // Push back on urgency without flatly refusing

		// === Chaotic / Experimental ===
		Confuse,         // Deliberately create cognitive confusion
		Overwhelm,       // Flood someone with too much information
		Contradict,      // Deliberately assert something contrary to expectation
		Paradox,         // Use contradictions to destabilize logic
		BreakFourthWall, // Speak directly to the player, fourth-wall breaking
		MetaComment,     // Comment on the game/fiction itself rather than in it
		TestBoundaries,  // Probe what the game will accept
	}
	[Description("What type of conversation the player must have..")]
	public ConversationTypeNeeded ConversationType;

	[Description("The character to talk to. Required. Must be a listed character, not an object.")]
	public PelnoRoCharacterRef Character { get; set; } = null!;

	[Description("The required result that the player must achieve to succeed in the step, described in a sentence. Required.")]
	public string RequiredResultToSucceedTheStep { get; set; } = null!;
	[AllowEmpty]
	[Description("An item that the player must have in their inventory to complete this step. If set, the step cannot be completed unless the player has this item. Leave null if no item is required.")]
	[TreatAsID]
	public string? RequiredInventoryItem { get; set; }

	public override IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired
	{
		get
		{
			// Yields nothing when no item is required, so a TalkTo normally references no items at
			// all.
			if (RequiredInventoryItem.IsSet())
				yield return (RequiredInventoryItem,ItemRequirementType.InInventory);
		}
	}
	/// <summary>
	/// Only the character is compared when matching a conversation, so a required inventory item
	/// does not stop a TalkTo from matching one that lacks it.
	/// </summary>
	public override bool ItemsMustMatch => false;

	/// <summary>
	/// Returns null when valid, otherwise a message explaining which field is missing. The
	/// Character is checked first, so only the first problem found is reported.
	/// </summary>
	public string? Validate() {
		if (!Character.IsSet())
			return $"TalkToVerb requires a Character (the NPC to speak with) but none was provided. TalkTo can only target characters, not objects. If the step involves interacting with an object, use ExamineVerb or UseOnTargetVerb instead.";
		if (!RequiredResultToSucceedTheStep.IsSet())
			return $"TalkToVerb targeting '{(string)Character}' is missing RequiredResultToSucceedTheStep -- describe what the player needs to achieve in the conversation.";

		return null;
	}
	public override bool Matches(AIVerb other)
	{
		return base.Matches(other);
	}
}

[Description("A verb for the player examining an object or character.")]
public class ExamineVerb : AIVerb, ITargetedVerb, IValidated
{
	[Description("The object or character to examine. Required. Must be a specific object or character, not the room.")]
	[TreatAsID]
	public string Target { get; set; } = null!;

	public override IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired
	{
		get
		{
			if (Target.IsSet())
				yield return (Target, ItemRequirementType.Either);
		}
	}

	public string? Validate()
	{
		if (Target.IsSet())
			return null;
		return $"ExamineVerb requires a Target (the object or character to examine) but none was provided.";
	}
}

[Description("A verb for the player picking up an item that is visible in the room (not hidden in an object or held by a character).")]
public class PickUpVerb : AIVerb, ITargetedVerb, IValidated
{
	[Description("The item to pick up. Required. Must be a specific object, not the room.")]
	[TreatAsID]
	public string Target { get; set; } = null!;

	/// <summary>
	/// Picking up adds the target to the player's items, so it counts as provided, not as required.
	/// </summary>
	public override IEnumerable<string> ProvidesItems
	{
		get
		{
			if (Target.IsSet())
				yield return Target;
		}
	}

	public string? Validate()
	{
		if (Target.IsSet())
			return null;
		return $"PickUpVerb requires a Target (the item to pick up) but none was provided.";
	}
}

[Description("A verb for the player giving an item to another character.")]
public class GiveVerb : AIVerb, ICharacterTargetVerb, IValidated
{
	[Description("The character to give the item to. Required.")]
	public PelnoRoCharacterRef Character { get; set; } = null!;

	[Description("The item to give. Required.")]
	[TreatAsID]
	public string Item { get; set; } = null!;

	public override IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired
	{
		get
		{
			if (Item.IsSet())
				yield return (Item,ItemRequirementType.InInventory);
		}
	}

	public string? Validate()
	{
		if (!Character.IsSet())
			return $"GiveVerb requires a Character (the NPC receiving the item) but none was provided.";
		if (!Item.IsSet())
			return $"GiveVerb targeting '{(string)Character}' requires an Item (the inventory item the player gives) but none was provided. The player must give a specific item from their inventory.";
		return null;
	}

	/// <summary>
	/// A Give matches a UseOn that uses the same item on a target named like the character, so
	/// either phrasing of handing over an item satisfies the step.
	/// </summary>
	public override bool Matches(AIVerb other)
	{
		if (base.Matches(other))
			return true;
		if (other is UseOnTargetVerb useOn)
			return useOn.Target == (string)Character && useOn.Item == Item;
		return false;
	}
}

[Description("A verb for the player using an inventory item on an object or character. Both Target and Item are required -- if the player is just interacting with an object directly (operating, activating, reading, etc.) without using an inventory item, use CustomVerb instead.")]
public class UseOnTargetVerb : AIVerb, ITargetedVerb, IValidated
{
	[Description("The target of the 'use' operation. Required. Must be a specific object or character, not the room.")]
	[TreatAsID]
	public string Target { get; set; } = null!;

	[Description("The item from the player's inventory to 'use' on the target. Required -- UseOn always needs an inventory item. If no inventory item is involved, use CustomVerb instead.")]
	[TreatAsID]
	public string Item { get; set; } = null!;

	[Description("If true, the item is consumed (removed from inventory) when used. Defaults to true.")]
	public bool ConsumesItem { get; set; } = true;

	public override IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired
	{
		get
		{
			// The inventory item is yielded before the target; Matches relies on this fixed order.
			if (Item.IsSet())
				yield return (Item,ItemRequirementType.InInventory);

			if (Target.IsSet())
				yield return (Target,ItemRequirementType.Either);
		}
	}

	/// <summary>
	/// Only the used item can be consumed. The target always stays in the game.
	/// </summary>
	public override IEnumerable<string> ConsumesItems
	{
		get
		{
			if (ConsumesItem && Item.IsSet())
				yield return Item;
		}
	}

	public string? Validate()
	{
		if (!Target.IsSet())
			return $"UseOnTargetVerb requires a Target (the object or character the item is used on) but none was provided.";
		if (!Item.IsSet())
			return $"UseOnTargetVerb targeting '{Target}' requires an Item (the inventory item the player uses on the target) but none was provided. The player must use a specific item from their inventory. If no item is involved, use ExamineVerb (to inspect something), TalkToVerb (to speak to a character), or CustomVerb (for special actions) instead.";
		return null;
	}

	/// <summary>
	/// This mirrors GiveVerb.Matches so the Give/UseOn equivalence holds whichever verb is on the
	/// left of the comparison.
	/// </summary>
	public override bool Matches(AIVerb other)
	{
		if (base.Matches(other))
			return true;
		if (other is GiveVerb giveVerb)
			return (string)giveVerb.Character == Target && giveVerb.Item == Item;
		return false;
	}
}

[Description("A verb for a direct player action on an object or character that doesn't fit other verb types. Use this when the player interacts with something directly (operate, activate, tune, read, etc.) without using an inventory item. It must be something performed by the player directly (otherwise it can be an event).")]
public class CustomVerb : AIVerb, ITargetedVerb, IValidated
{
	public override string VerbName => $"<{CustomVerbName}>";

	[Description("The name of the custom verb. This is displayed to the user so it should be formatted nicely with spaces and capitalization.")]
	public string CustomVerbName { get; set; } = null!;

	[Description("The target of the custom verb, required. This must be a specific object or character in the game, not the room or a location.")]
	[TreatAsID]
	public string Target { get; set; } = null!;

	[Description("If true, the target is consumed (permanently removed from the game) when this action is performed. Defaults to false.")]
	public bool ConsumesTarget { get; set; }

	[AllowEmpty]
	[Description("If the Target is an OBJECT: the animation the player plays on it when performing the action (e.g. operate, inspect, plant). The player walks up to the object and plays this. Leave null for no physical animation.")]
	public InteractAnimation? ObjectInteraction { get; set; }

	[AllowEmpty]
	[Description("If the Target is a CHARACTER: the physical interaction the player performs on them (e.g. hug, slap, handshake). The player walks up to the character and plays this. Leave null for no physical animation.")]
	public CharacterInteractionType? CharacterInteraction { get; set; }

	public override IEnumerable<(string Name, ItemRequirementType type)> ObjectsRequired
	{
		get
		{
			if (Target.IsSet())
				yield return (Target,ItemRequirementType.Either);
		}
	}

	public override IEnumerable<string> ConsumesItems
	{
		get
		{
			// This consumes the target itself, not an inventory item; the Target is listed whether
			// it is an object or a character.
			if (ConsumesTarget && Target.IsSet())
				yield return Target;
		}
	}

	public string? Validate()
	{
		if (!CustomVerbName.IsSet())
			return $"CustomVerb requires a CustomVerbName (a player-facing action name like 'Activate' or 'Open') but none was provided.";
		if (!Target.IsSet())
			return $"CustomVerb '{CustomVerbName}' requires a Target (the object or character the action is performed on) but none was provided.";
		return null;
	}

	/// <summary>
	/// Beyond type, target and items, the custom action names must agree after normalizing, so
	/// "Turn On" and "turn-on" count as the same action.
	/// </summary>
	public override bool Matches(AIVerb other)
	{
		if (!base.Matches(other))
			return false;

		if (other is CustomVerb otherCustom &&
			!VerbNameMatches(CustomVerbName, otherCustom.CustomVerbName))
			return false;

		return true;
	}

	/// <summary>
	/// Lenient match for custom verb names: case-insensitive, ignores punctuation/whitespace.
	/// </summary>
	private static bool VerbNameMatches(string left, string right) => Normalize(left) == Normalize(right);

	/// <summary>
	/// Lowercases the name and keeps only letters and digits; "Pick Lock!" becomes "picklock". A
	/// null name normalizes to an empty string, so two null names match.
	/// </summary>
	private static string Normalize(string? s) => s == null ? "" : new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

}

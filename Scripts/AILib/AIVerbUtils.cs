/*
 * Lists the six verb kinds, each with a description of when it applies. Two type checks decide
 * whether a verb type needs an object target or a character target.
 */
using System.ComponentModel;

namespace AILib;

public static class AIVerbUtils
{
	public enum AllVerbs
	{
		[Description("A verb for the player talking to a character (objects cannot speak).")]
		TalkTo,
		[Description("A verb for the player examining a *specific* object or character. The target must be a named object or character, not the room itself.")]
		Examine,
		[Description("A verb for the player picking up an item that is visible in the room (not hidden in an object or held by a character).")]
		PickUp,
		[Description("A verb for the player giving an item to another character.")]
		Give,
		[Description("A verb for the player using an inventory item on an object or character. Both Target and Item are required -- if no inventory item is involved, use Custom instead.")]
		UseOn,
		[Description("A direct player action on an object or character (operate, activate, tune, read, etc.) that doesn't require an inventory item. Use instead of UseOn when no item is needed.")]
		Custom
	}

	/// <summary>
	/// CustomVerb implements ITargetedVerb but is excluded by name, so
	/// NeedsTarget&lt;CustomVerb&gt;() is false while NeedsTarget&lt;ExamineVerb&gt;() is true.
	/// </summary>
	public static bool NeedsTarget<T>() where T : AIVerb => typeof(ITargetedVerb).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(CustomVerb);
	/// <summary>
	/// This is true for TalkToVerb and GiveVerb, which implement ICharacterTargetVerb. Only the
	/// type is checked, so no instance is needed.
	/// </summary>
	public static bool NeedsCharacterTarget<T>() where T : AIVerb => typeof(ICharacterTargetVerb).IsAssignableFrom(typeof(T));
}

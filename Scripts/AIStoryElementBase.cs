/*
 * Defines the shared shape of story objects and characters: an ID-style Name, a story role, custom
 * actions and starting inventory. The abstract AIObjectType property tells the subclasses apart.
 * AIStoryObject adds whether the object can be carried, plus fields that track where it currently
 * is.
 */
using System.Collections.Generic;
using AILib;
using System.ComponentModel;

using LanriNia;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// Subclasses must supply AIObjectType. This file shows only AIStoryObject, which reports Object.
/// </summary>
public abstract class AIStoryElementBase
{
	[Description("The name of the entry. Needs to be a simple name, all lowercase, underscores instead of spaces, used as an ID, and match the visual name exactly (if there is one). For characters, this must be a proper given name, not a role like 'player' or 'hero'.")]
	[TreatAsID]
	public string Name;

	/// <summary>
	/// The attribute text sets a hard 200-word cap on the story role.
	/// </summary>
	[Description("How this is used in the story puzzles. Keep under 200 words. Do not repeat yourself - say each point once. Stop writing once you've covered the key points. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string StoryRole;

	// Do not fill this in, treat it as read only. If you need to add a custom action, call the AddAvailableCustomAction tool.
	[ExcludeFromSerialization]
	[Description("An optional list of custom actions the player can take on this object or character, not including the default interactions. Note: Do not fill this in, treat it as read only. If you need to add a custom action, call the AddAvailableCustomAction tool.")]
	public List<CustomVerb> CustomPlayerActions { get; set; } = new();

	/// <summary>
	/// Starts as an empty list, so it is never null on a new instance.
	/// </summary>
	[ExcludeFromSerialization]
	[Description("Items the player starts with if part of the story. Valid item ids. Leave empty or omit if none.")]
	public List<PelnoRoObjRef> InventoryItems = new();

	public abstract AIObjectType AIObjectType { get; }

	/// <summary>
	/// Returns the ID name, so string interpolation of an element prints its ID. If Name was never
	/// set, this returns null.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}
}

/// <summary>
/// A story element of type Object, with fields for whether it can be carried and who holds it.
/// </summary>
public class AIStoryObject : AIStoryElementBase
{
	public override AIObjectType AIObjectType => AIObjectType.Object;

	[Description("If true, the player can pick this object up and it can be held in inventories.")]
	public bool CanBeInInventories;

	/// <summary>
	/// Holds the name of whoever first owns the object, stored as a plain string.
	/// </summary>
	[ExcludeFromSerialization]
	public string InitialOwner;

	/// <summary>
	/// Newtonsoft JSON skips this field and WasInPlayerInventory below, so their values are not
	/// written out with the object.
	/// </summary>
	[JsonIgnore]
	[ExcludeFromSerialization]
	public string InInventoryOfCharacterOrObject;

	[JsonIgnore]
	[ExcludeFromSerialization]
	public bool WasInPlayerInventory;
}

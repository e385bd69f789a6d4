/// <summary>
/// How a verb needs an item: carried by the player, or either carried or present in the room.
/// </summary>
public enum ItemRequirementType
{
    /// <summary>The player must have the item in the inventory.</summary>
    InInventory,
    /// <summary>The item may be in the inventory or in the room.</summary>
    Either
}

namespace LanriNia
{
    /// <summary>
    /// Kind of story element a room object stands for.
    /// </summary>
    public enum AIObjectType
    {
        UnkownOrMisc,
        Character,
        Object,
        /// <summary>An item that can be carried in an inventory.</summary>
        Item,
        InventoryObject,
        /// <summary>An object the player can interact with in place.</summary>
        Interaction,
        /// <summary>Set dressing with no story role.</summary>
        Visual
    }
}

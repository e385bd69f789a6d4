/*
 * Response shapes passed as T to client.Get in the structured-output tests: PersonInfo for
 * SimpleObject, GameCharacter with a nested CharacterStats for NestedObject, and InventoryResponse
 * holding InventoryItem entries for ObjectArray.
 */
using System.Collections.Generic;
using System.ComponentModel;

public class PersonInfo
{
    [Description("Person's name")]
    public string Name { get; set; }

    [Description("Person's age")]
    public int Age { get; set; }

    [Description("Person's country")]
    public string Country { get; set; }
}

public class GameCharacter
{
    [Description("Character name")]
    public string Name { get; set; }

    [Description("Character class")]
    public string Class { get; set; }

    [Description("Character level")]
    public int Level { get; set; }

    /// <summary>
    /// A null Stats fails NestedObject before Strength is read.
    /// </summary>
    [Description("Character stats")]
    public CharacterStats Stats { get; set; }
}

public class CharacterStats
{
    [Description("Strength value")]
    public int Strength { get; set; }

    [Description("Intelligence value")]
    public int Intelligence { get; set; }
}

public class InventoryResponse
{
    [Description("List of items")]
    public List<InventoryItem> Items { get; set; }
}

public class InventoryItem
{
    [Description("Item name")]
    public string Name { get; set; }

    /// <summary>
    /// Quantity is not checked, because ObjectArray only counts the entries.
    /// </summary>
    [Description("Item quantity")]
    public int Quantity { get; set; }
}

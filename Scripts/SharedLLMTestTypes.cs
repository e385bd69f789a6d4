/*
 * Plain data classes that serve as target shapes for structured LLM responses. Each property
 * carries a System.ComponentModel Description attribute holding its meaning or range as metadata.
 * GameWorld nests WorldRegion, which nests City, and PartyComposition holds lists of PartyMember
 * plus a list of strings, so together they cover nested objects and lists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PelnoRo;

// ============================================================
// Shared LLM Test Types
// ============================================================

public class CoordinateResponse
{
    /// <summary>
    /// The range exists only in the description text. The setter accepts any double, so a latitude
    /// of 200 is stored as given.
    /// </summary>
    [Description("Latitude (-90 to 90)")]
    public double Latitude { get; set; }
    
    [Description("Longitude (-180 to 180)")]
    public double Longitude { get; set; }
}

public class GameWorld
{
    [Description("World name")]
    public string Name { get; set; }
    
    [Description("World regions")]
    public List<WorldRegion> Regions { get; set; }
}

public class WorldRegion
{
    [Description("Region name")]
    public string Name { get; set; }
    
    [Description("Cities in region")]
    public List<City> Cities { get; set; }
}

public class City
{
    [Description("City name")]
    public string Name { get; set; }
    
    /// <summary>
    /// Population is an int, so a value with a fraction cannot be held here.
    /// </summary>
    [Description("City population")]
    public int Population { get; set; }
}

public class PartyComposition
{
    /// <summary>
    /// Warriors and Mages share the PartyMember shape, so each list can be checked the same way.
    /// </summary>
    [Description("Warrior characters")]
    public List<PartyMember> Warriors { get; set; }
    
    [Description("Mage characters")]
    public List<PartyMember> Mages { get; set; }
    
    [Description("Party inventory")]
    public List<string> Inventory { get; set; }
}

public class PartyMember
{
    [Description("Member name")]
    public string Name { get; set; }
    
    [Description("Member level")]
    public int Level { get; set; }
}

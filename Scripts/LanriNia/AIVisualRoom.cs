/*
 * Holds one room's characters, objects and description, and exposes the objects and characters as
 * one sequence of visuals.
 */
using System.Collections.Generic;
using AILib;
using System.Linq;

namespace LanriNia;

public class AIVisualRoom
{
    public List<AIVisualCharacter> Characters = new List<AIVisualCharacter>();
    public List<AIVisualObject> Objects = new List<AIVisualObject>();
    public AIRoomDescription RoomDescription;

    /// <summary>
    /// Objects are listed before characters.
    /// </summary>
    public IEnumerable<AIVisualBase> AllVisuals => Objects.OfType<AIVisualBase>().ConcatNullSafe(Characters);
}

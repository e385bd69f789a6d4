using System;
using Gameplay.GameFramework;
using LanriNia;
using UnityEngine;

/// <summary>
/// The player's inventory selection: the item chosen to use on something else in the room.
/// </summary>
public class InventoryUI : Singleton<InventoryUI>
{
    /// <summary>Fires with the selected item's name, or null when the selection is cleared.</summary>
    public event Action<string> SelectionChanged;

    /// <summary>
    /// Selects the item <paramref name="item"/> belongs to (its visual name, as steps and the
    /// inventory name it), or clears the selection for null.
    /// </summary>
    public void Select(GameObject item)
    {
        string itemName = null;
        if (item != null)
        {
            var obj = item.GetComponentInParent<PelnoRoObj>();
            itemName = obj != null ? obj.AIVisual?.Name ?? obj.Name : item.name;
        }

        if (GameState.SelectedItem == itemName) return;
        GameState.SelectedItem = itemName;
        SelectionChanged?.Invoke(itemName);
    }
}

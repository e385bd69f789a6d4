using System;
using System.Collections.Generic;
using System.Linq;
using Gameplay.GameFramework;
using LanriNia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's inventory bar and selection: one button per item the player holds, along the bottom of the screen;
/// clicking an item selects it to use on something else in the room (clicking it again clears the selection).
/// </summary>
public class InventoryUI : Singleton<InventoryUI>
{
    /// <summary>Fires with the selected item's name, or null when the selection is cleared.</summary>
    public event Action<string> SelectionChanged;

    private readonly List<string> shown = new List<string>();
    private string shownSelection;

    /// <summary>
    /// Selects the item <paramref name="item"/> belongs to (its visual name, as steps and the
    /// inventory name it), or clears the selection for null.
    /// </summary>
    public void Select(GameObject item)
    {
        string itemName = null;
        if (item != null)
        {
            var obj = item.GetComponentInParent<PelnoRoObj>(true);
            itemName = obj != null ? obj.AIVisual?.Name ?? obj.Name : item.name;
        }

        if (GameState.SelectedItem == itemName) return;
        GameState.SelectedItem = itemName;
        SelectionChanged?.Invoke(itemName);
    }

    private void Update()
    {
        var items = Singleton<RoomManager>.Obj?.Player?.Inventory?.Select(i => (string)i).ToList() ?? new List<string>();
        if (items.SequenceEqual(shown) && shownSelection == GameState.SelectedItem) return;
        shown.Clear();
        shown.AddRange(items);
        shownSelection = GameState.SelectedItem;
        foreach (Transform child in transform) Destroy(child.gameObject);
        for (int i = 0; i < items.Count; i++) AddButton(items[i], i);
    }

    private void AddButton(string itemName, int index)
    {
        var go = new GameObject(itemName, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(160f, 60f);
        rect.anchoredPosition = new Vector2(10f + index * 170f, 10f);
        var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(go.transform, false);
        label.text = Singleton<GameManager>.Obj.GetVisualName(itemName) + (GameState.SelectedItem == itemName ? " (selected)" : "");
        var item = Singleton<GameManager>.Obj.NameToObject.GetValueOrDefault(itemName);
        go.GetComponent<Button>().onClick.AddListener(() =>
        {
            if (GameState.SelectedItem == itemName) Select(null);
            else if (item != null) Select(item.gameObject);
        });
    }
}

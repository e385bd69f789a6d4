/*
 * Exposes item and feedback tools that carry Description attributes for an AI caller. GiveItem and
 * TransformItem check names against the current game definition and GameManager's NameToObject.
 * They then wait until the speech display is done before changing inventories and scene objects.
 * TransformItem returns its status text straight away, so that text is built before the deferred
 * changes run. SuggestFeature only forwards a request to the backend queue and writes a log line.
 */
#region AI Usings
using System;
using System.ComponentModel;
using System.Linq;
using AILib;
using LanriNia;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
#endregion
using PelnoRo.Shared;

public class GameTools : Singleton<GameTools>
{
    /// <summary>
    /// Disposable registrations held for this component's lifetime; OnDestroy disposes each one and
    /// then empties the list.
    /// </summary>
    List<IDisposable> toolRegistrations = new();

    public static Func<PelnoRoObj, PelnoRoObj, bool, UniTask<bool>> PlaceItemOnSurfaceFunc; // set in SurfaceSlotManager

    #region AI Functions

    public void RegisterFunctions()
    {
    }

    private void OnDestroy()
    {
        // Null-conditional call so a null entry in the list is skipped rather than throwing.
        foreach (var reg in toolRegistrations)
            reg?.Dispose();
        toolRegistrations.Clear();
    }

    #region Character Tools

    [Description("Call this when a character should give the player an item.")]
    public void GiveItem(
        [Description("The name of the character or object that is giving the item, or blank if just pickig it up.")]PelnoRoObjRef sourceName,
        [Description("The name of the item to give.")]string itemName)
    {
        // The cast yields null both when the element is missing and when its story is not an
        // AIStoryObject; either case logs and leaves everything unchanged.
        var item = AIGameDefinition.CurrentGame.GetElement(itemName)?.Story as AIStoryObject;
        if (item == null)
        {
            Debug.LogError($"Error: Item '{itemName}' does not exist in the game.");
            return;
        }
        // Set before the deferred transfer so the item is allowed into an inventory.
        item.CanBeInInventories = true;

        // An unknown source is only logged and the give still goes ahead. "none" in any letter
        // case counts as no source, as TransferItem also maps it to null. TransferItem skips the
        // removal step when the source is not found.
        if (TextUtils.IsSet((string)sourceName) && ((string)sourceName).ToLower() != "none" && !GameManager.Obj.NameToObject.ContainsKey((string)sourceName))
        {
            Debug.LogError($"Character or object '{sourceName}' does not exist.");
        }

        // Wait for any speech to complete before giving item
        UIInterface.SpeechDisplay.WhenDone(() =>
        {
            // The target is always the player, so TransferItem either queues the receipt or
            // applies it at once under fast-forward.
            GameManager.Obj.TransferItem(itemName, (string)sourceName, Singleton<RoomManager>.Obj.Player.Name);
            AIGameDefinition.CurrentGame.MarkUpdated(true);

            // Raised after the transfer so listeners see the give as a pick-up of the item.
            GameFlow.TriggerVerbPerformedEvent(new PickUpVerb { Target = itemName });
        });
    }

    [Description("Call this when items should be transformed - removing items from wherever they are and optionally creating a new item in the player's inventory.")]
    public string TransformItem(
        [Description("The name of the item to remove.")]string itemToRemove,
        [Description("The name of a secondary item to also remove, if any (null if none).")]string secondaryItemToRemove,
        [Description("The name of the item to create in their place, if any (null if none).")]string itemToCreate)
    {
        // Gathers every validation failure so that one reply lists them all, e.g. two unknown
        // names give "Error: 'a' does not exist in the game, 'b' does not exist in the game".
        var errors = new List<string>();
        if (!TextUtils.IsSet(itemToRemove))
            return "Error: Primary item to remove is required.";

        // Items to remove must be registered scene objects, while itemToCreate below is looked up
        // in the game definition instead.
        if (!GameManager.Obj.NameToObject.ContainsKey(itemToRemove))
        {
            errors.Add($"'{itemToRemove}' does not exist in the game");
        }
        if (TextUtils.IsSet(secondaryItemToRemove) && !GameManager.Obj.NameToObject.ContainsKey(secondaryItemToRemove))
        {
            errors.Add($"'{secondaryItemToRemove}' does not exist in the game");
        }
        if (TextUtils.IsSet(itemToCreate))
        {
            var newItem = AIGameDefinition.CurrentGame.GetElement(itemToCreate)?.Story as AIStoryObject;
            if (newItem == null)
                errors.Add($"Item '{itemToCreate}' does not exist in the game");
        }

        if (errors.Count > 0)
            return "Error: " + string.Join(", ", errors);

        // Drops an unset secondary name, so the list holds one or two entries.
        var itemsToRemove = new[] { itemToRemove, secondaryItemToRemove }.Where(x => TextUtils.IsSet(x)).ToList();

        // Wait for any speech to complete before removing/creating items
        UIInterface.SpeechDisplay.WhenDone(() =>
        {
            // Remove all items from wherever they are (player inventory, other characters, or placed in room)
            foreach (var item in itemsToRemove)
                RemoveItemFromRoom(item);

            if (TextUtils.IsSet(itemToCreate))
            {
                // Looked up again because this callback runs later than the validation above.
                var newItemObj = AIGameDefinition.CurrentGame.GetElement(itemToCreate)?.Story as AIStoryObject;
                if (newItemObj != null)
                    newItemObj.CanBeInInventories = true;
                Singleton<RoomManager>.Obj.Player.AddItem(itemToCreate);
                Steps.Internal.LockedStepPreventionController.TrackItemReceived(itemToCreate);
                UIInterface.QueueInventoryFloatingText?.Invoke(itemToCreate, $"Received {GameManager.Obj.GetVisualName(itemToCreate)}");
            }

            AIGameDefinition.CurrentGame.MarkUpdated(true);
        });

        // Describes the requested changes, not confirmed ones, since the callback may not have run
        // yet.
        var result = $"Removed: {string.Join(", ", itemsToRemove)}";
        if (TextUtils.IsSet(itemToCreate))
            result += $". Created: {itemToCreate}";
        return result + ". Update leads if needed.";
    }

    // Helper method to remove an item from whatever location it currently is in
    private void RemoveItemFromRoom(string itemName)
    {
        // Two independent steps: remove the item from the holder named by
        // InInventoryOfCharacterOrObject, then hide its scene object. Each step is skipped when
        // its lookup fails.
        var item = AIGameDefinition.CurrentGame.GetElement(itemName)?.Story as AIStoryObject;
        if (item != null && TextUtils.IsSet(item.InInventoryOfCharacterOrObject) &&
            Singleton<GameManager>.Obj.NameToObject.TryGetValue(item.InInventoryOfCharacterOrObject, out var itemHolder))
        {
            itemHolder.RemoveItem(itemName);
        }

        if (Singleton<GameManager>.Obj.NameToObject.TryGetValue(itemName, out var pelnoRoObj))
        {
            pelnoRoObj.Placed = false;
            pelnoRoObj.gameObject.SetActive(false);
        }
    }

    #endregion

    #region Game Flow Tools

    public static void SuggestFeature(
        string category,
        string title,
        string description,
        string justification)
    {
        var storyContext = AIGameDefinition.CurrentGame != null
            ? $"Game: {AIGameDefinition.CurrentGame.StoryBrief?.StoryTitle ?? "Unknown"}"
            : "No active game";

        // A null category falls back to "general"; the story title falls back to "Unknown", or to
        // "No active game" when no game is running.
        Backend.AIFeatureRequestClient.QueueFeatureRequest(new PelnoRo.AIFeatureRequestData
        {
            GameId = AIGameDefinition.CurrentGameId,
            Category = category ?? "general",
            Title = title,
            Description = description,
            Justification = justification,
            StoryContext = $"Gameplay - {storyContext}"
        });

        UnityEngine.Debug.Log($"[GameTools] Feature Suggested: [{category}] {title} - {description}");
    }

    #endregion

    #endregion
}

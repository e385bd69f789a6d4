/*
 * Turns three player item actions (picking up a scene object, using an inventory item on a scene
 * object, and using one inventory item on another) into verb runs through VerbManager. For scene
 * objects the name is the AI visual's name when present, and that name is matched against open
 * gameplay steps and the inventory. Open steps decide whether an action is carried out, refused or
 * turned into an examine, and whether the item is consumed. Consumed items are removed only after
 * the verb has finished, and then the game definition is marked updated.
 */
using LanriNia;
using Gameplay.Player;
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Linq;
using System;
using AILib;

public class ItemController : Singleton<ItemController>
{
    /// <summary>
    /// Handles the pickup of an item from the scene
    /// </summary>
    public async UniTask PickUpItem(GameObject obj)
    {
        PelnoRoObj target = obj.GetComponentInParent<PelnoRoObj>();
        // The AI visual's name is the one matched against the inventory and steps; when AIVisual
        // is null the object's own name is used instead.
        string targetName = target.AIVisual?.Name ?? target.Name;
        var verb = new PickUpVerb { Target = targetName };

        // Player already holds this item.
        if (RoomManager.Obj.Player.Inventory?.Contains(targetName) == true)
        {
            // Reached only when the inventory exists and holds this name; a null inventory makes
            // the check false and skips this branch.
            string ctx = $"The player tries to pickup '{targetName}' but they already have one in their inventory. " +
                         "Use the 'Say' tool to have the player character explain briefly why they don't need another one (e.g., 'I already have one of these').";
            await VerbManager.ExecuteVerb(verb, ctx, "PickUp", target, null, null, true, false);
            return;
        }

        // A pickup step takes priority over an examine step. With both open the object is picked
        // up; with only an examine step the pick-up request becomes an examine.
        AIStep pickUpStep = Gameplay.Steps.Internal.ExaminePickUpOpenStepRouting.FindOpenPickUpStep(targetName);
        AIStep examineStep = Gameplay.Steps.Internal.ExaminePickUpOpenStepRouting.FindOpenExamineStep(targetName);

        if (pickUpStep != null)
        {
            // StartPickUp is awaited before the verb runs, so the player's spoken comment comes
            // after the pickup itself.
            await Singleton<RoomManager>.Obj.Player.GetComponent<PickUpController>().StartPickUp(target);
            string pickupCtx = $"The player picks up '{targetName}'. Use 'Say' tool to have the player comment briefly on picking it up.\n";
            pickupCtx += "Dont call DescribeAction or Narrate here. Don't make them use the item in any way, they will have to do a separate step for that.";
            await VerbManager.ExecuteVerb(verb, pickupCtx, "PickUp", target, null, null, false, false);
            return;
        }

        if (examineStep != null)
        {
            await PlayerActions.Examine(obj);
            return;
        }

        // No matching open step: the verb still runs, but the context asks for an in-character
        // refusal instead.
        string rejectCtx = $"The player tries to pickup '{targetName}' but this isn't something they should take right now. " +
                          "Use 'Say' tool to have the player explain briefly why they don't need it or can't take it.";
        await VerbManager.ExecuteVerb(verb, rejectCtx, "PickUp", target, null, null, true, false);
    }

    /// <summary>
    /// Handles the use of an item in inventory on an object in the scene.
    /// </summary>
    /// <param name="gameObject">Object the item is used on</param>
    /// <param name="selectedItem">Item in inventory</param>
    public async UniTask UseItem(GameObject gameObject, string selectedItem)
    {
        PelnoRoObj target = gameObject.GetComponentInParent<PelnoRoObj>();

        // Characters other than the player can be talked to or given items.
        bool isCharacterTalkable = target.AIObjectType == AIObjectType.Character && !target.IsPlayer;
        string resolvedTargetName = target.AIVisual?.Name ?? target.Name;

        // A non-player character with an open TalkTo step that requires exactly this item opens a
        // dialog carrying the item, and no verb is run.
        var talkTo = GameplayStepsManager.OpenSteps
            .Select(s => s.Verb)
            .OfType<TalkToVerb>()
            .FirstOrDefault(v => (string)v.Character == resolvedTargetName && v.RequiredInventoryItem == selectedItem);
        if (isCharacterTalkable && talkTo != null)
        {
            Singleton<SpeechController>.Obj.StartDialog(target.gameObject, selectedItem);
            return;
        }

        var useOnTarget = GameplayStepsManager.OpenSteps
            .Select(s => s.Verb)
            .OfType<UseOnTargetVerb>()
            .FirstOrDefault(v => v.Target == resolvedTargetName && v.Item == selectedItem);

        var giveToChar = GameplayStepsManager.OpenSteps
            .Select(s => s.Verb)
            .OfType<GiveVerb>()
            .FirstOrDefault(v => (string)v.Character == resolvedTargetName && v.Item == selectedItem);

        // Authority means an open UseOnTarget or Give step matches this exact target and item;
        // without it the item is never consumed.
        bool hasAuthority = useOnTarget != null || giveToChar != null;
        // With authority, characters always consume the item. Objects follow the matched step's
        // ConsumesItem, and default to true when only a Give step matched. Example: a key on a
        // door whose step has ConsumesItem false gives false, so the key stays.
        bool consumesItem = hasAuthority && (isCharacterTalkable || (useOnTarget?.ConsumesItem ?? true));
        bool wasSelected = consumesItem;

        AIVerb verb;
        // Characters always get a GiveVerb, even when no Give step matched; the step lookup only
        // affects consumption.
        if (isCharacterTalkable)
        {
            // Give-flavored verb for characters.
            verb = new GiveVerb { Character = (PelnoRoCharacterRef)resolvedTargetName, Item = selectedItem };
        }
        else
        {
            verb = new UseOnTargetVerb { Target = resolvedTargetName, Item = selectedItem, ConsumesItem = wasSelected };
        }

        // The player can target themselves, so both strings switch wording to avoid naming the
        // player as a target.
        string usageContext = target.IsPlayer
            ? $"The player tries to use '{selectedItem}' on themselves"
            : $"The player tries to use '{selectedItem}' on '{resolvedTargetName}'";
        string operationOverride = isCharacterTalkable
            ? $"The player tries to give {selectedItem} To {resolvedTargetName}"
            : (target.IsPlayer
                ? $"The player tries to use {selectedItem} On themselves"
                : $"The player tries to use {selectedItem} On {resolvedTargetName}");
        string context = $"Describe what happens.{(wasSelected ? " The item will be automatically removed from inventory." : "")}";

        await VerbManager.ExecuteVerb(verb, usageContext, operationOverride, target, context, null, true, false);
        // Removal waits for the verb to finish and rechecks the inventory, so RemoveItem is called
        // only for an item still held.
        if (wasSelected)
        {
            if (RoomManager.Obj.Player.Inventory?.Contains(selectedItem) == true)
            {
                RoomManager.Obj.Player.RemoveItem(selectedItem);
                AIGameDefinition.CurrentGame.MarkUpdated();
            }
        }
    }
    /// <summary>
    /// Uses one inventory item on another
    /// </summary>
    /// <param name="sourceItem">Item being used</param>
    /// <param name="targetItem">Item it is used on</param>
    public async UniTask UseItemOnItem(string sourceItem, string targetItem)
    {
        // The item is consumed only if an open UseOnTarget step allows it.
        var match = GameplayStepsManager.OpenSteps
            .Select(s => s.Verb)
            .OfType<UseOnTargetVerb>()
            .FirstOrDefault(v => v.Target == targetItem && v.Item == sourceItem);

        // Unlike UseItem, there is no default to true here: without a matching step nothing is
        // consumed.
        bool consumesItem = match != null && match.ConsumesItem;

        var useOnTargetVerb = new UseOnTargetVerb { Target = targetItem, Item = sourceItem, ConsumesItem = consumesItem };

        // No scene object is passed because both items live in the inventory.
        await VerbManager.ExecuteVerb(
            useOnTargetVerb,
            $"The player tries to use '{sourceItem}' on '{targetItem}' (both are inventory items)",
            $"The player tries to combine or use {sourceItem} On {targetItem}",
            null,
            "Describe what happens when attempting to combine these items." +
                     (consumesItem ? " The item will be automatically removed from inventory." : ""),
            null,
            false,
            false);

        // Remove item from inventory if consumed
        if (consumesItem)
        {
            // Same post-verb recheck as UseItem: only an item still held is removed, and only then
            // is the game marked updated.
            if (RoomManager.Obj.Player.Inventory?.Contains(sourceItem) == true)
            {
                RoomManager.Obj.Player.RemoveItem(sourceItem);
                AIGameDefinition.CurrentGame.MarkUpdated();
            }
        }
    }
}

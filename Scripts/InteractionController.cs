/*
 * Builds the context menu of actions for a clicked object and reports the player's choice.
 * InteractWith works out the actions from the object's state and the selected item, then hands
 * them to UIInterface.DoShowInteractions, which returns the panel. When the player picks an
 * action, HandleAction passes its id and the stored target to OnActionSelected and then closes the
 * menu. SelectInteractionTarget first shows a menu of candidate objects when a click hit several;
 * picking one closes that menu and reopens InteractWith for the chosen object. While dialogPanel
 * is set, both entry points return at once, and DestroyDialog clears every piece of per-menu
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LanriNia;
using AILib;
using PelnoRo.Shared;
using Gameplay.GameFramework;
using HighlightPlus;

public class InteractionController : Singleton<InteractionController>
{
    private GameObject dialogPanel;
    private GameObject interactionTarget;
    /// <summary>
    /// Maps the generated select_target_N keys to their candidates; set only by
    /// SelectInteractionTarget and reset to null by DestroyDialog.
    /// </summary>
    private Dictionary<string, (GameObject obj, Vector3 hitPos)> pendingTargetSelections;

    /// <summary>
    /// Stays set while a menu is open so OnActionSelected listeners can read it when handling
    /// WalkTo; DestroyDialog resets it to null.
    /// </summary>
    public System.Nullable<Vector3> WalkToPosition { get; private set; }

    /// <summary>
    /// Receives the action id and the clicked GameObject as passed in, which may be a child of the
    /// PelnoRoObj.
    /// </summary>
    public Action<string, GameObject> OnActionSelected;

    public bool ShowingDialog => this.dialogPanel != null;

    void Start()
    {
        UIInterface.ExclusiveUIClaimedEvent += DestroyDialog;
    }

    public void InteractWith(GameObject interactableObject, Vector3? hitPosition = null, Vector3? walkToPosition = null)
    {
        // A click while a menu is open is dropped, not queued.
        if (this.dialogPanel != null)
            return;

        this.WalkToPosition = walkToPosition;

        if (hitPosition.HasValue)
        {
            interactableObject.GetComponentInParent<HighlightEffect>()?.Refresh();
            interactableObject.GetComponentInParent<HighlightEffect>()?.HitFX(hitPosition.Value);
        }

        PelnoRoObj obj = interactableObject.GetComponentInParent<PelnoRoObj>();

        // Build action list based on object type
        List<(string actionId, string displayName, bool isCustom, bool isGrayedOut)> actions =
            new List<(string, string, bool, bool)>();

        if (obj != null)
        {
            AIObjectType objectType = obj.AIObjectType;
            bool isDecoration = !obj.IsInStory;
            // Clicking the player's own object removes Walk To and Talk To and turns an item
            // action into "Use" rather than "Give".
            bool isPlayerTarget = interactableObject.gameObject == Singleton<RoomManager>.Obj?.Player?.gameObject;

            if (walkToPosition.HasValue && !isPlayerTarget)
            {
                // Always allow walking to a visible point, even for grayed-out decorations.
                actions.Add(("WalkTo", "Walk To", false, false));
            }

            if (!String.IsNullOrEmpty(GameState.SelectedItem))
            {
                string itemName = Singleton<GameManager>.Obj.GetVisualName(GameState.SelectedItem);
                // With an item selected, clicking an NPC gives "Give 'name'", while any other
                // object or the player gives "Use 'name'".
                string verb = (objectType == AIObjectType.Character && !isPlayerTarget) ? "Give" : "Use";
                actions.Add(("UseOn", $"{verb} '{itemName}'", false, false));
            }

            if (objectType == AIObjectType.Character && !obj.IsDead && !isPlayerTarget)
            {
                actions.Add(("Talk", "Talk To", false, false));
            }

            // Handle Pick Up / Use for objects that can be in inventories
            if (obj.StoryObject?.CanBeInInventories ?? false)
            {
                if (!obj.InPlayerInventory)
                {
                    // Not in inventory - show "Pick Up"
                    actions.Add(("PickUp", "Pick Up", false, false));
                }
                else if (obj.InPlayerInventory)
                {
                    // In inventory - show "Use On..." (future feature)
                    actions.Add(("Use", "Use On...", false, false));
                }
            }

            // Sit is a body action on a seating piece; Use stays for mechanisms.
            if (objectType == AIObjectType.InventoryObject || objectType == AIObjectType.Interaction)
            {
                // Seating is only checked for InventoryObject and Interaction types, so a
                // character never gets Sit.
                if (obj.AIVisualObject?.ObjectType == ObjectType.Seating)
                {
                    actions.Add(("Sit", "Sit", false, false));
                }
            }

            // Examine is always available, marked as grayed out for decorations
            if (isDecoration && objectType != AIObjectType.Character)
            {
                // Examine is added exactly once; only non-story, non-character objects get the
                // grayed-out entry.
                actions.Add(("Examine", "Examine Decoration", false, true));
            }
            else
            {
                actions.Add(("Examine", "Examine", false, false));
            }

            // Add custom player actions
            if (obj.AIStory?.CustomPlayerActions != null && obj.AIStory.CustomPlayerActions.Count > 0)
            {
                foreach (CustomVerb customVerb in obj.AIStory.CustomPlayerActions)
                {
                    // Custom verbs use VerbName as the action id, CustomVerbName spaced out as the
                    // label, and set isCustom to true.
                    actions.Add((customVerb.VerbName, TextUtils.CamelCaseToSpaced(customVerb.CustomVerbName), true, false));
                }
            }
        }
        else
        {
            // With no PelnoRoObj in the parents, the menu offers only Walk To (if a position was
            // given) and Examine.
            if (walkToPosition.HasValue)
            {
                actions.Add(("WalkTo", "Walk To", false, false));
            }
            actions.Add(("Examine", "Examine", false, false));
        }

        // Stored before the menu is shown so that HandleAction can report it to listeners.
        this.interactionTarget = interactableObject;

        // Dismiss any lingering info popup so it can't overlap the menu.
        TooltipPopup.Close();

        // Show the action dialog
        this.dialogPanel = UIInterface.DoShowInteractions?.Invoke(actions, null, this.HandleAction, obj?.AIVisual?.VisualName);
    }

    /// <summary>
    /// Shows a target selection dialog for multiple candidates. Each option lets the player
    /// choose which object they mean before the standard verb dialog is shown.
    /// </summary>
    public void SelectInteractionTarget(
        List<(GameObject obj, Vector3 hitPos)> targets,
        Vector3? walkToPosition = null)
    {
        if (this.dialogPanel != null)
            return;

        if (targets == null || targets.Count == 0)
            return;

        this.WalkToPosition = walkToPosition;

        // Single-target case should already be handled upstream, but guard anyway.
        if (targets.Count == 1)
        {
            // One candidate skips the selection menu and goes straight to the verb menu.
            this.InteractWith(targets[0].obj, targets[0].hitPos, walkToPosition);
            return;
        }

        this.pendingTargetSelections = new Dictionary<string, (GameObject, Vector3)>();

        List<(string actionId, string displayName, bool isCustom, bool isGrayedOut)> actions =
            new List<(string, string, bool, bool)>();

        if (walkToPosition.HasValue)
        {
            actions.Add(("WalkTo", "Walk To", false, false));
        }

        for (int i = 0; i < targets.Count; i++)
        {
            // Keys come from the index, so three candidates give select_target_0 to
            // select_target_2; none can equal "WalkTo".
            string selectionKey = $"select_target_{i}";
            this.pendingTargetSelections[selectionKey] = targets[i];

            string displayName = this.GetTargetDisplayName(targets[i].obj);
            actions.Add((selectionKey, displayName, false, false));
        }

        TooltipPopup.Close();

        // This menu's choice goes to HandleTargetSelection instead of HandleAction.
        this.dialogPanel = UIInterface.DoShowInteractions.Invoke(actions, null, this.HandleTargetSelection, "Select Object");
    }

    private void HandleAction(string actionType)
    {
        // The listener runs before DestroyDialog, which clears interactionTarget and
        // WalkToPosition.
        this.OnActionSelected?.Invoke(actionType, this.interactionTarget);
        this.DestroyDialog();
    }

    private void HandleTargetSelection(string selectionKey)
    {
        if (selectionKey == "WalkTo")
        {
            // No candidate has been chosen yet, so listeners get whatever interactionTarget holds.
            this.HandleAction("WalkTo");
            return;
        }

        if (this.pendingTargetSelections == null || !this.pendingTargetSelections.TryGetValue(selectionKey, out var selectedTarget))
        {
            // An unknown key closes the menu and reports no action.
            this.DestroyDialog();
            return;
        }

        // Close the target selection dialog before opening the verb dialog
        this.DestroyDialog();

        // Now invoke the verb dialog path
        this.InteractWith(selectedTarget.obj, selectedTarget.hitPos, null);
    }

    private string GetTargetDisplayName(GameObject targetObject)
    {
        if (targetObject == null)
            return "Unknown";

        PelnoRoObj obj = targetObject.GetComponentInParent<PelnoRoObj>();
        // Falls back from the visual name to the object name and then to the GameObject name.
        return obj?.AIVisual?.VisualName ?? obj?.Name ?? targetObject.name;
    }

    public void DestroyDialog()
    {
        if (this.dialogPanel != null)
        {
            // Unity's Destroy is deferred to the end of the frame, but clearing the field below
            // lets a new menu open at once.
            Destroy(this.dialogPanel);
        }

        // Reset runs even with no panel, so a stale target or selection map never leaks into the
        // next menu.
        this.dialogPanel = null;
        this.interactionTarget = null;
        this.pendingTargetSelections = null;
        this.WalkToPosition = null;
    }
}

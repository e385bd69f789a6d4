/*
 * Makes an inventory item glow through its emission. A yellow pulse marks an item whose parent
 * PelnoRoObj has custom player actions. Otherwise, a light-blue pulse marks an item that is both
 * among the hintable step items and in the objective highlighter's list; any other item gets no
 * glow. Refresh decides and applies the highlight, and ClearHighlight turns it off. While a
 * highlight is active, the sibling ItemSelectionVisualController's emission is suppressed, so the
 * two do not drive the same emissive.
 */
using LanriNia;
using Utils;

using System.Linq;
using LanriNia;
using UnityEngine;
using Utils;
using Random = UnityEngine.Random;
    
public class InventoryItemHighlightController : MonoBehaviour
{
    /// <summary>
    /// In Refresh, custom actions take precedence over objectives.
    /// </summary>
    public enum HighlightType { None, CustomAction, ObjectiveStep }

    static readonly Color ObjectiveColor = new Color(0.5f, 0.75f, 1f, 1f);
    static readonly Color CustomActionColor = new Color(1f, 0.85f, 0.1f, 1f);

    const float PulseMin = 0f;
    const float PulseMax = 0.5f;

    /// <summary>
    /// The objective pulse passes about 0.11 as EmissiveController's speed argument, against 0.6
    /// for custom actions.
    /// </summary>
    const float ObjectivePulseSpeed = 1f / 9f;
    const float ObjectiveGlowFraction = 0.35f;
    const float CustomActionPulseSpeed = 0.6f;
    const float CustomActionGlowFraction = 1f;

    Utils.EmissiveController emissive;
    /// <summary>
    /// None means this controller has not set a pulse on the emissive.
    /// </summary>
    HighlightType activeHighlight = HighlightType.None;

    public bool IsHighlightActive => activeHighlight != HighlightType.None;

    /// <summary>
    /// Logging is off when GameConfig or its debug options are missing.
    /// </summary>
    static bool Log => GameConfig.Obj?.DebugOpts?.Highlights ?? false;

    void Awake()
    {
        // Reuses an existing EmissiveController or adds one; ApplyHighlight and ClearHighlight
        // rely on it being set here.
        emissive = GetComponent<Utils.EmissiveController>();
        if (emissive == null)
        {
            emissive = gameObject.AddComponent<Utils.EmissiveController>();
        }
    }

    public void Refresh()
    {
        var dfo = GetComponentInParent<LanriNia.PelnoRoObj>();
        string itemName = dfo?.Name;
        if (!TextUtils.IsSet(itemName))
        {
            if (Log) Debug.Log($"[InvHighlight] Refresh SKIP — no PelnoRoObj name on {gameObject.name}");
            return;
        }

        bool hasCustomActions = HasCustomActions();
        // The && chain skips both objective lookups when the item has custom actions.
        bool isObjective = !hasCustomActions && IsObjectiveItem(itemName) && HasActiveObjectiveTargets(itemName);

        if (Log)
        {
            // These lists are built only for the log line.
            var stepItems = GameplayStepsManager.GetHintableStepInventoryItemNames().ToList();
            var openSteps = GameplayStepsManager.HintableOpenSteps.Select(s => $"{s.Name}({s.Verb?.GetType().Name})").ToList();
            Debug.Log($"[InvHighlight] Refresh '{itemName}' | hasCustomActions={hasCustomActions} isObjective={isObjective}" +
                      $" | stepItems=[{string.Join(",", stepItems)}] openSteps=[{string.Join(",", openSteps)}]" +
                      $" emissive={emissive != null} pulsing={emissive?.IsPulsing}");
        }

        if (hasCustomActions)
        {
            ApplyHighlight(HighlightType.CustomAction, CustomActionColor);
        }
        else if (isObjective)
        {
            ApplyHighlight(HighlightType.ObjectiveStep, ObjectiveColor);
        }
        else
        {
            ClearHighlight();
        }
    }

    bool HasActiveObjectiveTargets(string itemName)
    {
        var highlighter = Singleton<GameManager>.Obj?.HintManager?.ObjectiveHighlighter;
        if (highlighter == null)
        {
            return false;
        }
        return highlighter.GetObjectiveInventoryItems().Contains(itemName);
    }

    void ApplyHighlight(HighlightType type, Color color)
    {
        // There is no early exit, so every Refresh reapplies the colour and pulse settings even
        // when the type has not changed.
        if (Log) Debug.Log($"[InvHighlight] ApplyHighlight {type} on '{gameObject.name}' (was {activeHighlight})");

        activeHighlight = type;

        SetSelectionSuppression(true);

        emissive.SetEmissionColor(color);
        emissive.SetPulseRange(
            PulseMin,
            PulseMax,
            type == HighlightType.ObjectiveStep ? ObjectivePulseSpeed : CustomActionPulseSpeed,
            type == HighlightType.ObjectiveStep ? ObjectiveGlowFraction : CustomActionGlowFraction);
        emissive.SetPulsing(true);
    }

    public void ClearHighlight()
    {
        // With no active highlight there is nothing to undo, so the emissive is left untouched.
        if (activeHighlight == HighlightType.None)
        {
            return;
        }

        if (Log) Debug.Log($"[InvHighlight] ClearHighlight on '{gameObject.name}' (was {activeHighlight})");

        activeHighlight = HighlightType.None;

        SetSelectionSuppression(false);

        emissive.SetPulsing(false);
        emissive.SetIntensity(0f);
    }

    void SetSelectionSuppression(bool suppress)
    {
        var selectionVisual = GetComponent<ItemSelectionVisualController>();
        if (selectionVisual != null)
        {
            selectionVisual.SuppressEmissive = suppress;
        }
    }

    static bool IsObjectiveItem(string itemName)
    {
        // Plain string equality against each hintable step item name; returns true on the first
        // match.
        foreach (var stepItemName in GameplayStepsManager.GetHintableStepInventoryItemNames())
        {
            if (stepItemName == itemName)
            {
                return true;
            }
        }
        return false;
    }

    bool HasCustomActions()
    {
        var dfo = GetComponentInParent<LanriNia.PelnoRoObj>();
        // The ?. chain yields null when any link is missing, and a null count compared with 0 is
        // false.
        return dfo?.AIStory?.CustomPlayerActions?.Count > 0;
    }
}

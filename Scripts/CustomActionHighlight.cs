/*
 * Adds a pulsing yellow inner glow to scene objects that offer custom player actions. Static Apply
 * and Remove helpers take an object or look one up by name through the game manager, then add or
 * destroy the component. Apply with an action name can also queue a brief camera focus on the
 * object. The glow is hidden while the action queue is busy or an interaction target is set,
 * unless that focus forces it on.
 */
using UnityEngine;
using HighlightPlus;
using LanriNia.Internal;
using Cysharp.Threading.Tasks;
using static GameFlow;
using Gameplay.GameFramework;

public class CustomActionHighlight : MonoBehaviour
{
    static readonly Color HighlightColor = new(1f, 0.85f, 0.1f, 1f);
    const float InnerGlowMin = 0.1f;
    const float InnerGlowMax = 0.5f;
    const float InnerGlowWidth = 0.8f;

    const float PulseDuration = 2f;

    HighlightEffect _highlight;
    float _pulseTime;
    bool _forceShow;

    void Awake()
    {
        // The effect is created at the maximum intensity, and Update sets the intensity every
        // frame after that.
        _highlight = Utils.InnerGlowUtils.CreateInnerGlow(gameObject, HighlightColor, InnerGlowMax, InnerGlowWidth);
    }

    void Update()
    {
        if (_highlight == null) return;

        // _forceShow lets the queued camera focus show the glow even when the queue is busy or a
        // target is set.
        if (!_forceShow && (GameFlow.ActionQueue.IsBusy || GameState.InteractTarget != null))
        {
            _highlight.innerGlow = 0f;
            return;
        }

        // The phase advances only while the glow is visible, so a hidden pulse resumes where it
        // stopped.
        _pulseTime += Time.deltaTime;
        var t = Utils.InnerGlowUtils.CalculatePulseT(_pulseTime, PulseDuration);
        // t is mapped into the range 0.1 to 0.5.
        _highlight.innerGlow = Mathf.Lerp(InnerGlowMin, InnerGlowMax, t);
    }

    void OnDestroy()
    {
        if (_highlight != null)
            Destroy(_highlight);
    }

    public void RemoveIfNoCustomActions()
    {
        var obj = GetComponent<LanriNia.PelnoRoObj>();
        // If any link in this chain is null, the comparison is false and the component is
        // destroyed.
        if (obj?.AIStory?.CustomPlayerActions?.Count > 0)
            return;

        Destroy(this);
    }

    public static void Remove(LanriNia.PelnoRoObj obj)
    {
        if (obj == null) return;
        var existing = obj.GetComponent<CustomActionHighlight>();
        if (existing != null) Destroy(existing);
    }

    public static void Apply(LanriNia.PelnoRoObj obj)
    {
        if (obj == null) return;
        // This prevents a second highlight on an object that already has one.
        if (obj.GetComponent<CustomActionHighlight>() != null) return;
        obj.gameObject.AddComponent<CustomActionHighlight>();
    }

    public static void Apply(string targetName, string customActionName = null)
    {
        if (!TextUtils.IsSet(targetName) || GameManager.Obj == null) return;
        if (!GameManager.Obj.NameToObject.TryGetValue(targetName, out var obj)) return;
        Apply(obj);

        // No focus is queued while fast-forwarding or when the target is in the player's
        // inventory.
        if (TextUtils.IsSet(customActionName) && !GameFlow.FastForward)
        {
            bool isInInventory = RoomManager.Obj?.Player?.Inventory?.Contains(targetName) == true;
            if (!isInInventory)
            {
                GameFlow.ActionQueue.Enqueue(async () =>
                {
                    await FocusWithHighlight(obj);
                }, $"Camera focus on '{targetName}' (new custom action: {customActionName})").Forget();
            }
        }
    }

    static async Cysharp.Threading.Tasks.UniTask FocusWithHighlight(LanriNia.PelnoRoObj obj)
    {
        var highlight = obj.GetComponent<CustomActionHighlight>();
        if (highlight != null) highlight._forceShow = true;
        try
        {
            await CameraManager.FocusBriefly(obj.gameObject, 4000);
        }
        finally
        {
            if (highlight != null) highlight._forceShow = false;
        }
    }

    public static void RemoveIfNoCustomActions(LanriNia.PelnoRoObj obj)
    {
        if (obj == null) return;
        var existing = obj.GetComponent<CustomActionHighlight>();
        if (existing != null)
            existing.RemoveIfNoCustomActions();
    }

    public static void RemoveIfNoCustomActions(string targetName)
    {
        if (!TextUtils.IsSet(targetName) || GameManager.Obj == null) return;
        if (!GameManager.Obj.NameToObject.TryGetValue(targetName, out var obj)) return;
        RemoveIfNoCustomActions(obj);
    }
}

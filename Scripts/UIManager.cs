/*
 * On Start, this publishes the floating-text and tooltip prefabs to static holders and links the
 * UIClaims instance to GameFlow and UIInterface. As a result, exclusive-UI checks, claim
 * notifications and UIInterface.ClaimExclusiveUI all go through one claim list.
 */
using Cysharp.Threading.Tasks;
using System;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class UIManager : Singleton<UIManager>, ISubscriber
{
    public UIClaims UIClaims = new UIClaims();
    [Header("Raycast Settings")]
    public Transform Canvas;
    public LayerMask floorLayer;
    public GameObject FloatingText;
    public TooltipPopup TooltipPrefab;
    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    
    private void Start()
    {
        UIInterface.FloatingText = this.FloatingText;
        UIInterface.TooltipPrefab = TooltipPrefab;
        global::FloatingText.FloatingTextPrefab = this.FloatingText;
        global::FloatingText.Initialize();
        GameFlow.HasExclusiveUI += () => UIClaims.HasExclusiveClaim;
        UIClaims.WhenExclusiveClaimed += () => UIInterface.TriggerExclusiveUIClaimed();
        UIClaims.ClaimsChanged.SubscribePermanent(() => UIInterface.TriggerClaimsChanged());

        // Each blocker becomes an exclusive MainScreen claim that auto-manages its active state.
        // The returned action removes every claim the blocker holds, in any region.
        UIInterface.ClaimExclusiveUI = (blocker) =>
        {
            UIClaims.LayClaim(UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.MainScreen, blocker, true, null, null);
            return () => UIClaims.RemoveClaim(blocker);
        };
    }

    private void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }
}

/*
 * Tracks UI claims keyed by handle and region, and decides which claimed objects are shown. In
 * each region, the last non-suppressed exclusive claim in list order wins, and every other claim
 * there is hidden except the caller's. With no winner, exclusive claims are hidden and
 * non-exclusive ones are shown unless suppressed. An exclusive MainScreen claim suppresses every
 * other handle's claims in BottomScreen. LayClaim, RemoveClaim and DismissExclusiveOverlays each
 * rerun UpdateClaims and then raise ClaimsChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.Events;

/// <summary>
/// Manages UI claims using gameobject priority based claims system.
/// </summary>
public class UIClaims
{
    /// <summary>
    /// Raised only when a region's winning exclusive claim goes from inactive to active, not on
    /// every pass.
    /// </summary>
    public event Action WhenExclusiveClaimed;
    public enum ClaimRegion
    {
        MainScreen,
        BottomScreen
    }
    public enum ClaimPriority
    {
        NonExclusive,
        Exclusive
    }
    private List<Claim> claims = new List<Claim>();
    public DreamEvent ClaimsChanged = new DreamEvent();
    
    public class Claim
    {
        public ClaimPriority Priority;
        public ClaimRegion Region;
        public object Handle;
        public bool AutoManageActive;
        public Transform Canvas;
        public Action<bool> OnClaimed;
        public string Name => Handle is GameObject handleObject ? handleObject.name : (Handle?.GetType().Name ?? "Unknown");
        public GameObject AsGameObject => Handle as GameObject;
        /// <summary>
        /// A handle that is not a GameObject counts as always active. It never gets OnClaimed(true)
        /// from UpdateClaims, and it gets OnClaimed(false) on every pass where it loses.
        /// </summary>
        public bool IsActive => AsGameObject == null || AsGameObject.activeSelf;
        public void SetActive(bool active) 
        {
            // With AutoManageActive off, only OnClaimed runs. IsActive keeps reading the object's
            // unchanged state, so the same callback can fire again on later passes.
            if (AutoManageActive)
                AsGameObject?.SetActive(active);
        }
    }
    
    public bool HasExclusiveClaim => HasExclusiveClaimInRegion(ClaimRegion.MainScreen);

    public bool HasExclusiveClaimInRegion(ClaimRegion region, object exceptHandle = null)
    {
        // exceptHandle lets a caller ask whether some other handle holds a live exclusive
        // MainScreen-style claim.
        return claims.Any(c => c.Region == region && c.Priority == ClaimPriority.Exclusive 
            && !IsSuppressedByEncompassingExclusive(c) && !Equals(c.Handle, exceptHandle));
    }

    private bool IsSuppressedByEncompassingExclusive(Claim claim)
    {
        // A claim never suppresses another claim with the same handle. So one handle holding
        // exclusive claims in both MainScreen and BottomScreen keeps its BottomScreen claim
        // unsuppressed.
        return claims.Any(other =>
            other.Priority == ClaimPriority.Exclusive && !Equals(other.Handle, claim.Handle)
            && RegionEncompasses(other.Region, claim.Region));
    }

    private static bool RegionEncompasses(ClaimRegion ownerRegion, ClaimRegion targetRegion)
    {
        // A region never encompasses itself, so competing exclusives in one region are settled by
        // list order in UpdateClaims, not here.
        if (ownerRegion == targetRegion) return false;
        if (ownerRegion == ClaimRegion.MainScreen && targetRegion == ClaimRegion.BottomScreen) return true;
        return false;
    }

    public void LayClaim(ClaimPriority type, ClaimRegion region, object handle, bool autoManageActive = true, 
            Action<bool> onClaimed = null, Transform canvas = null)
    {
        // One claim exists per handle and region pair, so laying a claim again overwrites its
        // priority, callbacks and canvas.
        Claim claim = claims.GetOrAdd(c => Equals(c.Handle, handle) && c.Region == region, () => new Claim());
        claim.Priority = type;
        claim.Region = region;
        claim.Handle = handle;
        claim.AutoManageActive = autoManageActive;
        claim.OnClaimed = onClaimed;
        claim.Canvas = canvas;
        // Passing the handle keeps the new claim from being hidden in this pass, even if another
        // claim wins its region.
        UpdateClaims(handle);
        
        ClaimsChanged.Invoke();
    }
    
    public void RemoveClaim(object handle)
    {
        // Drops the handle's claims in every region without hiding their objects. Only the
        // remaining claims are re-evaluated.
        claims.RemoveAll(c => Equals(c.Handle, handle));
        UpdateClaims(null);
        ClaimsChanged.Invoke();
    }
    
    public void UpdateClaims(object callerHandle = null)
    {
        // Regions with no claims are skipped, so a region whose last claim was just removed is
        // left untouched.
        foreach (ClaimRegion region in Enum.GetValues(typeof(ClaimRegion)).Cast<ClaimRegion>().Where(region => claims.Any(c => c.Region == region)))
        {
            var regionClaims = claims.Where(c => c.Region == region).ToList();
            // Example: exclusive claims A then B in MainScreen. B wins and is activated, while A
            // and every non-exclusive MainScreen claim are hidden.
            var highestPriorityClaim = regionClaims
                .Where(c => c.Priority == ClaimPriority.Exclusive) // exclusive
                .Where(c => !IsSuppressedByEncompassingExclusive(c)) // not suppressed by an encompassing exclusive in another region
                .LastOrDefault(); // last as top canvases come later

            if (highestPriorityClaim != null)
            {
                if (!highestPriorityClaim.IsActive)
                {
                    highestPriorityClaim.OnClaimed?.Invoke(true);
                    highestPriorityClaim.SetActive(true);
                    WhenExclusiveClaimed?.Invoke();
                }

                // Losing claims include non-exclusive ones. A loser whose handle is the caller's
                // stays as it is.
                foreach (Claim claim in regionClaims.Where(c => c != highestPriorityClaim).ToList())
                {
                    if (claim.IsActive && !Equals(claim.Handle, callerHandle))
                    {
                        claim.OnClaimed?.Invoke(false);
                        claim.SetActive(false);
                    }
                }
                continue;
            }
            // Reached when no exclusive here survives suppression. Example: exclusive X in
            // MainScreen, plus exclusive Y and non-exclusive Z in BottomScreen. BottomScreen has
            // no winner, so Y is hidden here and Z is hidden by the loop below.
            foreach (Claim claim in regionClaims.Where(c => c.Priority == ClaimPriority.Exclusive))
            {
                if (claim.IsActive && !Equals(claim.Handle, callerHandle))
                {
                    claim.OnClaimed?.Invoke(false);
                    claim.SetActive(false);
                }
            }

            foreach (Claim claim in regionClaims.Where(c => c.Priority == ClaimPriority.NonExclusive))
            {
                if (IsSuppressedByEncompassingExclusive(claim))
                {
                    if (claim.IsActive && !Equals(claim.Handle, callerHandle))
                    {
                        claim.OnClaimed?.Invoke(false);
                        claim.SetActive(false);
                    }
                }
                else if (!claim.IsActive)
                {
                    claim.OnClaimed?.Invoke(true);
                    claim.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Immediately removes all exclusive claims in the MainScreen region and hides their objects,
    /// then re-evaluates claim priority.
    /// </summary>
    public void DismissExclusiveOverlays()
    {
        // The list is copied first because claims are removed inside the loop. Objects are hidden
        // directly, with no OnClaimed(false) and regardless of AutoManageActive.
        foreach (var claim in claims.Where(c => c.Region == ClaimRegion.MainScreen
                     && c.Priority == ClaimPriority.Exclusive).ToList())
        {
            claim.AsGameObject?.SetActive(false);
            claims.Remove(claim);
        }
        // No MainScreen exclusive remains after the removal, so MainScreen non-exclusive claims
        // and previously suppressed BottomScreen claims can be shown again.
        UpdateClaims();
        ClaimsChanged.Invoke();
    }
}

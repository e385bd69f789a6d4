using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using Backend;
using Gameplay.GameFramework;
using HighlightPlus;
using Utils;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Highlights objectives by adding a spotlight and an inner glow (HighlightEffect) with pulsing animation.
/// Targets are the objects named by hintable open steps, including their numbered copies.
/// </summary>
public partial class ObjectiveHighlighter : ISubscriber
{
    // Pulse timing
    private static readonly float _PulseDurationBase = 5f;
    private static readonly float _PulseDurationMinMult = 1.5f;
    private static readonly float _PulseDurationMaxMult = 2.5f;
    private static readonly float _GlowFraction = 0.35f; // 35% glow, 65% dark

    // Intensity ranges
    private static readonly float _LightIntensityMin = 0f;
    private static readonly float _LightIntensityMax = 1f;

    // Spotlight geometry constants
    private const float _SpotlightRange = 10f;
    private const float _MinSpotlightAngle = 20f;
    private const float _MaxSpotlightAngle = 80f;

    // Spotlight placement constants
    private const float _SpotlightPadding = 1.2f;
    private const float _SpotlightHeight = 1f;
    private const float _WallSpotlightDistance = 1f;

    // Inner glow (floor highlight) constants
    private const float _InnerGlowMin = 0f;
    private const float _InnerGlowMax = 0.5f;
    private const float _InnerGlowWidth = 1.5f;

    // Copy alternation constants
    private const float _CopyAlternationDuration = 6f; // Show one copy for 6s
    private const float _CopyFadeDuration = 1f; // 1s fade between copies

    // Appear delay constants (randomized so multiple highlights don't pop at once)
    private const float _BaseAppearDelay = 2.5f;
    private const float _AppearDelayRandomRange = 1.5f;

    private static bool Log => GameConfig.Obj?.DebugOpts?.Highlights == true;

    // Colors
    private static readonly UnityEngine.Color _SpotlightColor = new UnityEngine.Color(0.85f, 0.92f, 1f, 1f);
    private static readonly UnityEngine.Color _InnerGlowColor = new UnityEngine.Color(0.5f, 0.75f, 1f, 1f);

    private class ObjectiveHighlightData
    {
        public UnityEngine.Light Spotlight;
        public HighlightEffect InnerGlow;

        // Appear delay — counts down before highlight activates
        public float DelayRemaining;

        // Individual pulse timing
        public float PulseDuration;
        public float PulseTime;

        // Copy alternation (for duplicate spawned objects)
        public float FadeMultiplier = 1f;
    }

    // Copy alternation groups
    private class CopyGroup
    {
        public List<PelnoRoObj> Copies = new List<PelnoRoObj>();
        public int CurrentIndex;
        public float TimeUntilSwitch;
        public float FadeProgress;
        public bool IsFading;
    }

    System.Collections.Generic.List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    private readonly HintManager manager;
    private Dictionary<PelnoRoObj, ObjectiveHighlightData> activeHighlights = new();
    private Dictionary<string, CopyGroup> copyGroups = new();
    private HashSet<string> lastOpenStepNames = new();
    private bool refreshPending;
    private float pulseTime;
    private GameObject spotlightContainer;
    private Coroutine updateCoroutine;
    private HashSet<string> currentObjectiveInventoryItems = new();
    public bool GlowEnabled;

    public void Initialize()
    {
        // Subscribe to story state events
        GameplayStepsManager.StepsUpdatedEvent += OnStepsUpdated;
        GameplayStepsManager.StepCompletedEvent += OnStepCompleted;
        GameplayStepsManager.StepUnlockedEvent += OnStepUnlocked;
        GameFlow.ActionQueue.BusyChanged += OnQueueBusyChanged;
        CustomPlayerActionsEvents.Changed += OnCustomActionsChanged;

        // Create container for spotlights
        spotlightContainer = new GameObject("ObjectiveHighlights");
        spotlightContainer.transform.SetParent(Singleton<GameManager>.Obj.transform);

        // Start highlighting once objects are registered
        RoomManager.RoomObjectsRegistered.RunOnceWhenInitializedThenRemove(() =>
        {
            RefreshHighlights();
            updateCoroutine = Singleton<GameManager>.Obj.StartCoroutine(UpdateLoop());
        });
    }

    public void Shutdown()
    {
        GameplayStepsManager.StepsUpdatedEvent -= OnStepsUpdated;
        GameplayStepsManager.StepCompletedEvent -= OnStepCompleted;
        GameplayStepsManager.StepUnlockedEvent -= OnStepUnlocked;
        GameFlow.ActionQueue.BusyChanged -= OnQueueBusyChanged;
        CustomPlayerActionsEvents.Changed -= OnCustomActionsChanged;
        SubscriptionTracker.UnsubscribeAll(this);

        if (updateCoroutine != null && Singleton<GameManager>.Obj != null)
        {
            Singleton<GameManager>.Obj.StopCoroutine(updateCoroutine);
        }

        ClearAllHighlights();

        if (spotlightContainer != null)
        {
            Object.Destroy(spotlightContainer);
        }
    }

    IEnumerator UpdateLoop()
    {
        while (true)
        {
            // The loop pauses while the action queue is busy or an interaction target is set;
            // timers and delays freeze because UpdatePulse is not called.
            bool paused = GameFlow.ActionQueue.IsBusy
                || GameState.InteractTarget != null;

            // Suppression only zeroes output; highlight objects and their timers are kept so glow
            // resumes where it stopped.
            if (!GlowEnabled || paused)
            {
                // Glow disabled or busy — suppress glow and pause all timers
                SuppressHighlights();
            }
            else
            {
                // Refresh highlights if steps changed while unpaused
                if (refreshPending)
                {
                    refreshPending = false;
                    RefreshHighlights();
                }

                UpdatePulse();
            }

            yield return null;
        }
    }

    private void OnStepsUpdated()
    {
        refreshPending = true;
    }

    private void OnStepCompleted(AIStep step)
    {
        refreshPending = true;
    }

    private void OnStepUnlocked(AIStep step)
    {
        refreshPending = true;
    }

    private void OnCustomActionsChanged()
    {
        // RefreshHighlights skips when open step names match the last set, so clearing it forces a
        // full rescan even though no step changed.
        lastOpenStepNames.Clear(); // bust the early-out so highlights rebuild
        RefreshHighlights();
    }

    private void OnQueueBusyChanged(bool busy)
    {
        // A refresh deferred while the queue was busy runs as soon as it goes idle, without
        // waiting for the next loop frame.
        if (!busy && refreshPending)
        {
            refreshPending = false;
            RefreshHighlights();
        }
    }

    public void SetGlowEnabled(bool enabled)
    {
        GlowEnabled = enabled;

        if (enabled)
        {
            // Force rebuild when re-enabling
            lastOpenStepNames.Clear();
            refreshPending = true;
        }
        else
        {
            SuppressHighlights();
        }
    }

    public IEnumerable<string> GetObjectiveInventoryItems()
    {
        return currentObjectiveInventoryItems;
    }

    /// <summary>
    /// Scans for eligible objectives based on current open steps,
    /// including duplicate instances for copy alternation.
    /// </summary>
    void RefreshHighlights()
    {
        var openStepNames = GameplayStepsManager.OpenSteps.Select(s => s.Name).ToHashSet();

        // Early out if open steps haven't changed
        if (openStepNames.SetEquals(lastOpenStepNames))
        {
            if (Log) Debug.Log("[ObjHighlight] RefreshHighlights SKIP — steps unchanged: [" + string.Join(",", openStepNames) + "]");
            return;
        }

        if (Log)
        {
            var prevEligible = GameplayStepsManager.GetHintableStepTargetNames().ToList();
            Debug.Log("[ObjHighlight] RefreshHighlights | openSteps=[" + string.Join(",", openStepNames) +
                "] hintableSteps=[" + string.Join(",", GameplayStepsManager.HintableOpenSteps.Select(s => s.Name + "(" + s.Verb?.GetType().Name + ")")) +
                "] targets=[" + string.Join(",", prevEligible) + "]");
        }

        lastOpenStepNames = openStepNames;

        // Collect all eligible objects including duplicates
        HashSet<PelnoRoObj> eligibleObjects = GetAllEligibleObjectsWithCopies().ToHashSet();

        if (Log)
        {
            Debug.Log("[ObjHighlight] Eligible objects: [" +
                string.Join(",", eligibleObjects.Select(o => o.Name)) + "]");
        }

        // Remove highlights for objects no longer in objective
        foreach (PelnoRoObj obj in activeHighlights.Keys.Where(obj => !eligibleObjects.Contains(obj)).ToList())
        {
            RemoveHighlight(obj);
        }

        // Add highlights for new objectives
        foreach (var obj in eligibleObjects)
        {
            if (!activeHighlights.ContainsKey(obj))
                AddHighlight(obj);
        }

        // Rebuild copy alternation groups
        RebuildCopyGroups(eligibleObjects);

        // Cache inventory item names of hintable steps
        currentObjectiveInventoryItems = GameplayStepsManager.GetHintableStepInventoryItemNames().ToHashSet();
    }

    // Collect eligible objects including numbered duplicates
    private IEnumerable<PelnoRoObj> GetAllEligibleObjectsWithCopies()
    {
        // Yields nothing before the game manager exists or a room is set, which clears every
        // highlight on that refresh.
        if (Singleton<GameManager>.Obj == null) yield break;

        UnityRoom room = Singleton<RoomManager>.Obj?.CurrentRoom;
        if (room == null) yield break;

        foreach (string targetName in GameplayStepsManager.GetHintableStepTargetNames())
        {
            // Base object
            if (Singleton<GameManager>.Obj.NameToObject.TryGetValue(targetName, out var baseObj))
            {
                if (Log) Debug.Log($"[ObjHighlight] Eligible candidate '{targetName}' found={baseObj != null} hasCustomAction={baseObj?.GetComponent<CustomActionHighlight>() != null}");
                // Name-table entries that hold null are skipped.
                if (baseObj != null)
                    yield return baseObj;
            }
            else
            {
                if (Log) Debug.Log($"[ObjHighlight] Target '{targetName}' NOT found in NameToObject");
            }

            // Numbered duplicates: Name_1, Name_2, ...
            for (int i = 1; ; i++)
            {
                string numberedName = $"{targetName}_{i}";
                // Copies are looked up in the current room only, while the base object comes from
                // the game-wide name table.
                if (!room.AllObjectsDict.TryGetValue(numberedName, out var numberedObj))
                    break;
                yield return numberedObj;
            }
        }
    }

    private void RebuildCopyGroups(HashSet<PelnoRoObj> eligibleObjects)
    {
        // Groups are rebuilt on every refresh, so alternation restarts at the first copy with a
        // full 6 second hold.
        copyGroups.Clear();

        var grouped = eligibleObjects.GroupBy(obj => GetBaseName(obj.Name));

        foreach (var group in grouped)
        {
            // Copies are ordered by Index, and CurrentIndex walks this order.
            var copies = group.OrderBy(obj => obj.Index).ToList();

            // A lone object gets no group and keeps FadeMultiplier 1, so it always pulses at full
            // strength.
            if (copies.Count > 1)
            {
                // Multiple copies -- set up alternation
                CopyGroup cg = new CopyGroup
                {
                    Copies = copies,
                    CurrentIndex = 0,
                    TimeUntilSwitch = _CopyAlternationDuration,
                    FadeProgress = 0f,
                    IsFading = false
                };
                copyGroups[group.Key] = cg;

                // Start highlight data for each copy
                // First copy visible, rest hidden
                for (int i = 0; i < copies.Count; i++)
                {
                    // New highlights start with FadeMultiplier 1, so non-first copies must be
                    // zeroed here or every copy would glow at once.
                    if (activeHighlights.TryGetValue(copies[i], out var highlight))
                    {
                        highlight.FadeMultiplier = i == 0 ? 1f : 0f;
                    }
                }
            }
            else if (activeHighlights.TryGetValue(copies[0], out var lone))
            {
                lone.FadeMultiplier = 1f;
            }
        }
    }

    private string GetBaseName(string name)
    {
        int lastUnderscore = name.LastIndexOf('_');
        // A name ending in an underscore and an integer counts as a copy of the part before it, so
        // "Lamp_2" groups under "Lamp". A leading underscore at index 0 is not treated as a
        // suffix.
        if (lastUnderscore > 0 && int.TryParse(name.Substring(lastUnderscore + 1), out _))
        {
            return name.Substring(0, lastUnderscore);
        }
        return name;
    }

    void AddHighlight(PelnoRoObj obj)
    {
        // Null or already highlighted objects are ignored, so a repeated eligible name never
        // creates a second spotlight.
        if (obj == null || activeHighlights.ContainsKey(obj))
            return;

        ObjectiveHighlightData data = new ObjectiveHighlightData();

        // Create spotlight under the container; SpotlightFollower keeps it positioned on the object
        GameObject spotlightObj = new GameObject("ObjectiveSpotlight_" + obj.Name);
        spotlightObj.transform.SetParent(spotlightContainer.transform);

        // Calculate spotlight angle based on object size
        float calculatedAngle = CalculateSpotAngleForObject(obj);

        // Determine if this is a wall-mounted or floor object
        bool isWallMounted = obj.Mounting.IsWallMounted();

        if (isWallMounted)
        {
            // Wall-mounted: position 1m in front of object center
            Vector3 objectCenter = GetObjectCenter(obj);
            Vector3 wallNormal = GetWallNormal(obj);

            spotlightObj.transform.position = objectCenter + wallNormal * _WallSpotlightDistance;
            spotlightObj.transform.rotation = Quaternion.LookRotation(-wallNormal);
        }
        else
        {
            // Floor objects: position 1m above object top
            Vector3 objectTop = GetObjectTopPosition(obj);
            spotlightObj.transform.position = objectTop + Vector3.up * _SpotlightHeight;
            spotlightObj.transform.rotation = Quaternion.LookRotation(Vector3.down);
        }

        // Setup Unity Light component directly
        Light light = spotlightObj.AddComponent<Light>();
        light.type = LightType.Spot;
        light.renderMode = LightRenderMode.ForcePixel;
        light.color = _SpotlightColor;
        // Intensity stays 0 until the appear delay ends and UpdatePulse drives it.
        light.intensity = 0f; // Start invisible, brighten over time
        light.range = _SpotlightRange;
        light.spotAngle = calculatedAngle;
        // Inner cone is 60% of the outer, leaving a soft edge band.
        light.innerSpotAngle = calculatedAngle * 0.6f;
        light.shadows = LightShadows.None;

        // Ignore player/characters so they don't block spotlight
        int charactersLayer = LayerMask.NameToLayer("Characters");
        // Removes the Characters layer from the light so characters are not lit by it.
        light.cullingMask = ~(1 << charactersLayer);

        data.Spotlight = light;

        // Add SpotlightFollower component to handle position updates
        SpotlightFollower follower = spotlightObj.AddComponent<SpotlightFollower>();
        // The follower reapplies this placement each frame, so moving targets keep their
        // spotlight; floor spotlights keep the rotation set here.
        follower.Initialize(obj, _SpotlightHeight, _WallSpotlightDistance, calculatedAngle);

        // Base white glow on the object's renderer (floor highlight)
        data.InnerGlow = InnerGlowUtils.CreateInnerGlow(obj.gameObject, _InnerGlowColor,
            _InnerGlowMin, _InnerGlowWidth);

        activeHighlights[obj] = data;

        // Randomize appear delay and pulse speed so highlights pop in organically
        data.DelayRemaining = _BaseAppearDelay + Random.Range(-_AppearDelayRandomRange, _AppearDelayRandomRange);
        // PulseDuration is 5 times a random 1.5 to 2.5, so each highlight pulses every 7.5 to 12.5
        // seconds.
        data.PulseDuration = _PulseDurationBase * Random.Range(_PulseDurationMinMult, _PulseDurationMaxMult);
        data.PulseTime = Random.Range(0f, data.PulseDuration); // Random start in cycle
    }

    void RemoveHighlight(PelnoRoObj obj)
    {
        if (!activeHighlights.TryGetValue(obj, out ObjectiveHighlightData data))
            return;

        // Clean up spotlight (light is on the spotlight object itself)
        if (data.Spotlight != null)
        {
            // The light lives on its own GameObject, so destroying that object removes both.
            Object.Destroy(data.Spotlight.gameObject);
        }

        // Clean up inner glow
        if (data.InnerGlow != null)
        {
            // Only the effect component is destroyed; the glowing object itself stays.
            Object.Destroy(data.InnerGlow);
        }

        activeHighlights.Remove(obj);
    }

    void ClearAllHighlights()
    {
        foreach (var kvp in activeHighlights)
        {
            // Destroy spotlight (light is on the spotlight object itself)
            if (kvp.Value.Spotlight != null)
            {
                Object.Destroy(kvp.Value.Spotlight.gameObject);
            }

            if (kvp.Value.InnerGlow != null)
            {
                Object.Destroy(kvp.Value.InnerGlow);
            }
        }
        activeHighlights.Clear();
    }

    /// <summary>
    /// Instantly zero out spotlight and inner glow without destroying them.
    /// Used during cutscenes/gameplay to prevent glow leaking into camera shots.
    /// </summary>
    void SuppressHighlights()
    {
        foreach (var data in activeHighlights.Values)
        {
            if (data.Spotlight != null) data.Spotlight.intensity = 0f;
            if (data.InnerGlow != null) data.InnerGlow.innerGlow = 0f;
        }
    }

    void UpdatePulse()
    {
        if (activeHighlights.Count == 0) return;

        // Update copy alternation
        UpdateCopyAlternation();

        float glowFraction = _GlowFraction;

        foreach (var kvp in activeHighlights)
        {
            ObjectiveHighlightData data = kvp.Value;

            // Countdown appear delay before activating highlight
            if (data.DelayRemaining > 0f)
            {
                data.DelayRemaining -= Time.deltaTime;
                if (data.Spotlight != null) data.Spotlight.intensity = 0f;
                if (data.InnerGlow != null) data.InnerGlow.innerGlow = 0f;
                continue;
            }

            // Update individual pulse timing
            data.PulseTime += Time.deltaTime;
            // PulseTime starts at a random point in [0, PulseDuration) and only grows, so the
            // modulo keeps the phase in [0, 1) however long the loop runs.
            float pulsePhase = (data.PulseTime % data.PulseDuration) / data.PulseDuration;

            // Pulse value using specified glow fraction, works through cycle boundaries
            float pulse = 0f;
            // Phases at or past the glow fraction stay at pulse 0, so each cycle is dark for its
            // remaining 65%.
            if (pulsePhase < glowFraction)
            {
                float progress = pulsePhase / glowFraction;
                // Single smooth up/down cycle
                pulse = (1f - Mathf.Cos(progress * Mathf.PI * 2f)) * 0.5f;
            }
            // else pulse = 0 (fully dark)

            // Apply copy alternation fade multiplier
            float fadeMult = data.FadeMultiplier;

            // Apply to spotlight intensity directly
            if (data.Spotlight != null)
            {
                data.Spotlight.intensity = Mathf.Lerp(_LightIntensityMin, _LightIntensityMax, pulse) * fadeMult;
            }

            // Apply to inner glow
            if (data.InnerGlow != null)
            {
                data.InnerGlow.innerGlow = Mathf.Lerp(_InnerGlowMin, _InnerGlowMax, pulse) * fadeMult;
            }
        }
    }

    private void UpdateCopyAlternation()
    {
        foreach (var group in copyGroups.Values)
        {
            if (group.IsFading)
            {
                group.FadeProgress += Time.deltaTime / _CopyFadeDuration;

                if (group.FadeProgress >= 1f)
                {
                    // Fade complete -- advance to next copy
                    group.FadeProgress = 0f;
                    group.IsFading = false;
                    // After a 1 second fade the next copy shows alone for 6 seconds, wrapping back
                    // to the first after the last.
                    group.CurrentIndex = (group.CurrentIndex + 1) % group.Copies.Count;
                    group.TimeUntilSwitch = _CopyAlternationDuration;

                    // Set final multipliers
                    for (int i = 0; i < group.Copies.Count; i++)
                    {
                        if (activeHighlights.TryGetValue(group.Copies[i], out var data))
                        {
                            data.FadeMultiplier = (i == group.CurrentIndex) ? 1f : 0f;
                        }
                    }
                }
                else
                {
                    // Interpolate between copies
                    int fadeOutIndex = group.CurrentIndex;
                    int fadeInIndex = (group.CurrentIndex + 1) % group.Copies.Count;

                    // SmoothStep eases the crossfade; the outgoing and incoming multipliers always
                    // sum to 1.
                    float t = Mathf.SmoothStep(0f, 1f, group.FadeProgress);

                    for (int i = 0; i < group.Copies.Count; i++)
                    {
                        if (activeHighlights.TryGetValue(group.Copies[i], out var data))
                        {
                            if (i == fadeOutIndex)
                            {
                                data.FadeMultiplier = 1f - t;
                            }
                            else if (i == fadeInIndex)
                            {
                                data.FadeMultiplier = t;
                            }
                            else
                            {
                                data.FadeMultiplier = 0f;
                            }
                        }
                    }
                }
            }
            else
            {
                group.TimeUntilSwitch -= Time.deltaTime;
                if (group.TimeUntilSwitch <= 0f)
                {
                    // Fading starts on the next frame; the hold time is reset only when the fade
                    // completes.
                    group.IsFading = true;
                }
            }
        }
    }

    // Helper: Get the top position of an object for spotlight placement
    private Vector3 GetObjectTopPosition(PelnoRoObj obj)
    {
        // Try AIVisualCharacter.Height first
        if (obj.IsCharacter)
        {
            if (obj.AIVisual is AIVisualCharacter charVisual && charVisual.Height > 0)
            {
                Vector3 pos = obj.transform.position;
                return new Vector3(pos.x, pos.y + charVisual.Height, pos.z);
            }
        }

        // Try renderer bounds
        Renderer renderer = obj.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            Bounds bounds = renderer.bounds;
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        // Fallback
        return obj.transform.position + Vector3.up * 1.5f;
    }

    // Helper: Get the center position of an object (for wall-mounted objects)
    private Vector3 GetObjectCenter(PelnoRoObj obj)
    {
        // Try renderer bounds first for accurate center
        Renderer renderer = obj.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            return renderer.bounds.center;
        }

        // Fallback to transform position
        return obj.transform.position;
    }

    // Helper: Get the wall normal direction for wall-mounted objects
    private Vector3 GetWallNormal(PelnoRoObj obj)
    {
        // Use PlacedOnWallIndex to get actual wall normal from registered wall
        int wallIndex = obj.PlacedOnWallIndex;
        var walls = Singleton<RoomManager>.Obj?.CurrentRoom?.Walls;
        // An out-of-range or negative wall index falls back to the object's forward.
        if (wallIndex >= 0 && walls != null && wallIndex < walls.Count)
        {
            return walls[wallIndex].Normal3D;
        }

        // Fallback to object's forward direction
        return obj.transform.forward;
    }

    // Calculate spotlight angle to match object footprint with padding
    private float CalculateSpotAngleForObject(PelnoRoObj obj)
    {
        // Distance from spotlight to target
        const float distance = _SpotlightHeight;

        // Half of the object's footprint size (radius)
        float radius = GetObjectFootprintRadius(obj);

        // Apply padding to radius
        float paddedRadius = radius * _SpotlightPadding;

        // angle = 2 * atan(paddedradius/distance) * Mathf.Rad2Deg
        float angleRad = Mathf.Atan(paddedRadius / distance);
        float angleDeg = angleRad * Mathf.Rad2Deg;

        // angle(diameter) = 2*angle(radius)
        return Mathf.Clamp(angleDeg * 2, _MinSpotlightAngle, _MaxSpotlightAngle);
    }

    // Get the footprint radius (half-width) of an object for spotlight sizing
    private float GetObjectFootprintRadius(PelnoRoObj obj)
    {
        // Characters: small footprint based on height (width is roughly 30% of height)
        if (obj.IsCharacter)
        {
            if (obj.AIVisual is AIVisualCharacter charVisual && charVisual.Height > 0)
            {
                // A 1.8m character gets a 0.54m radius.
                return charVisual.Height * 0.3f;
            }
        }

        // Props: use renderer bounds
        Renderer renderer = obj.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            Bounds bounds = renderer.bounds;
            // Use the larger of x/z
            float maxExtent = Mathf.Max(bounds.extents.x, bounds.extents.z);
            return maxExtent;
        }

        // Fallback: default to ~1m spotlight width
        return 0.5f;
    }
}

/// <summary>
/// Spotlight follower component that updates spotlight position each frame
/// </summary>
class SpotlightFollower : MonoBehaviour
{
    private LanriNia.PelnoRoObj target;
    private float height;
    private float wallDistance;
    private float spotAngle;
    private bool isWallMounted;

    public void Initialize(LanriNia.PelnoRoObj target, float height, float wallDistance, float spotAngle)
    {
        this.target = target;
        this.height = height;
        this.wallDistance = wallDistance;
        this.spotAngle = spotAngle;
        this.isWallMounted = target.Mounting.IsWallMounted();
    }

    void LateUpdate()
    {
        // The follower destroys its own light once the target is gone or inactive, leaving the
        // highlight entry with a destroyed light that the null checks skip.
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            Destroy(gameObject);
            return;
        }

        if (isWallMounted)
        {
            Vector3 objectCenter = GetTargetCenter();
            Vector3 wallNormal = GetWallNormal();
            transform.position = objectCenter + wallNormal * wallDistance;
            transform.rotation = Quaternion.LookRotation(-wallNormal);
        }
        else
        {
            Vector3 objectTop = GetTargetTopPosition();
            transform.position = objectTop + Vector3.up * height;
        }
    }

    private Vector3 GetTargetTopPosition()
    {
        if (target.IsCharacter)
        {
            if (target.AIVisual is AIVisualCharacter charVisual && charVisual.Height > 0)
            {
                return new Vector3(target.transform.position.x,
                    target.transform.position.y + charVisual.Height,
                    target.transform.position.z);
            }
        }

        Renderer renderer = target.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            Bounds bounds = renderer.bounds;
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        return target.transform.position + Vector3.up * 1.5f;
    }

    private Vector3 GetTargetCenter()
    {
        Renderer renderer = target.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            return renderer.bounds.center;
        }
        return target.transform.position;
    }

    private Vector3 GetWallNormal()
    {
        int wallIndex = target.PlacedOnWallIndex;
        var walls = Singleton<RoomManager>.Obj?.CurrentRoom?.Walls;
        if (wallIndex >= 0 && walls != null && wallIndex < walls.Count)
        {
            return walls[wallIndex].Normal3D;
        }
        return target.transform.forward;
    }
}

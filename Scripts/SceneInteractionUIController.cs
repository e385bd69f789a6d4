/*
 * Turns pointer input over the 3D room into player movement, interaction choices and hover
 * tooltips. Each frame, Update checks a set of blocking conditions, casts from the pointer,
 * filters and sorts the hits, and then either dismisses open speech or dialogs, hands the nearest
 * interactable objects to InteractionController, or walks the player to the clicked point. Actions
 * chosen through InteractionController come back through StartAction, which records the target and
 * interaction type, pauses an NPC target, and then either acts at once or walks there first
 * through WalkToAndAct. DoAction re-checks range and dispatches by interaction type. The target
 * and currentInteractionType fields carry this state between calls, and a newer selection
 * overwrites them.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using Gameplay.Player;
using System.Collections.Generic;
using System.Linq;
using Unity.AI.Navigation;
using UnityEngine;
using Utils;

public class SceneInteractionUIController : MonoBehaviour, ISubscriber
{
    /// <summary>
    /// Used only on mobile or the simulator, so that a fingertip tap still reaches small objects
    /// slightly off the touch point.
    /// </summary>
    private const float MobileInteractionSphereRadius = 0.2f;
    private const float InteractionCastDistance = 1000f;
    /// <summary>
    /// Largest extra ray depth, in world units, that a neighbouring hit may lie beyond the primary
    /// hit and still be offered as a candidate.
    /// </summary>
    private const float MaxCandidateDepthBeyondPrimary = 0.9f;
    /// <summary>
    /// Hit points within this distance of the primary hit point count as candidates without any
    /// bounds comparison.
    /// </summary>
    private const float MaxCandidatePointDistanceFromPrimary = 1.1f;
    /// <summary>
    /// Largest allowed gap between the primary and candidate combined bounds when their hit points
    /// are farther apart than the previous limit.
    /// </summary>
    private const float MaxCandidateBoundsSeparation = 0.65f;

    static private bool IsMobileOrSimulator => InputUtils.IsMobileOrSimulator;
    /// <summary>
    /// Storage required by ISubscriber; OnDestroy passes this object to
    /// SubscriptionTracker.UnsubscribeAll.
    /// </summary>
    List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    MoveController moveController;
    /// <summary>
    /// Point where the thin centre ray first hit a valid collider on mobile. It is null on desktop
    /// or on a miss, is reset on every GetInteractionHits call, and is passed to
    /// InteractionController with the chosen target.
    /// </summary>
    Vector3? mobileCenterRayHitPoint;
    /// <summary>
    /// Raised whenever a plain click or a WalkTo action sends the player walking to a point.
    /// </summary>
    public System.Action MoveStarted;

    private string currentInteractionType;
    private PelnoRoObj target;
    private GameObject currentTooltipTarget;

    private void Start()
    {
        // Waits for the room to exist, because the player's MoveController is looked up only in
        // OnRoomInitialized.
        RoomManager.RoomInitialized.RunIfOrWhenInitialized(this, OnRoomInitialized);
        // Any exclusive UI claim closes the hover tooltip so it does not stay drawn over the
        // claiming panel.
        Singleton<UIManager>.Obj.UIClaims.WhenExclusiveClaimed += () => { TooltipPopup.Close(); };
    }

    private void OnDestroy() =>
        SubscriptionTracker.UnsubscribeAll(this);

    private void OnRoomInitialized()
    {
        // Can stay null when there is no room or player; Update then treats the whole controller
        // as inactive.
        moveController = Singleton<RoomManager>.Obj?.Player?.GetComponent<MoveController>();
        Singleton<InteractionController>.Obj.OnActionSelected += StartAction;
        if (moveController != null)
        {
            // Starting any movement ends the current speech unless the speech bubble is marked
            // non-blocking.
            moveController.MovementStarting += pos =>
            {
                if (Singleton<SpeechBubbleManagerUI>.Obj?.IsNonBlockingSpeech != true)
                    Singleton<SpeechController>.Obj.Exit();
            };
        }
    }

    private void Update()
    {
        UnityEngine.Vector2 screenPos = default;
        bool tooltipShowing = false;
        bool active = true;
        // Evaluated once per frame so that the blocking check and the tooltip cleanup at the end
        // use the same value.
        bool hasPendingDialogSpeech = GameFlow.HasActiveSpeech?.Invoke() ?? false;

        // Each condition below only disables pointer handling for this frame; the tooltip cleanup
        // after the block still runs.
        if (moveController == null) active = false;
        if (Singleton<UIManager>.Obj?.UIClaims?.HasExclusiveClaim == true) active = false;
        if (InteractionUI.Current != null && InteractionUI.Current.gameObject.activeSelf) active = false;
        if (Singleton<RoomManager>.Obj?.Player == null || UnityEngine.Camera.main == null) active = false;
        if (GameFlow.ActionQueue.HasPendingActions) active = false;
        if (hasPendingDialogSpeech) active = false;
        if (Singleton<AIManager>.Obj?.GameplayLLM?.IsDoingStuff == true) active = false;
        if (MovieMode.IsEnabled) active = false;

        if (active && !UIUtil.IsOverUI() && !UIUtil.IsMouseOutsideScreen() &&
            InputUtils.TryGetPointerPosition(out screenPos))
        {
            Ray ray = UnityEngine.Camera.main.ScreenPointToRay(screenPos);
            // Nearest hits come first. Faded-out objects and DoorClearance colliders are dropped,
            // so they neither block the pointer nor receive clicks.
            RaycastHit[] allHits = GetInteractionHits(ray).Where(IsValidInteractionHit).OrderBy(h => h.distance).ToArray();
            // When the nearest valid hit is a wall, hits is emptied so objects behind the wall
            // cannot be picked. The click still walks to the wall point further down.
            bool hitWall = allHits.Length > 0 && allHits[0].collider.gameObject.layer == LayerUtils.WallLayer;
            RaycastHit[] hits = hitWall ? new RaycastHit[0] : allHits.Where(IsInteractableHit).ToArray();

            if (allHits.Length > 0)
            {
                // Nearest valid hit of any kind; its point becomes the walk target even when it is
                // not interactable.
                RaycastHit hit = allHits[0];

                // Click handling order matters: open dialog, interaction dialog, speech display,
                // interactable hits, the player, then walking. Each earlier branch returns to
                // consume the click, which also skips the tooltip code that frame.
                if (InputUtils.GetPointerDown())
                {
                    // If a dialog is open, close it and consume the click — don't interact with anything behind it
                    if (Dialog.CurrentDialog != null && (Singleton<SpeechBubbleManagerUI>.Obj?.IsNonBlockingSpeech ?? false) == false)
                    {
                        Destroy(Dialog.CurrentDialog.gameObject);
                        return;
                    }

                    if (Singleton<InteractionController>.Obj.ShowingDialog)
                    {
                        Singleton<InteractionController>.Obj.DestroyDialog();
                        return;
                    }

                    // The speech display closes unless its speech is non-blocking or the bubble
                    // itself would take this click.
                    if (Singleton<SpeechDisplayUIController>.Obj.IsOpen() && !Singleton<SpeechBubbleManagerUI>.Obj.IsNonBlockingSpeech &&
                        !SpeechBubbleUI.WouldConsumeClick())
                    {
                        Singleton<SpeechDisplayUIController>.Obj.Exit();
                        return;
                    }

                    // Any interactable hit is handled here and returns, so walking is reached only
                    // when hits is empty.
                    if (TryOpenInteractionMenu(hits)) return;

                    // Clicking the player's own collider interacts only if it carries the
                    // Interactable tag, and never walks.
                    if (hit.collider.gameObject == Singleton<RoomManager>.Obj.Player.gameObject)
                    {
                        GameObject obj = hit.collider.gameObject;
                        if (obj.HasTagInHierarchy("Interactable"))
                        {
                            Singleton<InteractionController>.Obj.InteractWith(obj, hit.point);
                        }
                        return;
                    }

                    bool clickCanWalkOn = hit.collider.gameObject.GetComponent<PelnoRoObj>()?.AIVisualObject?.ObjectType.CanWalkOn() == true;
                    bool hitHasInteractables = hits.Length > 0;
                    bool isNavMeshLinkCollider = hit.collider.transform.parent?.GetComponent<NavMeshSurface>() != null;
                    if (clickCanWalkOn || isNavMeshLinkCollider || hitWall || !hitHasInteractables)
                    {
                        // The pending action is abandoned, so an NPC paused by StartAction resumes
                        // before the player walks elsewhere.
                        if (target != null)
                            target.GetComponentInParent<NPCBehaviour>()?.Resume();
                        target = null;
                        currentInteractionType = null;
                        GameState.SetCurrentInteractionType(null);
                        moveController.MoveTo(hit.point, 0f, false).Forget();
                        MoveStarted?.Invoke();
                    }
                }

                if (!Singleton<InteractionController>.Obj.ShowingDialog && hits.Length > 0)
                {
                    // Tooltip follows the nearest interactable. Without a PelnoRoObj in its
                    // parents, forgeObj is null and no tooltip opens.
                    GameObject tooltipTarget = hits[0].collider.gameObject.GetComponentInParent<PelnoRoObj>()?.gameObject ?? hits[0].collider.gameObject;
                    var forgeObj = tooltipTarget.GetComponentInParent<PelnoRoObj>();
                    if (forgeObj != null)
                    {
                        // The popup is reopened only when the hovered object changes, not every
                        // frame.
                        if (tooltipTarget != currentTooltipTarget)
                        {
                            TooltipPopup.OpenAtObject(forgeObj.AIVisual?.VisualName ?? forgeObj.Name, tooltipTarget);
                            currentTooltipTarget = tooltipTarget;
                        }
                        tooltipShowing = true;
                    }
                }
            }
        }

        // Hide tooltip when dialog is open or mouse no longer hovering any object
        bool mouseOverUI = UIUtil.IsOverUI();
        bool hideTooltipOnUi = mouseOverUI && TooltipPopup.IsShowingObjectTooltip;
        // Closes when speech is pending, when the pointer is over UI while an object tooltip
        // shows, or when the pointer is on screen, off UI, and hovered nothing this frame. A
        // pointer outside the screen leaves the tooltip open.
        if (hasPendingDialogSpeech || hideTooltipOnUi || !mouseOverUI && !tooltipShowing && !UIUtil.IsMouseOutsideScreen())
        {
            currentTooltipTarget = null;
            TooltipPopup.Close();
        }
    }

    private void Destroy()
    {
        if (InteractionUI.Current != null) InteractionUI.Current = null;
    }
    /// <summary>
    /// Handler for InteractionController.OnActionSelected. Inventory items and the player itself
    /// are acted on at once; anything else is walked to first.
    /// </summary>
    private void StartAction(string interactionType, GameObject obj)
    {
        // WalkTo with a stored position clears any pending target and just moves, like a plain
        // click.
        if (interactionType == "WalkTo" && Singleton<InteractionController>.Obj.WalkToPosition.HasValue)
        {
            Vector3 targetPosition = Singleton<InteractionController>.Obj.WalkToPosition.Value;

            currentInteractionType = null;
            GameState.SetCurrentInteractionType(null);
            target = null;
            moveController.MoveTo(targetPosition, 0f).Forget();
            MoveStarted?.Invoke();
            return;
        }

        // If obj has no PelnoRoObj above it, target is null; WalkToAndAct still walks but then
        // skips DoAction.
        PelnoRoObj obj_target = obj.GetComponentInParent<PelnoRoObj>();
        currentInteractionType = interactionType;
        GameState.SetCurrentInteractionType(interactionType);
        target = obj_target;
        if (target != null)
        {
            target.GetComponentInParent<NPCBehaviour>()?.Pause();
        }
        var use = target?.InPlayerInventory ?? false;
        var isPlayer = target != null && target.gameObject == Singleton<RoomManager>.Obj?.Player?.gameObject;
        if (use || isPlayer)
        {
            DoAction();
        }
        else
        {
            WalkToAndAct(obj).Forget();
        }
    }

    private async UniTaskVoid WalkToAndAct(GameObject obj)
    {
        // A click or another selection during the walk replaces or clears target. The comparison
        // after the await then skips the stale action.
        var targetBeforeMove = target;
        await moveController.MoveTo(obj);
        // If target was changed while walking (e.g. NPC started moving again), don't perform the action
        if (target == targetBeforeMove && target != null)
        {
            DoAction();
        }
    }

    private void DoAction()
    {
        // Range re-check: the target may be out of reach after the player has walked to it
        if (target != null && moveController != null)
        {
            float dist = VectorUtils.FlatDistance(moveController.transform.position, target.transform.position);
            // Example: a target with bounding radius 0.5 gives threshold 3.5. A player 4 units
            // away abandons the action and resumes the NPC.
            float threshold = BoundsUtils.GetBoundingRadius(target.gameObject) + 3f;
            if (dist > threshold)
            {
                target.GetComponentInParent<NPCBehaviour>()?.Resume();
                target = null;
                currentInteractionType = null;
                GameState.SetCurrentInteractionType(null);
                return;
            }
        }

        moveController.StopMoving();

        // Name used only in the journal entries, falling back from visual name to object name to
        // "object".
        string displayName = target?.AIVisual?.VisualName ?? target?.Name ?? "object";
        switch (currentInteractionType)
        {
            case "Examine":
                PlayerActions.Examine(target.gameObject).Forget();
                // Also opens the inventory closeup when the story object sits in some character's
                // or object's inventory.
                if (target.StoryObject?.InInventoryOfCharacterOrObject.IsSet() == true)
                {
                    Singleton<InventoryCloseup>.Obj.Show(target.gameObject, null);
                }
                break;

            case "Sit":
                var objType = target.GetComponentInParent<PelnoRoObj>()?.AIVisualObject?.ObjectType;
                // TrySit runs only for seating types, but the journal entry is added either way.
                if (objType.HasValue && objType.Value.IsSeating())
                    Singleton<RoomManager>.Obj?.Player?.GetComponent<SittingController>().TrySit(target.gameObject, objType.Value);

                JournalManager.AddActionEntry($"Sat on", displayName);
                break;

            case "Use":
                Singleton<InventoryUI>.Obj.Select(target.gameObject);
                JournalManager.AddActionEntry($"Used", displayName);
                break;

            case "PickUp":
                Singleton<ItemController>.Obj.PickUpItem(target.gameObject).Forget();
                JournalManager.AddActionEntry($"Picked up", displayName);
                break;

            case "UseOn":
                Singleton<ItemController>.Obj.UseItem(target.gameObject, GameState.SelectedItem).Forget();
                // SelectedItem is read for both the use call and the journal text before it is
                // cleared below.
                JournalManager.AddActionEntry($"Used {GameState.SelectedItem} on", displayName);
                // Deselect item after use
                Singleton<InventoryUI>.Obj.Select(null);
                break;

            case "Talk":
                Singleton<SpeechController>.Obj.StartDialog(target.gameObject);
                JournalManager.AddActionEntry($"Talked to", displayName);
                break;

            // Movement-only types: the player has already arrived, so nothing more happens.
            case "GoTo":
            case "Walk":
                break;

            default:
                // Handle custom actions
                PlayerActions.PerformCustomAction(target.gameObject, currentInteractionType).Forget();
                JournalManager.AddActionEntry($"Performed {currentInteractionType} on", displayName);
                break;
        }

        // Clear target and interaction type after action
        target = null;
        GameState.SetCurrentInteractionType(null);
    }

    private bool IsFadedOut(GameObject obj)
    {
        // ObjectFade is searched in parents and children; an object without one counts as visible.
        return obj.GetComponentInParentOrChildren<ObjectFade>()?.IsFadedOut ?? false;
    }

    private bool IsValidInteractionHit(RaycastHit hit)
    {
        return !IsFadedOut(hit.collider.gameObject) && !hit.collider.CompareTag("DoorClearance");
    }

    private bool IsInteractableHit(RaycastHit hit)
    {
        // Walkable objects are excluded even when tagged, so clicks on them fall through to
        // walking.
        return hit.collider.gameObject.HasTagInHierarchy("Interactable") &&
            hit.collider.gameObject.GetComponent<PelnoRoObj>()?.AIVisualObject?.ObjectType.CanWalkOn() != true;
    }

    private RaycastHit[] GetInteractionHits(Ray ray)
    {
        // Cleared on every call so a point from an earlier frame is never passed on.
        mobileCenterRayHitPoint = null;

        // On mobile, a thin ray fixes the exact tapped point while the sphere cast below returns
        // the wider hit set. FirstOrDefault yields a hit with a null collider when nothing valid
        // was hit.
        if (IsMobileOrSimulator)
        {
            RaycastHit primaryHit = Physics
                .RaycastAll(ray, InteractionCastDistance, LayerUtils.DefaultQueryLayers, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance)
                .FirstOrDefault(IsValidInteractionHit);
            if (primaryHit.collider != null)
            {
                mobileCenterRayHitPoint = primaryHit.point;
            }

            return Physics.SphereCastAll(
                ray,
                MobileInteractionSphereRadius,
                InteractionCastDistance,
                LayerUtils.DefaultQueryLayers,
                QueryTriggerInteraction.Collide);
        }

        // Both paths include trigger colliders through QueryTriggerInteraction.Collide.
        return Physics.RaycastAll(
            ray,
            InteractionCastDistance,
            LayerUtils.DefaultQueryLayers,
            QueryTriggerInteraction.Collide);
    }

    /// <summary>
    /// Groups nearest-first interactable hits by their owning object and keeps those near the
    /// primary hit. It returns false only for null or empty input; otherwise it always hands a
    /// target to InteractionController.
    /// </summary>
    private bool TryOpenInteractionMenu(IReadOnlyList<RaycastHit> interactableHits)
    {
        if (interactableHits == null || interactableHits.Count == 0)
        {
            return false;
        }

        RaycastHit primaryHit = interactableHits[0];
        GameObject primaryTargetObject = primaryHit.collider.gameObject.GetComponentInParent<PelnoRoObj>()?.gameObject ?? primaryHit.collider.gameObject;
        Bounds primarySelectionBounds = GetSelectionBounds(primaryTargetObject, primaryHit.collider);

        Dictionary<GameObject, (GameObject obj, Vector3 clickPoint, float distance)> candidateHitsByObject =
            new Dictionary<GameObject, (GameObject obj, Vector3 clickPoint, float distance)>();

        foreach (RaycastHit hit in interactableHits)
        {
            GameObject targetObject = hit.collider.gameObject.GetComponentInParent<PelnoRoObj>()?.gameObject ?? hit.collider.gameObject;
            if (!IsInPrimarySelectionVicinity(primaryHit, primarySelectionBounds, primaryTargetObject, hit, targetObject))
            {
                continue;
            }

            // Duplicate colliders of one object keep only the closest hit. For example, chair hits
            // at 2.3 and 2.1 keep the 2.1 point.
            if (!candidateHitsByObject.TryGetValue(targetObject, out var existing) ||
                existing.distance > hit.distance)
            {
                candidateHitsByObject[targetObject] = (targetObject, hit.point, hit.distance);
            }
        }

        List<(GameObject obj, Vector3 clickPoint)> candidates = candidateHitsByObject.Values
            .OrderBy(x => x.distance)
            .Select(x => (x.obj, x.clickPoint))
            .ToList();

        // The primary object always passes the vicinity test and has the smallest distance, so
        // candidates[0] is it. Desktop always takes it; only mobile with several candidates shows
        // a choice.
        if (candidates.Count == 1 || !IsMobileOrSimulator)
        {
            Singleton<InteractionController>.Obj.InteractWith(candidates[0].obj, candidates[0].clickPoint, mobileCenterRayHitPoint);
        }
        else
        {
            Singleton<InteractionController>.Obj.SelectInteractionTarget(candidates, mobileCenterRayHitPoint);
        }

        return true;
    }

    /// <summary>
    /// Worked case: primary at depth 5.0 and candidate at 5.5 passes the 0.9 depth limit. Points
    /// 1.4 apart exceed 1.1, so the bounds gap decides. A candidate at 6.0 is rejected outright.
    /// </summary>
    private bool IsInPrimarySelectionVicinity(
        RaycastHit primaryHit,
        Bounds primaryBounds,
        GameObject primaryTargetObject,
        RaycastHit candidateHit,
        GameObject candidateTargetObject)
    {
        if (candidateTargetObject == primaryTargetObject)
        {
            return true;
        }

        if (candidateHit.distance - primaryHit.distance > MaxCandidateDepthBeyondPrimary)
        {
            return false;
        }

        if (Vector3.Distance(candidateHit.point, primaryHit.point) <= MaxCandidatePointDistanceFromPrimary)
        {
            return true;
        }

        Bounds candidateBounds = GetSelectionBounds(candidateTargetObject, candidateHit.collider);
        // Closest points of each box toward the other's centre give an approximate gap between the
        // two boxes.
        Vector3 primaryClosestPoint = primaryBounds.ClosestPoint(candidateBounds.center);
        Vector3 candidateClosestPoint = candidateBounds.ClosestPoint(primaryBounds.center);
        return Vector3.Distance(primaryClosestPoint, candidateClosestPoint) <= MaxCandidateBoundsSeparation;
    }

    /// <summary>
    /// Returns the union of all collider bounds under the target, including its own. It falls back
    /// to the hit collider when there is no target or no colliders.
    /// </summary>
    private Bounds GetSelectionBounds(GameObject targetObject, Collider fallbackCollider)
    {
        if (targetObject == null)
        {
            return fallbackCollider.bounds;
        }

        Collider[] colliders = targetObject.GetComponentsInChildren<Collider>();
        if (colliders == null || colliders.Length == 0)
        {
            return fallbackCollider.bounds;
        }

        Bounds combinedBounds = colliders[0].bounds;
        for (int i = 1; i < colliders.Length; i++)
        {
            combinedBounds.Encapsulate(colliders[i].bounds);
        }

        return combinedBounds;
    }
}

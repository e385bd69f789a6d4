/*
 * Turns a character toward an object, plays an IK reach-and-grab sequence, and then transfers the
 * item to the player by name. PickUpAsync waits until the character faces the target and locks the
 * body. It runs the IK sequence if the handler is initiated, transfers the item, unlocks the body
 * and raises PickUpComplete. CancelPickUp shares the isPickingUp flag: any movement start cancels,
 * and the async path checks the flag after each await so that a cancelled pick-up returns early.
 */
using System;
using Cysharp.Threading.Tasks;
using Controllers.PickUp.Internal;
using Gameplay.GameFramework;
using UnityEngine;

[RequireComponent(typeof(MoveController))]
public class PickUpController : MonoBehaviour, ISubscriber {
  private MoveController moveController;
  private FacingController facingController;
  private PickUpIKHandler ikHandler;
  private GrabHandler grabHandler;
  private LanriNia.PelnoRoObj currentTarget;
  private IDisposable bodyLock;
  private bool isPickingUp;
  private bool inited;
  private bool isPlayer;

  public bool IsPickingUp => isPickingUp;
  public LanriNia.PelnoRoObj CurrentTarget => currentTarget;
  public event Action<LanriNia.PelnoRoObj> PickUpComplete;

  System.Collections.Generic.List<Action> ISubscriber.UnsubscribeActions { get; set; }

  private void Start() {
    RoomManager.RoomInitialized.RunIfOrWhenInitialized(this, Init);
  }

  private void OnDestroy() {
    SubscriptionTracker.UnsubscribeAll(this);
    ikHandler?.Dispose();
  }

  private void Init() {
    if (inited) return;
    moveController = GetComponent<MoveController>();
    facingController = GetComponent<FacingController>();
    // Only the player's pick-ups may move the camera; StartPickUp combines focusCamera with this
    // flag.
    isPlayer = RoomManager.Obj?.Player?.gameObject == gameObject;
    moveController.MovementStarting += OnMovementStarting;
    ikHandler = new PickUpIKHandler();
    ikHandler.Init(gameObject);
    grabHandler = new GrabHandler();
    grabHandler.Init(gameObject);
    inited = true;
  }

  private void OnMovementStarting(Vector3 targetPosition) {
    if (!isPickingUp) return;
    CancelPickUp();
  }

  public async UniTask<bool> StartPickUp(LanriNia.PelnoRoObj target, bool focusCamera = true) {
    if (!inited) Init();
    // A request made during a pick-up returns false and leaves the running pick-up alone.
    if (isPickingUp) return false;
    currentTarget = target;
    await PickUpAsync(target, focusCamera && isPlayer);
    return true;
  }

  private async UniTask PickUpAsync(LanriNia.PelnoRoObj target, bool focusCamera) {
    isPickingUp = true;
    moveController?.StopMoving();
    if (focusCamera) {
      GameState.SetInteractTarget(
        target.gameObject,
        new InteractionCameraState { Drifting = true, PreferInRoom = true }
      );
    }

    if (facingController is null)
      facingController = gameObject.GetOrAddComponent<FacingController>();
    facingController.Face(target.transform, true);
    // Polls until the character is aligned. CancelPickUp does not end this wait, so the flag is
    // checked again afterwards.
    await UniTask.WaitUntil(() => facingController.IsAligned);
    if (!isPickingUp) return;

    bodyLock = facingController.LockBody();
    Vector3 grabPoint = GetGrabPoint(target);

    // Without initiated IK, the reach animation is skipped but the item is still transferred.
    if (ikHandler.IsInitiated) {
      await ikHandler.PlayPickUpSequence(
        grabPoint,
        () => grabHandler.Grab(target.transform),
        null
      );
      if (!isPickingUp) return;
      grabHandler.Release();
    }

    string itemName = target.AIVisual?.Name ?? target.Name;
    GameManager.Obj.TransferItem(itemName, null, RoomManager.Obj.Player.Name);
    AIGameDefinition.CurrentGame.MarkUpdated(true);

    bodyLock?.Dispose();
    bodyLock = null;
    facingController?.Face(null, true);
    isPickingUp = false;
    // The target is captured before the field is cleared, so subscribers receive the object that
    // was picked up.
    var completed = currentTarget;
    currentTarget = null;
    PickUpComplete?.Invoke(completed);
  }

  public void CancelPickUp() {
    if (!isPickingUp) return;
    ikHandler?.Cancel();
    grabHandler?.Cancel();
    // Undoes the body lock and the facing target the same way the completion path does, but raises
    // no event.
    bodyLock?.Dispose();
    bodyLock = null;
    facingController?.Face(null, true);
    isPickingUp = false;
    currentTarget = null;
  }

  // Debug: test reach toward a point in front of the character
  private PickUpIKTest ikTest;

  [UnityEngine.ContextMenu("Test Reach")]
  public void TestReach() {
    if (!inited) Init();
    if (ikTest == null) ikTest = new PickUpIKTest(ikHandler, grabHandler);
    ikTest.Run(0.5f, -0.3f).Forget();
  }

  [UnityEngine.ContextMenu("Reset Test")]
  public void ResetTest() {
    ikTest?.Reset();
  }

  /// <summary>
  /// Grabs at the centre of the world-space bounds of the first child renderer.
  /// </summary>
  private static Vector3 GetGrabPoint(LanriNia.PelnoRoObj target) {
    var renderer = target.GetComponentInChildren<Renderer>();
    return renderer.bounds.center;
  }
}

/*
 * Controls an orbital Cinemachine camera around the player. It scales the far zoom limit to the
 * room size, follows the player or a fallback point, and turns mouse, touch and joystick input
 * into orbit and zoom changes. Setup waits until room objects are registered, then captures the
 * starting angles and distance used by ResetToStartingState. Each frame, Update applies the player
 * height offset when it can, handles input, checks the idle timeout, runs or stops drift, and
 * clamps the vertical angle. Input resets an idle timer; after 60 seconds without input the game
 * state switches to drifting, and the next input switches it back.
 */
using System;
using System.Collections.Generic;
using CameraSystem.Internal;
using CameraSystem;
using LanriNia;
using GameEvents.Internal;
using Gameplay.GameFramework;
using Unity.Cinemachine;
using UI;
using UnityEngine;
using Utils;

public class OrbitalCameraController : MonoBehaviour, ISubscriber
{
    //-- Initialization
    public static OrbitalCameraController Obj { get; private set; }
    List<Action> ISubscriber.UnsubscribeActions { get; set; }
    private CinemachineCamera orbitalCamera;
    private CinemachineOrbitalFollow orbitalFollow;
    private CinemachineInputAxisController inputController;
    public Initializer Init;

    //-- Zoom
    private const float MinZoomMultiplier = 1.275f;
    private const float MaxZoomMultiplier = 3.74f;
    /// <summary>
    /// Room sizes from 7 to 20 units map linearly onto a far-zoom multiplier from 1.275 to 3.74;
    /// see Start.
    /// </summary>
    private const float MinRoomDim = 7f;
    private const float MaxRoomDim = 20f;

    //-- Idle Drift
    private bool isDragging;
    private OrbitalCameraDrift drift;
    /// <summary>
    /// These are read from the vertical axis range in Start, and ClampVerticalAngle enforces them
    /// every frame.
    /// </summary>
    float MinVerticalAngle;
    float MaxVerticalAngle;
    private const float IdleTimeoutSeconds = 60;
    private float lastInputTime;
    private bool idleDriftActive;


    //-- Reset to Starting State
    private float startingHorizontalAngle;
    private float startingVerticalAngle;
    private float startingRadialDistance;
    private bool startingStateCaptured;
    /// <summary>
    /// This value is also the squared-magnitude threshold for two-finger drags and joystick
    /// deflection.
    /// </summary>
    private const float PinchZoomSensitivity = 0.01f;
    private const float TwoFingerOrbitSensitivity = 0.15f;
    private const float JoystickOrbitSpeed = 60f;

    /// <summary>
    /// Returns 30 until Start has found the orbital follow component.
    /// </summary>
    public float VerticalAngle =>
        orbitalFollow is { } ? orbitalFollow.VerticalAxis.Value : 30f;

    private void Start()
    {
        Obj = this;

        orbitalCamera = GetComponent<CinemachineCamera>();
        orbitalFollow = GetComponent<CinemachineOrbitalFollow>();
        (MinVerticalAngle, MaxVerticalAngle) = (orbitalFollow.VerticalAxis.Range.x, orbitalFollow.VerticalAxis.Range.y);
        inputController = GetComponent<CinemachineInputAxisController>();

        if (GetComponent<OrbitalTargetClamp>() == null)
            gameObject.AddComponent<OrbitalTargetClamp>();

        CharacterEntranceHandler.CharacterEnteredEvent += OnCharacterEntered;

        // Deferred until room objects are registered, because the room dimensions and the player
        // are needed here.
        RoomManager.RoomObjectsRegistered.RunIfOrWhenInitialized(this, () =>
        {
            var currentRoom = RoomManager.Obj.CurrentRoom;
            var roomDim = Mathf.Max(currentRoom.Dimensions.x, currentRoom.Dimensions.z);
            // For example, a 13.5 unit room gives t = 0.5 and a multiplier of about 2.51; rooms
            // smaller than 7 or larger than 20 clamp to the ends. Only the maximum radial distance
            // is scaled.
            var t = Mathf.InverseLerp(MinRoomDim, MaxRoomDim, roomDim);
            var multiplier = Mathf.Lerp(MinZoomMultiplier, MaxZoomMultiplier, t);
            orbitalFollow.RadialAxis.Range = new Vector2(
                orbitalFollow.RadialAxis.Range.x,
                orbitalFollow.RadialAxis.Range.y * multiplier);

            var player = RoomManager.Obj.Player;
            if (player != null && player.gameObject.activeInHierarchy)
            {
                orbitalCamera.Follow = player.transform;
                orbitalCamera.LookAt = player.transform;
                TryApplyPlayerOffset(player);
            }
            else
            {
                // With no active player, the camera orbits a new point at the room centroid,
                // raised to 40% of the room height, and both height offsets are zeroed.
                var fallbackTarget = new GameObject("OrbitalFallbackTarget").transform;
                fallbackTarget.position = currentRoom.GetPolygonCentroid().WithY(currentRoom.Dimensions.y * 0.4f);
                orbitalCamera.Follow = fallbackTarget;
                orbitalCamera.LookAt = fallbackTarget;

                orbitalFollow.TargetOffset = Vector3.zero;
                GetComponent<CinemachineRotationComposer>().TargetOffset = Vector3.zero;
            }

            Init.Initialize();
            // The drift needs the follow component, and the idle timeout counts from this point.
            drift = new OrbitalCameraDrift(orbitalFollow);
            lastInputTime = Time.time;

            // Captured last, after the zoom range, target and Init.Initialize, so a reset returns
            // to the state that exists after setup.
            CaptureStartingState();
        });
    }

    private void OnDestroy()
    {
        // The static reference is cleared only if it still points to this instance.
        if (Obj == this) Obj = null;

        CharacterEntranceHandler.CharacterEnteredEvent -= OnCharacterEntered;
        SubscriptionTracker.UnsubscribeAll(this);
    }


    private bool playerOffsetApplied;

    /// <summary>
    /// Runs once: it raises the orbit and aim point by half the player's bounding height, so a
    /// player 1.8 units tall gives an offset of 0.9. A height under 0.01 is skipped, and Update
    /// retries later.
    /// </summary>
    private void TryApplyPlayerOffset(PelnoRoObj player)
    {
        if (playerOffsetApplied) return;
        if (!player.gameObject.activeInHierarchy) return;

        var playerBounds = BoundsUtils.Bounds(player.gameObject);
        if (playerBounds.size.y < 0.01f)
            return;

        var targetOffset = new Vector3(0, playerBounds.size.y * 0.5f, 0);
        orbitalFollow.TargetOffset = targetOffset;
        GetComponent<CinemachineRotationComposer>().TargetOffset = targetOffset;
        playerOffsetApplied = true;
    }




    private void OnCharacterEntered(PelnoRoObj character)
    {
        // Only the player's entrance retargets the camera; other characters are ignored.
        if (character != RoomManager.Obj?.Player) return;

        orbitalCamera.Follow = character.transform;
        orbitalCamera.LookAt = character.transform;
        TryApplyPlayerOffset(character);
    }

    public void AlignHorizontalTo(Vector3 worldPos)
    {
        // The orbit centre is the look target plus its offset, or the world origin if there is no
        // target.
        var playerPos = orbitalCamera.LookAt != null
            ? orbitalCamera.LookAt.position + orbitalFollow.TargetOffset
            : Vector3.zero;
        var dir = playerPos - worldPos;
        // For example, a worldPos one unit along -x from the centre gives dir (1,0,0) and a yaw of
        // 90.
        orbitalFollow.HorizontalAxis.Value = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
    }

    public void SetOrbitFromPosition(Vector3 currentPos)
    {
        var playerPos = orbitalCamera.LookAt != null
            ? orbitalCamera.LookAt.position + orbitalFollow.TargetOffset
            : Vector3.zero;

        var dir = playerPos - currentPos;
        var horizontalAngle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        orbitalFollow.HorizontalAxis.Value = horizontalAngle;

        var horizontalDist = new Vector2(dir.x, dir.z).magnitude;
        // Pitch is positive when currentPos is above the centre. For example, 3 units up and 4
        // across gives about 36.9 degrees and a radius of 5, and each value is then clamped to its
        // range.
        float verticalAngle = Mathf.Atan2(-dir.y, horizontalDist) * Mathf.Rad2Deg;

        orbitalFollow.VerticalAxis.Value = Mathf.Clamp(verticalAngle, MinVerticalAngle, MaxVerticalAngle);

        var radialDist = dir.magnitude;
        var radialAxis = orbitalFollow.RadialAxis;
        orbitalFollow.RadialAxis.Value = Mathf.Clamp(radialDist, radialAxis.Range.x, radialAxis.Range.y);
    }

    /// <summary>
    /// Reset camera to its starting state (angles and distance).
    /// </summary>
    public void ResetToStartingState()
    {
        // Does nothing until setup has captured a starting state.
        if (!startingStateCaptured)
            return;

        isDragging = false;

        orbitalFollow.HorizontalAxis.Value = startingHorizontalAngle;
        orbitalFollow.VerticalAxis.Value = startingVerticalAngle;
        orbitalFollow.RadialAxis.Value = startingRadialDistance;

        // This also ends any idle drift that this controller started.
        ResetIdleTimer();

        // Clear interaction state so camera doesn't drift
        if (GameState.InteractTarget != null || GameState.CameraState.Drifting)
            GameState.SetInteractTarget(null);
    }

    /// <summary>
    /// Normalized zoom [0=closest, 1=farthest] within the current radial range.
    /// </summary>
    public float GetZoomNormalized()
    {
        if (orbitalFollow == null) return 0.5f;
        var range = orbitalFollow.RadialAxis;
        // For example, a range of 2 to 10 with a value of 4 gives 0.25.
        return Mathf.InverseLerp(range.Range.x, range.Range.y, range.Value);
    }

    /// <summary>
    /// Returns (horizontalAngle, verticalAngle, radialDistance).
    /// </summary>
    public (float horizontalAngle, float verticalAngle, float radius) GetOrbitState()
    {
        if (orbitalFollow == null) return (0f, 0f, 0f);
        return (orbitalFollow.HorizontalAxis.Value, orbitalFollow.VerticalAxis.Value, orbitalFollow.RadialAxis.Value);
    }

    /// <summary>
    /// Normalized zoom [0=closest, 1=farthest] set within the current radial range.
    /// </summary>
    public void SetZoomNormalized(float normalized)
    {
        if (orbitalFollow == null) return;
        var range = orbitalFollow.RadialAxis;
        // Values outside 0 to 1 are clamped, and the change counts as input for the idle timer.
        var t = Mathf.Clamp01(normalized);
        orbitalFollow.RadialAxis.Value = Mathf.Lerp(range.Range.x, range.Range.y, t);
        ResetIdleTimer();
    }

    private void Update()
    {
        // Retries every frame, because the player may become active or get a measurable height
        // after setup.
        if (!playerOffsetApplied)
        {
            var react = RoomManager.Obj?.Player;
            if (react != null && react.gameObject.activeInHierarchy)
                TryApplyPlayerOffset(react);
        }

        HandleInput();

        HandleIdleTimeout();

        // Resume idle drift when returning from an interaction zoom
        if (GameState.CameraState.Drifting && !isDragging && GameState.InteractTarget == null
            && !CameraManager.Obj.IsBlending)
        {
            drift?.Update();
        }
        else
        {
            // Every other frame stops drift, so dragging, an interaction target or a camera blend
            // halts it at once.
            drift?.Stop();
        }

        // Runs after input, which changes the vertical axis without clamping it.
        ClampVerticalAngle();

        if (GameConfig.Obj?.DebugOpts?.Camera == true)
        {
            // Debug logging only: it reports frame-to-frame camera moves over 0.1 units along with
            // the current axes and state.
            var pos = orbitalCamera.State.GetFinalPosition();
            var delta = (pos - prevOrbitalPos).magnitude;
            if (delta > 0.1f)
                Debug.Log($"<color=#FFDD44>[OrbPos]</color> {prevOrbitalPos:F2}→{pos:F2} delta={delta:F3} | h={orbitalFollow.HorizontalAxis.Value:F1} v={orbitalFollow.VerticalAxis.Value:F1} r={orbitalFollow.RadialAxis.Value:F3} | drifting={GameState.CameraState.Drifting} target={GameState.InteractTarget != null}");
            prevOrbitalPos = pos;
        }
    }
    Vector3 prevOrbitalPos;

    private void HandleInput()
    {
        // At least three axis controllers are required, because indexes 0 to 2 are used below.
        if (inputController == null || inputController.Controllers.Count <= 2) return;

        if (InputUtils.IsMobileOrSimulator)
        {
            HandleMobileInput();
        }
        else
        {
            HandleDesktopInput();
        }

        HandleJoystickInput();

        // Any mouse press or touch counts as input for the idle timer, even over UI.
        if (Input.GetMouseButtonDown(0) ||
            Input.GetMouseButtonDown(1) ||
            Input.GetMouseButtonDown(2) ||
            Input.touchCount > 0)
        {
            ResetIdleTimer();
        }
    }

    private void HandleDesktopInput()
    {
        var isRightMouseHeld = Input.GetMouseButton(1);
        var isOverUI = UIUtil.IsOverUI() || UIUtil.IsMouseOutsideScreen();

        // A right-button drag can start only off UI, but it continues while the button is held.
        // Controllers 0 and 1 follow the drag, and controller 2 is turned off over UI.
        if (Input.GetMouseButtonDown(1) && !isOverUI)
            isDragging = true;

        if (!isRightMouseHeld)
            isDragging = false;

        inputController.Controllers[0].Enabled = isDragging;
        inputController.Controllers[1].Enabled = isDragging;
        inputController.Controllers[2].Enabled = !isOverUI;
    }

    private void HandleMobileInput()
    {
        // Disable all mouse/axis controllers on mobile — use joystick and two-finger gestures
        inputController.Controllers[0].Enabled = false;
        inputController.Controllers[1].Enabled = false;
        inputController.Controllers[2].Enabled = false;
        HandleTwoFingerGesture();
    }

    private void HandleTwoFingerGesture()
    {
        // Releasing the pinch or touching UI ends the drag, and a new drag begins only on the
        // frame two fingers touch down.
        if (!InputUtils.IsPinching())
        {
            isDragging = false;
            return;
        }

        if (InputUtils.IsAnyTouchOverUI())
        {
            isDragging = false;
            return;
        }

        if (InputUtils.IsTwoFingerBegan())
            isDragging = true;

        if (!isDragging) return;

        var dragDelta = InputUtils.GetTwoFingerDragDelta();
        // Drags with a squared magnitude of 0.01 or less are ignored; larger drags change yaw and
        // pitch by 0.15 per unit of delta.
        if (dragDelta.sqrMagnitude > PinchZoomSensitivity)
        {
            orbitalFollow.HorizontalAxis.Value += dragDelta.x * TwoFingerOrbitSensitivity;
            orbitalFollow.VerticalAxis.Value -= dragDelta.y * TwoFingerOrbitSensitivity;
        }

        var pinchDelta = InputUtils.GetPinchDelta();
        if (Mathf.Abs(pinchDelta) > 0.1f)
        {
            // A positive pinch delta shortens the distance: a delta of 50 gives a step of -0.5,
            // and the result is clamped to the radial range.
            var radialStep = -pinchDelta * PinchZoomSensitivity;
            var radialAxis = orbitalFollow.RadialAxis;
            orbitalFollow.RadialAxis.Value = Mathf.Clamp(
                radialAxis.Value + radialStep,
                radialAxis.Range.x, radialAxis.Range.y);
        }
    }

    private void HandleJoystickInput()
    {
        var joystick = CameraJoystickUI.Value;
        // Deflection counts once its magnitude reaches about 0.1; the orbit then turns at 60
        // degrees per second times the deflection.
        var wasActive = joystick.sqrMagnitude >= PinchZoomSensitivity;

        if (!wasActive) return;

        if (wasActive)
        {
            orbitalFollow.HorizontalAxis.Value += joystick.x * JoystickOrbitSpeed * Time.deltaTime;
            orbitalFollow.VerticalAxis.Value -= joystick.y * JoystickOrbitSpeed * Time.deltaTime;
        }

        ResetIdleTimer();
    }

    private void HandleIdleTimeout()
    {
        // Don't start idle timer while interacting
        if (GameState.InteractTarget != null || (GameState.CameraState.Drifting && !idleDriftActive))
            return;

        // Drift started elsewhere blocks the timer, but drift this controller started does not.
        // For example, with the last input at 10 s, drift starts on the first frame after 70 s.
        var elapsed = Time.time - lastInputTime;
        if (!idleDriftActive && elapsed > IdleTimeoutSeconds)
        {
            idleDriftActive = true;
            GameState.SetInteractTarget(null, new InteractionCameraState {Drifting = true});
        }
    }

    private void ResetIdleTimer()
    {
        lastInputTime = Time.time;
        // Only drift this controller started is undone here, so input leaves other interaction
        // state alone.
        if (idleDriftActive)
        {
            idleDriftActive = false;
            GameState.SetInteractTarget(null);
        }
    }

    private void CaptureStartingState()
    {
        // Runs once; later calls keep the first capture.
        if (startingStateCaptured) return;
        if (orbitalFollow == null) return;

        startingHorizontalAngle = orbitalFollow.HorizontalAxis.Value;
        startingVerticalAngle = orbitalFollow.VerticalAxis.Value;
        startingRadialDistance = orbitalFollow.RadialAxis.Value;
        startingStateCaptured = true;
    }

    private void ClampVerticalAngle()
    {
        if (orbitalFollow == null) return;
        var current = orbitalFollow.VerticalAxis.Value;
        var clamped = Mathf.Clamp(current, MinVerticalAngle, MaxVerticalAngle);
        // The axis is written only when it is off by more than 0.01, so values already in range
        // are not rewritten each frame.
        if (Mathf.Abs(current - clamped) > 0.01f)
            orbitalFollow.VerticalAxis.Value = clamped;
    }
}

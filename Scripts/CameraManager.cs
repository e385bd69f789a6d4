/*
 * Chooses which Cinemachine camera is live by setting priorities. The orbital camera sits at 0,
 * and two interaction cameras swap between 100 and -100, so each new interact target blends from
 * the camera that was live into a freshly configured one. It listens to
 * GameState.InteractTargetChanged from Awake until OnDestroy. Once the orbital camera is
 * initialized, it places a static fly-in camera at an upper room corner. Logging of switches and
 * blends runs only when the Camera debug option is on.
 */
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using Unity.Cinemachine;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;
using System.Collections.Generic;
using System.Linq;

public class CameraManager : Singleton<CameraManager>, ISubscriber
{
	/// <summary>
	/// The index (0 or 1) names the live interaction camera, and the inactive one is always the
	/// other slot.
	/// </summary>
	private InteractionCameraController ActiveInteractionCamera => activeInteractionIndex < 0 ? null : interactionCameras[activeInteractionIndex];
	private InteractionCameraController InactiveInteractionCamera => interactionCameras[activeInteractionIndex >= 0 ? 1 - activeInteractionIndex : 0];

	private const int PriorityOrbital             = 0;
	private const int PriorityInteractionActive   = 100;
	/// <summary>
	/// This is below the orbital camera's 0, so when both interaction cameras hold it the orbital
	/// camera becomes live again.
	/// </summary>
	private const int PriorityInteractionInactive = -100;

	[SerializeField] private CinemachineCamera staticCamera;
	[SerializeField] private OrbitalCameraController orbitalCamera;
	[SerializeField] private GameObject interactionCameraRoot;
	
	private CinemachineBrain cinemachineBrain;

	/// <summary>
	/// It starts at 0, so the first target is configured on camera 1.
	/// </summary>
	private int activeInteractionIndex;
	private InteractionCameraController[] interactionCameras;

	List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

	protected override void Awake()
	{
		base.Awake();
		cinemachineBrain = GetComponent<CinemachineBrain>();
		CreateInteractionCameraPair();
		orbitalCamera.Init.RunIfOrWhenInitialized(this, SetupFlyIn);
		GameState.InteractTargetChanged += OnInteractTargetChanged;
	}

	
	void OnDestroy()
	{
		SubscriptionTracker.UnsubscribeAll(this);
		GameState.InteractTargetChanged -= OnInteractTargetChanged;
	}

	void CreateInteractionCameraPair()
	{
		// The second camera is a clone of the whole root under the same parent, which gives two
		// identical controllers to alternate between.
		interactionCameras = new []
		{
			interactionCameraRoot.GetComponentInChildren<InteractionCameraController>(),
			Instantiate(interactionCameraRoot, interactionCameraRoot.transform.parent).GetComponentInChildren<InteractionCameraController>(),
		};
		// This static hook makes every InteractionCameraController read the orbital camera's
		// current vertical angle.
		InteractionCameraController.GetElevationAngle = () => orbitalCamera.VerticalAngle;
	}

	void OnInteractTargetChanged(GameObject previousTarget, InteractionCameraState camera)
	{
		var interactTarget = GameState.InteractTarget;
		if (GameConfig.Obj?.DebugOpts?.Camera == true)
			Debug.Log($"<color=#88CCFF>[Camera]</color> {camera.ToLogString(previousTarget, interactTarget)}");
		if (interactTarget == null)
		{
			// Clear: deactivate both, orbital resumes via its base priority
			if (GameConfig.Obj?.DebugOpts?.Camera == true)
			{
				var bp = cinemachineBrain.transform.position;
				var br = cinemachineBrain.transform.rotation.eulerAngles;
				var orbitState = orbitalCamera.GetOrbitState();
				var orbitalWorldPos = orbitalCamera.GetComponent<CinemachineCamera>().State.GetFinalPosition();
				Debug.Log($"<color=#FFAA44>[CamSwitch]</color> CLEAR target. BrainPos={bp:F2} BrainRot=({br.x:F1},{br.y:F1},{br.z:F1}) | OrbitalWillBlendTo: h={orbitState.horizontalAngle:F1} v={orbitState.verticalAngle:F1} r={orbitState.radius:F2} pos={orbitalWorldPos:F2} | IsBlending={cinemachineBrain.IsBlending}");
			}
			foreach (var cam in interactionCameras)
				cam?.SetPriority(PriorityInteractionInactive);
			return;
		}

		// The inactive camera is configured before it is raised, so the brain blends into a camera
		// that is already set up. Example: with index 0, camera 1 is raised to 100 and the index
		// becomes 1. The next target raises camera 0 and drops camera 1 to -100.
		var target = InactiveInteractionCamera;
		target.ConfigureForTargets();
		
		if (GameConfig.Obj?.DebugOpts?.Camera == true)
		{
			var bp2 = cinemachineBrain.transform.position;
			var targetCam = target.GetComponent<CinemachineCamera>();
			var targetWorldPos = targetCam.State.GetFinalPosition();
			Debug.Log($"<color=#FFAA44>[CamSwitch]</color> SET target={interactTarget.name}. BrainPos={bp2:F2} | {(ActiveInteractionCamera != null ? ActiveInteractionCamera.GetComponent<CinemachineCamera>().name : "orbital")} → {targetCam.name} targetPos={targetWorldPos:F2} | IsBlending={cinemachineBrain.IsBlending}");
		}
		
		if (ActiveInteractionCamera != null)
			ActiveInteractionCamera.SetPriority(PriorityInteractionInactive);

		target.SetPriority(PriorityInteractionActive);
		activeInteractionIndex = activeInteractionIndex >= 0 ? 1 - activeInteractionIndex : 0;
	}

	private Vector3 lastLoggedPos;
	
	void LateUpdate()
	{
		if (GameConfig.Obj?.DebugOpts?.Camera != true) return;
		
		var blend = cinemachineBrain.ActiveBlend;
		if (blend == null) return;

		var pos = cinemachineBrain.transform.position;
		// lastLoggedPos starts at the origin and changes only on frames that log, so a delta can
		// span several frames.
		var frameDelta = (pos - lastLoggedPos).magnitude;
		Debug.Log($"<color=#44DDFF>[CamBlend]</color> {blend.CamA?.Name}→{blend.CamB?.Name} w={blend.BlendWeight:F3} pos={pos:F2} frameDelta={frameDelta:F3}");
		lastLoggedPos = pos;
	}
	
	public async UniTask WaitForBlendComplete()
	{
		while (cinemachineBrain.IsBlending)
			await UniTask.Yield();
	}
	
	public bool IsBlending => cinemachineBrain.IsBlending;
	
	private void SetupFlyIn()
	{
		var room = RoomManager.Obj.CurrentRoom;
		var bounds = room.Bounds;
		// For bounds with min y 0 and size y 3, the corners sit at y 2.4.
		float topY = bounds.min.y + bounds.size.y * 0.8f;

		var corners = new[]
		{
			new Vector3(bounds.min.x, topY, bounds.min.z),
			new Vector3(bounds.min.x, topY, bounds.max.z),
			new Vector3(bounds.max.x, topY, bounds.min.z),
			new Vector3(bounds.max.x, topY, bounds.max.z),
		};
		var player = RoomManager.Obj.Player;
		if(player != null && player.gameObject.activeInHierarchy) {
			var playerPos = player.transform.position;
			Vector3 bestCorner = SelectFlyInCorner(corners, playerPos, player.transform.forward);

			staticCamera.transform.position = bestCorner;
			staticCamera.transform.LookAt(playerPos + Vector3.up * 0.5f);
			var dirToPlayerCorner = (bestCorner.Flatten() - playerPos.Flatten()).normalized;
			// The threshold skips a near-zero direction before the player is turned to face the
			// corner.
			if (dirToPlayerCorner.sqrMagnitude > 0.01f) 
				player.transform.rotation = Quaternion.LookRotation(dirToPlayerCorner);
		}
		else {
			var roomCenterHalf = room.GetPolygonCentroid().WithY(room.Dimensions.y * 0.4f);
			staticCamera.transform.position = corners[0];
			staticCamera.transform.LookAt(roomCenterHalf);
		}
		orbitalCamera.AlignHorizontalTo(staticCamera.transform.position);
		// Priority 1000 outranks every priority set here, but the camera stays disabled, so it
		// does not take over until it is enabled.
		staticCamera.Priority = 1000;
		staticCamera.enabled = false;
	}
	
	private Vector3 SelectFlyInCorner(Vector3[] corners, Vector3 playerPos, Vector3 playerForward)
	{
		// A dot above 0 marks a corner as in front of the player, and a distance under 2 marks it
		// as too close.
		var cornerScores = corners.Select(c => {
			var dot = Vector3.Dot((c.Flatten() - playerPos.Flatten()).normalized, playerForward.Flatten().normalized);
			var dist = Vector3.Distance(c.Flatten(), playerPos.Flatten());
			
			// Is it in front?
			bool isInFront = dot > 0f;
			// Is it too close? (e.g., beside the player)
			bool isTooClose = dist < 2f; 

			return (corner: c, dist: dist, isInFront: isInFront, isTooClose: isTooClose);
		}).ToList();

		// 1. Try to find a "Goldilocks" corner: In front AND not too close
		var goodCorners = cornerScores.Where(s => s.isInFront && !s.isTooClose).ToList();
		if (goodCorners.Any())
		{
			// OrderByDescending is stable, so ties keep array order. For a player at the origin
			// facing +z inside a 10 by 10 room centred there, two corners tie at about 7.07, and
			// (min.x, max.z) is returned.
			return goodCorners.OrderByDescending(s => s.dist).First().corner;
		}

		// 2. Fallback: Just take the furthest corner that is at least IN FRONT (even if it's close)
		var frontCorner = cornerScores.Where(s => s.isInFront).OrderByDescending(s => s.dist).FirstOrDefault();
		// When no corner is in front, FirstOrDefault yields a default tuple whose corner is
		// Vector3.zero, and that case falls through to the furthest corner.
		if (frontCorner.corner != default) return frontCorner.corner;

		// 3. Last Resort: Absolute furthest corner
		return cornerScores.OrderByDescending(s => s.dist).First().corner;
	}
	
	public static async UniTask FocusBriefly(GameObject target, int durationMs = 4000)
	{
		if (GameState.InteractTarget != null) return; // Don't override an existing interaction target
		GameState.SetInteractTarget(target, new InteractionCameraState(){Drifting = true});
		await UniTask.Delay(durationMs);
		// The target is cleared only if it is still this one, so a target set during the delay is
		// kept.
		if (GameState.InteractTarget == target) GameState.SetInteractTarget(null);
	}
}

/*
 * Holds global interaction state: the selected item, the current interact target with its camera
 * state, and the interaction type. SetInteractTarget turns inactive or unplaced targets into null
 * rather than refusing the call. It fills in a missing relevant-objects list. It raises
 * InteractTargetChanged only when the target or camera state differs from what is stored.
 */
using System;
using System.Collections.Generic;
using LanriNia;
using UnityEngine;

namespace Gameplay.GameFramework
{
    public static class GameState
    {
        public static string SelectedItem;
        public static GameObject InteractTarget { get; private set; }
        /// <summary>
        /// Looked up on each access rather than cached.
        /// </summary>
        public static PelnoRoObj InteractTargetObj => InteractTarget != null ? InteractTarget.GetComponentInParent<PelnoRoObj>() : null;
        public static string CurrentInteractionType { get; private set; }
        public static event Action<GameObject, InteractionCameraState> InteractTargetChanged;

        public static void SetInteractTarget(GameObject target, InteractionCameraState camera = default)
        {
            // Inactive targets and targets that read as unplaced (at the
            // UnityUtils.OffWorld sentinel) are dropped, so the camera is
            // never sent to focus on the sentinel position.
            if (target != null && !target.activeInHierarchy)
            {
                target = null;
            }

            if (target != null && IsUnplaced(target))
            {
                Debug.LogWarning($"[GameState] Ignored interact target '{target.name}' - object is unplaced (at the OffWorld sentinel). Camera focus skipped to avoid flying into the void.");
                target = null;
            }

            // Assigns a new list only when RelevantObjects is null, so the stored state and event
            // subscribers never see a null list.
            camera.RelevantObjects ??= new List<GameObject>();
            // Uses the == operator of InteractionCameraState for the camera comparison.
            if (target == InteractTarget && camera == CameraState)
            {
                return;
            }
            InteractTarget = target;
            CameraState = camera;
            InteractTargetChanged?.Invoke(InteractTarget, CameraState);
        }

        private static bool IsUnplaced(GameObject target)
        {
            // A parent identity whose Placed flag is false counts as unplaced regardless of
            // position.
            PelnoRoObj identity = target.GetComponentInParent<PelnoRoObj>();
            if (identity != null && !identity.Placed)
            {
                return true;
            }
            // Anything within one unit of OffWorld counts as unplaced. An object 0.5 units away is
            // dropped; one 2 units away is kept.
            return Vector3.Distance(target.transform.position, UnityUtils.OffWorld) < 1f;
        }
        public static void SetCurrentInteractionType(string interactionType)
        {
            CurrentInteractionType = interactionType;
        }

        public static InteractionCameraState CameraState { get; private set; } = InteractionCameraState.Default;

    }
}

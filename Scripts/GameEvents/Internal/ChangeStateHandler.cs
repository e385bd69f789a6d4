/*
 * Switches a room object to its alternate-state mesh in response to a game event.
 * HandleChangeState marks the object as changed, then either swaps meshes at once or animates the
 * change. It swaps at once under fast-forward or when no usable primary or alternate child exists.
 * Otherwise it frames the object with the camera and cross-fades the alternate mesh in and the
 * primary out through MaterialUtils.SetFade. GameFlow.FastForward is checked again after each
 * await, so a skip mid-animation still ends with the alternate mesh shown.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using UnityEngine;
using Utils;
using AILib;

namespace GameEvents.Internal
{
	public static class ChangeStateHandler
	{
		const float SwapFadeDuration = 0.6f;

		/// <summary>
		/// Target names switched by HandleChangeState; this code only adds to the set.
		/// </summary>
		public static readonly HashSet<string> ChangedObjects = new();

		public static async UniTask HandleChangeState(AIGameEvent evt)
		{
			if (!Singleton<RoomManager>.Obj.CurrentRoom.AllObjectsDict.TryGetValue((string)evt.Target, out var targetObj))
				return;

			var genInfo = targetObj.GetComponent<AILib.GenerationInfo>();
			if (genInfo != null && genInfo.FromAssetDB)
			{
				GameEventRunner.Log($"Skipping state change for '{evt.Target}' — asset library object, no alternate mesh available");
				return;
			}

			if (targetObj.AIVisualObject == null || targetObj.AlternateStateMeshes.Count == 0)
			{
				GameEventRunner.Log($"Skipping state change for '{evt.Target}' — alt mesh not ready yet");
				return;
			}

			// The flag is set before any animation because SwapMeshInstant reads it to choose
			// which child to show, so every instant swap below shows the alternate mesh.
			targetObj.AIVisualObject.IsInAlternateState = true;
			ChangedObjects.Add((string)evt.Target);

			if (GameFlow.FastForward)
			{
				SwapMeshInstant(targetObj);
				return;
			}

			// Focus the camera on the changing object
			GameState.SetInteractTarget(targetObj.gameObject, new InteractionCameraState { PreferInRoom = true });
			await UniTask.Yield(); // Let the camera blend begin
			if (Singleton<CameraManager>.Obj != null)
				await Singleton<CameraManager>.Obj.WaitForBlendComplete();

			if (GameFlow.FastForward)
			{
				SwapMeshInstant(targetObj);
				return;
			}

			// Fade swap
			var primaryChild = GetPrimaryMeshChild(targetObj);
			var altMesh = targetObj.AlternateStateMeshes.FirstOrDefault();
			if (primaryChild == null || altMesh == null)
			{
				SwapMeshInstant(targetObj);
				return;
			}

			// Prepare alt mesh transparent
			altMesh.SetActive(true);
			// Setting alpha to 0 first keeps the newly activated mesh from appearing fully opaque
			// before the fade loop's first step.
			SetGameObjectAlpha(altMesh, 0f);

			// Fade alt in, then primary out
			await FadeGameObject(altMesh, 0f, 1f, SwapFadeDuration);

			if (GameFlow.FastForward)
			{
				primaryChild.SetActive(false);
				return;
			}

			// The primary fades out only after the alternate mesh is fully opaque, so the object
			// never appears with both meshes see-through.
			await FadeGameObject(primaryChild, 1f, 0f, SwapFadeDuration);
			primaryChild.SetActive(false);

			if (!GameFlow.FastForward)
				await UniTask.Delay(300);

			GameState.SetInteractTarget(null, default);
		}

		static void SwapMeshInstant(LanriNia.PelnoRoObj targetObj)
		{
			var altMesh = targetObj.AlternateStateMeshes.FirstOrDefault();
			if (altMesh == null)
				return;

			var primaryChild = GetPrimaryMeshChild(targetObj);
			if (primaryChild == null)
				return;

			if (targetObj.AIVisualObject.IsInAlternateState)
			{
				primaryChild.SetActive(false);
				altMesh.SetActive(true);
			}
			else
			{
				primaryChild.SetActive(true);
				altMesh.SetActive(false);
			}

			foreach (var renderer in targetObj.GetComponentsInChildren<Renderer>())
				MaterialUtils.SetFade(renderer, 1f);
		}

		/// <summary>Returns the primary mesh child of a PelnoRoObj (non-alt-mesh child with a Renderer).</summary>
		static GameObject GetPrimaryMeshChild(LanriNia.PelnoRoObj obj)
		{
			var altMeshes = obj.AlternateStateMeshes;
			foreach (Transform child in obj.transform)
			{
				if (altMeshes.Contains(child.gameObject))
					continue;
				// Returns the first non-alternate child, in transform order, that has a Renderer
				// on itself or any descendant; null if none qualifies.
				if (child.GetComponentInChildren<Renderer>() != null)
					return child.gameObject;
			}
			return null;
		}

		/// <summary>Lerps all renderers beneath a GameObject between two alpha values.</summary>
		static async UniTask FadeGameObject(GameObject go, float from, float to, float duration)
		{
			var renderers = go.GetComponentsInChildren<Renderer>();
			if (renderers.Length == 0)
				return;

			float elapsed = 0f;
			// Example: with duration 0.6 at 60 fps, elapsed passes 0.6 after about 36 frames, each
			// setting alpha to Lerp(from, to, elapsed / 0.6). Fast-forward leaves the loop early,
			// and the final pass snaps every renderer to the target alpha.
			while (elapsed < duration && !GameFlow.FastForward)
			{
				elapsed += Time.deltaTime;
				float t = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
				foreach (var r in renderers)
					MaterialUtils.SetFade(r, t);
				await UniTask.Yield();
			}

			foreach (var r in renderers)
				MaterialUtils.SetFade(r, to);
		}

		/// <summary>Sets alpha on all renderers beneath a GameObject.</summary>
		static void SetGameObjectAlpha(GameObject go, float alpha)
		{
			foreach (var r in go.GetComponentsInChildren<Renderer>())
				MaterialUtils.SetFade(r, alpha);
		}
	}
}

/*
 * Picks one of three animation variant names for reaching toward a target by comparing the top of
 * the target against two height bands scaled from the character's world-space height. The
 * constructor caches the controller, its transform and the band fractions. SelectVariant measures
 * the target through GetInteractionHeight and classifies it against those bands.
 */
using UnityEngine;

namespace Behaviour.NPC
{
	public class HeightBasedAnimationSelector
	{
		public const string CrouchingVariant = "crouching";
		public const string StandingVariant = "standing";
		public const string HighVariant = "high";

		private readonly CharacterController characterController;
		private readonly Transform characterTransform;
		private readonly float lowThresholdFraction;
		private readonly float highThresholdFraction;

		/// <summary>
		/// Uses the default bands: below 30% of the character's height counts as low, and above
		/// 100% counts as high.
		/// </summary>
		public HeightBasedAnimationSelector(CharacterController controller) : this(controller, 0.3f, 1.0f)
		{
		}

		public HeightBasedAnimationSelector(CharacterController controller, float lowThreshold, float highThreshold)
		{
			characterController = controller;
			characterTransform = controller.transform;
			lowThresholdFraction = lowThreshold;
			highThresholdFraction = highThreshold;
		}

		public string SelectVariant(GameObject target)
		{
			var targetHeight = GetInteractionHeight(target);

			var characterBase = characterTransform.position.y;
			var characterHeight = characterController.height * characterTransform.lossyScale.y;
			// Both thresholds are measured from the transform's y, so they assume the pivot sits
			// at the feet. For example, a height of 2 at scale 1 and base y 0 gives bands at 0.6
			// and 2.0. A target top at 0.4 then yields crouching, 1.2 yields standing and 2.5
			// yields high.
			var lowThreshold = characterBase + characterHeight * lowThresholdFraction;
			var highThreshold = characterBase + characterHeight * highThresholdFraction;

			// Values equal to either threshold fall through to standing.
			if (targetHeight < lowThreshold) return CrouchingVariant;
			if (targetHeight > highThreshold) return HighVariant;
			return StandingVariant;
		}

		/// <summary>
		/// Tries the first collider's bounds top, then the first renderer's, then the target's
		/// pivot y. GetComponentInChildren also checks the target itself.
		/// </summary>
		private float GetInteractionHeight(GameObject target)
		{
			var collider = target.GetComponentInChildren<Collider>();
			if (collider != null) return collider.bounds.max.y;

			var renderer = target.GetComponentInChildren<Renderer>();
			if (renderer != null) return renderer.bounds.max.y;

			return target.transform.position.y;
		}
	}
}

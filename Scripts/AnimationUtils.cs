using UnityEngine;
using Behaviour.NPC;

/// <summary>
/// Shared helpers for animation selection, used by both client and server.
/// </summary>
public static class AnimationUtils
{
	/// <summary>
	/// Returns the animation variant to play. Uses the enum if specified,
	/// otherwise falls back to height-based selection.
	/// </summary>
	public static string GetAnimationVariant(
		InteractAnimation interactAnim,
		GameObject target,
		HeightBasedAnimationSelector animationSelector)
	{
		// Undefined defers to the height-based selector, so animationSelector must be non-null in
		// that case.
		if (interactAnim == InteractAnimation.Undefined)
			return animationSelector.SelectVariant(target);

		// Enum names become lower-case variant names, so InteractAnimation.PushButton looks for a
		// clip named "pushbutton" in any case.
		return interactAnim.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// Returns true if this animation needs the character to be holding an item to work correctly.
	/// If true and the character isn't holding anything, we should redirect to a generic interaction
	/// like "press" rather than playing a potentially broken animation.
	/// </summary>
	public static bool RequiresHeldItem(this InteractAnimation anim)
	{
		// Every value not listed here, including Undefined, needs no held item.
		return anim switch
		{
			InteractAnimation.Type => true,
			InteractAnimation.Presenting => true,
			InteractAnimation.PushButton => true,
			InteractAnimation.Hide => true,
			InteractAnimation.Discovering => true,
			InteractAnimation.Point => true,
			InteractAnimation.Wave => true,
			_ => false
		};
	}
}

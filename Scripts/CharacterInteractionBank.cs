/*
 * Maps each character interaction type to performer and receiver clips for each animation style.
 * The bank is loaded once from Resources and cached in a static field.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterInteractionBank", menuName = "PelnoRo/Characters/Character Interaction Bank")]
public class CharacterInteractionBank : ScriptableObject
{
	private static CharacterInteractionBank instance;
	public static CharacterInteractionBank Default => instance ??= Resources.Load<CharacterInteractionBank>("CharacterInteractionBank");

	[Tooltip("All interaction entries this bank provides. One per CharacterInteractionType (managed by the custom inspector).")]
	public List<InteractionEntry> interactions = new();

	[System.Serializable]
	public class StyleVariant
	{
		public AnimationStyle style;
		public AnimationClip performerClip;
		public AnimationClip receiverClip;
	}

	[System.Serializable]
	public class InteractionEntry
	{
		public CharacterInteractionType interaction;
		public List<StyleVariant> styleVariants = new();
	}
	
	public bool TryGet(CharacterInteractionType type, AnimationStyle style, out AnimationClip performer, out AnimationClip receiver)
	{
		performer = receiver = null;

		// Find returns the first entry of this type, so later duplicates are ignored.
		var entry = interactions.Find(e => e.interaction == type);
		if (entry == null || entry.styleVariants.Count == 0) return false;

		// A style with no variant falls back to the first variant. For example, asking for a
		// missing style in a list of two returns the first variant's clips. The method reports
		// true even if those clips are null.
		var variant = entry.styleVariants.Find(v => v.style == style) ?? entry.styleVariants[0];
		performer = variant.performerClip;
		receiver = variant.receiverClip;
		return true;
	}
}

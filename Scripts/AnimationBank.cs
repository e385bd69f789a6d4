/*
 * Stores animation clips per animation state as an asset and answers two lookups. GetStateEntry
 * scans the list for the whole entry of a state. TryGetVariantClip finds one clip by state and
 * case-insensitive clip name, using nested dictionaries that are built on first use and kept after
 * that, so edits to states made later are not seen by it.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "AnimationBank", menuName = "PelnoRo/Characters/Animation Bank")]
public class AnimationBank : ScriptableObject
{
	[Tooltip("All animation state entries this bank can provide.")]
	public List<StateEntry> states = new List<StateEntry>();

	[System.Serializable]
	public class StateEntry
	{
		[Tooltip("The animation state this entry is for.")]
		public AnimState state;

		[Tooltip("All variant clips for this state. Clip names are used for lookup.")]
		public List<AnimationClip> variants = new List<AnimationClip>();
	}

	/// <summary>
	/// Returns the state entry for the given state, or null if not found.
	/// </summary>
	public StateEntry GetStateEntry(AnimState state)
	{
		if (states == null || states.Count == 0) return null;
		for (int i = 0; i < states.Count; i++)
		{
			var entry = states[i];
			if (entry != null && entry.state == state) return entry;
		}
		return null;
	}

	/// <summary>
	/// Returns the variant clip matching the given state and variant name, or null if not found.
	/// </summary>
	public AnimationClip TryGetVariantClip(AnimState state, string variantName)
	{
		if (string.IsNullOrEmpty(variantName)) return null;

		BuildLookupIfNeeded();

		if (!variantLookup.TryGetValue(state, out var stateVariants))
			return null;

		// Both the key and the query are lowered, so "Wave" finds a clip named "wave". A missing
		// name leaves clip null.
		stateVariants.TryGetValue(variantName.ToLowerInvariant(), out var clip);
		return clip;
	}

	private Dictionary<AnimState, Dictionary<string, AnimationClip>> variantLookup;

	private void BuildLookupIfNeeded()
	{
		if (variantLookup != null) return;

		variantLookup = new Dictionary<AnimState, Dictionary<string, AnimationClip>>();
		foreach (var entry in states)
		{
			if (entry?.variants == null) continue;
			
			var stateVariants = new Dictionary<string, AnimationClip>();
			foreach (var clip in entry.variants)
			{
				if (clip == null) continue;
				// Clip names that differ only by case share a key, and the later clip in the list
				// wins.
				stateVariants[clip.name.ToLowerInvariant()] = clip;
			}
			// When two entries share a state, the later one replaces the earlier here, while
			// GetStateEntry returns the first.
			variantLookup[entry.state] = stateVariants;
		}
	}
}

/*
 * Holds one effect object per VisualEffectType and destroys any still alive when this component is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameEvents.Internal
{
	public class ActiveEffectsTracker : MonoBehaviour
	{
		public readonly Dictionary<VisualEffectType, GameObject> ActiveEffects = new();

		private void OnDestroy()
		{
			foreach (var effect in ActiveEffects)
			{
				if (effect.Value != null)
					UnityEngine.Object.Destroy(effect.Value);
			}
			ActiveEffects.Clear();
		}
	}
}

using System.Collections.Generic;
using UnityEngine;

namespace GameEvents.Internal
{
	/// <summary>
	/// Also drops its keys from RoomEffectHandler's static map, so that map holds no entries for
	/// destroyed effects.
	/// </summary>
	public class ActiveRoomEffectsTracker : MonoBehaviour
	{
		public readonly Dictionary<RoomEffectType, GameObject> ActiveEffects = new();

		private void OnDestroy()
		{
			// Clean up any remaining effects
			foreach (var effect in ActiveEffects)
			{
				if (effect.Value != null)
					UnityEngine.Object.Destroy(effect.Value);

				// Also remove from static dictionary
				RoomEffectHandler.ActiveEffects.Remove(effect.Key);
			}
			ActiveEffects.Clear();
		}
	}
}

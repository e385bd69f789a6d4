using System.Collections.Generic;
using UnityEngine;

namespace GameEvents.Internal
{
	/// <summary>
	/// Dims the ambient light and turns off lights under this object, then restores both exactly
	/// when the blackout is removed.
	/// </summary>
	public class BlackoutEffectHandler : MonoBehaviour
	{
		// Blackout ambient - deep blue-gray instead of harsh black
		private static readonly Color BlackoutAmbientColor = new(0.3f, 0.3f, 0.35f);

		public bool IsActive { get; private set; }

		private readonly List<(Light light, bool wasEnabled)> disabledLights = new();
		private Color originalAmbientColor;
		private float originalAmbientIntensity;

		public void ApplyBlackout()
		{
			// A repeated apply would overwrite the saved ambient values with the blackout ones, so
			// it is ignored.
			if (IsActive) return;
			IsActive = true;

			// Store original ambient light
			originalAmbientColor = RenderSettings.ambientLight;
			originalAmbientIntensity = RenderSettings.ambientIntensity;

			// Set ambient to cool dark color (instead of black)
			RenderSettings.ambientLight = BlackoutAmbientColor;
			RenderSettings.ambientIntensity = 0.5f;

			// Disable all local lights on this room object
			disabledLights.Clear();
			var lights = GetComponentsInChildren<Light>(includeInactive: true);
			foreach (var light in lights)
			{
				// Each light's prior enabled flag is saved, so lights that were already off stay
				// off on restore.
				disabledLights.Add((light, light.enabled));
				light.enabled = false;
			}
		}

		public void RemoveBlackout()
		{
			if (!IsActive) return;
			IsActive = false;

			// Restore original ambient light
			RenderSettings.ambientLight = originalAmbientColor;
			RenderSettings.ambientIntensity = originalAmbientIntensity;

			// Re-enable disabled lights
			foreach (var (light, wasEnabled) in disabledLights)
			{
				// Lights destroyed during the blackout are skipped.
				if (light != null)
					light.enabled = wasEnabled;
			}
			disabledLights.Clear();
		}

		private void OnDestroy()
		{
			// Restores the global RenderSettings so the blackout does not outlive this object.
			RemoveBlackout();
		}
	}
}

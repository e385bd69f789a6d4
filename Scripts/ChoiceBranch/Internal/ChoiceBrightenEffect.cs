using UnityEngine;
using UnityEngine.UIElements;
using UniTask = Cysharp.Threading.Tasks.UniTask;

namespace ChoiceBranch.Internal
{
	/// <summary>
	/// Brighten overlay on the choice image, plus the per-click pulse
	/// animation. Owns the overlay VisualElement and the brightened
	/// Texture2D behind it; <see cref="Cleanup"/> releases both.
	/// </summary>
	internal class ChoiceBrightenEffect
	{
		VisualElement overlay;
		Texture2D brightenedTexture;

		/// <summary>
		/// Creates the brighten overlay inside <paramref name="imageFrame"/>,
		/// inserted just before <paramref name="buttonsOverlay"/> so the
		/// clickable zones stay on top. Hidden initially.
		///
		/// The brightened version of <paramref name="sourceTexture"/> is
		/// computed by <see cref="ImageProcessingUtils.CreateBrightenedTexture"/>
		/// and used as the overlay's background image.
		/// </summary>
		internal void Create(
			Texture2D sourceTexture,
			float titleFraction,
			VisualElement imageFrame,
			VisualElement buttonsOverlay)
		{
			brightenedTexture = ImageProcessingUtils.CreateBrightenedTexture(
				sourceTexture, 1.6f);

			overlay = new VisualElement();
			overlay.style.position = Position.Absolute;
			overlay.style.width = Length.Percent(100);
			overlay.style.top = Length.Percent(titleFraction * 100);
			overlay.style.height = Length.Percent((1 - titleFraction) * 100);
			overlay.style.backgroundImage = new StyleBackground(brightenedTexture);
			// The background is scaled taller than the overlay so only the part below the title
			// shows; titleFraction 0.2 gives 125%, and 1 would divide by zero.
			float fullImageVisiblePercent = (1f / (1f - titleFraction)) * 100f;
			overlay.style.backgroundSize = new StyleBackgroundSize(
				new BackgroundSize(Length.Percent(100), Length.Percent(fullImageVisiblePercent)));
			overlay.style.backgroundPositionY = new StyleBackgroundPosition(
				new BackgroundPosition(BackgroundPositionKeyword.Center));
			overlay.style.opacity = 0f;
			// The overlay must not take pointer events, or it would block the zone hover and click
			// callbacks.
			overlay.pickingMode = PickingMode.Ignore;

			// Inserting at the buttons overlay's index puts this element just below it in draw
			// order, so clicks and zones stay on top.
			int overlayIndex = imageFrame.IndexOf(buttonsOverlay);
			imageFrame.Insert(overlayIndex, overlay);
		}

		/// <summary>
		/// Per-click pulse animation: re-positions the overlay over the given
		/// zone and switches its opacity up and back down twice, at a ~500ms
		/// cadence.
		/// </summary>
		internal async UniTask PulseForSelection(int chosenIdx, int zoneCount, float titleFraction)
		{
			const int halfPeriodMs = 250;

			// Without an overlay, the caller still waits the pulse's full 1000ms, so timing stays
			// the same.
			if (overlay == null)
			{
				// Nothing to pulse; wait the same total duration instead.
				await UniTask.Delay(1000);
				return;
			}

			// With a single zone the overlay keeps its full-width layout from Create.
			if (zoneCount > 1)
			{
				float singleZoneWidthPercent = 100f / zoneCount;
				overlay.style.left = Length.Percent(chosenIdx * singleZoneWidthPercent);
				overlay.style.width = Length.Percent(singleZoneWidthPercent);

				float fullImageVisiblePercent = (1f / (1f - titleFraction)) * 100f;
				// The texture is stretched to zoneCount widths so the slice under this zone
				// matches the image beneath.
				overlay.style.backgroundSize = new StyleBackgroundSize(
					new BackgroundSize(
						Length.Percent(zoneCount * 100),
						Length.Percent(fullImageVisiblePercent)));

				// Maps the chosen index onto 0-100% so the first zone aligns left and the last
				// right; with 3 zones, index 1 gives 50%. zoneCount must be above 1 or this
				// divides by zero.
				float focusPointX = (chosenIdx / (float)(zoneCount - 1)) * 100f;
				overlay.style.backgroundPositionX = new StyleBackgroundPosition(
					new BackgroundPosition(BackgroundPositionKeyword.Left, Length.Percent(focusPointX)));
			}

			// Two on/off cycles of 250ms each half, 1000ms in total.
			for (int i = 0; i < 2; i++)
			{
				overlay.style.opacity = 0.5f;
				await UniTask.Delay(halfPeriodMs);
				overlay.style.opacity = 0f;
				await UniTask.Delay(halfPeriodMs);
			}
		}

		/// <summary>
		/// Cleanup: removes the overlay from its parent and destroys the
		/// brightened Texture2D produced by
		/// <see cref="ImageProcessingUtils.CreateBrightenedTexture"/>.
		/// </summary>
		internal void Cleanup()
		{
			overlay?.RemoveFromHierarchy();
			overlay = null;
			if (brightenedTexture != null)
			{
				// Textures are not garbage collected; without Destroy each choice screen would
				// leak one.
				Object.Destroy(brightenedTexture);
				brightenedTexture = null;
			}
		}
	}
}

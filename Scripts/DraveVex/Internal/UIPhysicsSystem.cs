using System.Collections.Generic;
using UnityEngine;
using AILib;

namespace DraveVex.Internal
{
	/// <summary>
	/// Steps a list of floating elements apart by overlap forces; callers run RecalculatePositions
	/// to set targets, then UpdatePositions to move toward them, so the two must be called in that
	/// order each frame.
	/// </summary>
	public static class UIPhysicsSystem
	{
		/// <summary>
		/// Calculate target positions for all elements based on repulsion forces
		/// </summary>
		public static void RecalculatePositions<T>(
			List<T> elements,
			float dt,
			float margin,
			float repulsionStrength,
			float restForceThreshold,
			float restVelocityThreshold,
			float damping = 0.7f,
			float maxVelocity = 0,
			float sizeChangeDamping = 1f,
			float centerAttractionStrength = 0f,
			float centerAttractionDistance = 0f,
			Vector2 containerCenter = default,
			float spawnImmunityDuration = 0f
		) where T : IPhysicsElement
		{
			if (elements.Count == 0) return;

			// Immunity is measured against Time.time, so spawnTime must be recorded on the same
			// clock or every element reads as immune or never immune.
			float currentTime = Time.time;
			
			for (int i = 0; i < elements.Count; i++)
			{
				var item = elements[i];

				if (item.isHighlighted)
				{
					// A highlighted element is pinned where it stands; its velocity is left
					// untouched, so it resumes with that velocity once the highlight ends.
					item.targetPosition = item.rectTransform.anchoredPosition;
					continue;
				}

				// Skip physics forces for elements still in immunity period
				bool hasCurrentImmunity = spawnImmunityDuration > 0f && 
				                         (currentTime - item.spawnTime) < spawnImmunityDuration;

				RectTransform itemRect = item.rectTransform;
				Vector2 totalForce = Vector2.zero;
				
				// Apply center attraction force
				if (centerAttractionStrength > 0f && !hasCurrentImmunity)
				{
					// The pull has a fixed size whatever the distance, and nothing pulls once the
					// element is within centerAttractionDistance of the center.
					Vector2 toCenter = containerCenter - itemRect.anchoredPosition;
					float distance = toCenter.magnitude;
					if (distance > centerAttractionDistance)
					{
						// Direct force toward center, weighted by distance from center
						totalForce += toCenter.normalized * centerAttractionStrength;
					}
				}
				
				for (int j = 0; j < elements.Count; j++)
				{
					if (i == j) continue;
					
					var other = elements[j];
					RectTransform otherRect = other.rectTransform;
					
					// Check if the other element also has immunity
					bool otherHasImmunity = spawnImmunityDuration > 0f && 
					                       (currentTime - other.spawnTime) < spawnImmunityDuration;
					
					// Immune elements skip the whole pair loop, so they feel no push at all, while
					// others are still pushed out of them.
					if (Utils.RectUtils.CheckOverlap(itemRect, otherRect, out Vector2 overlapVector, margin))
					{
						// Skip force application if current element has immunity (prevents pushing others around)
						// But still apply force from other elements if they don't have immunity
						if (hasCurrentImmunity)
						{
							continue;
						}
						
						float overlapAmount = overlapVector.magnitude;
						// Reduce force for elements still in immunity (makes them less likely to cause displacement)
						float immunityMultiplier = otherHasImmunity ? 1.5f : 1f; // Higher force for normal elements around immunity ones
						// Force grows with overlap depth: with repulsionStrength 2 and a 10-unit
						// overlap, next to an immune neighbour the push is 2 * 10 * 1.5 = 30.
						Vector2 force = overlapVector.normalized * (repulsionStrength * overlapAmount * sizeChangeDamping * immunityMultiplier);
						totalForce += force;
					}
				}

				// Forces at or below restForceThreshold are ignored so tiny overlaps do not keep
				// elements jittering.
				if (totalForce.magnitude > restForceThreshold)
				{
					item.velocity += totalForce * dt;
				}

				// Damping runs every step even with no force, so motion decays geometrically: at
				// 0.7, velocity falls to about 3% after ten steps.
				item.velocity *= damping;
				// A maxVelocity of zero or less disables the speed cap.
				if(maxVelocity > 0)
				{
					if (item.velocity.magnitude > maxVelocity)
						item.velocity = item.velocity.normalized * maxVelocity;
				}

				if (item.velocity.magnitude < restVelocityThreshold)
				{
					item.velocity = Vector2.zero;
				}

				// The target is one step of velocity ahead of the current position, not an
				// integrated running position.
				item.targetPosition = itemRect.anchoredPosition + item.velocity;
			}
		}

		/// <summary>
		/// Smoothly move elements toward their target positions
		/// </summary>
		public static void UpdatePositions<T>(
			List<T> elements,
			float dt,
			float positionSmoothSpeed,
			float restVelocityThreshold
		) where T : IPhysicsElement
		{
			foreach (var item in elements)
			{
				RectTransform targetRect = item.rectTransform;
				Vector2 current = targetRect.anchoredPosition;
				Vector2 target = item.targetPosition;
				
				// Check if we're close enough to snap to target
				if (Vector2.Distance(current, target) < 0.1f)
				{
					// Check if velocity is low enough to consider at rest
					if (item.velocity.magnitude < restVelocityThreshold)
					{
						// Snap to exact target position
						targetRect.anchoredPosition = target;
						item.velocity = Vector2.zero;
						item.position = target;
						// Snapping needs both nearness within 0.1 units and a slow velocity;
						// otherwise the lerp below keeps easing in.
						continue;
					}
				}
				
				// Normal lerping when not at rest
				targetRect.anchoredPosition = Vector2.Lerp(current, target, dt * positionSmoothSpeed);
				item.position = targetRect.anchoredPosition;
			}
		}

		/// <summary>
		/// Ensure all elements remain within container bounds
		/// </summary>
		public static void EnsureWithinBounds<T>(
			List<T> elements,
			RectTransform containerRect
		) where T : IPhysicsElement
		{
			if (containerRect == null) return;

			Rect bounds = containerRect.rect;
			foreach (var item in elements)
			{
				var element = item.rectTransform;
				var pos = element.anchoredPosition;
				Vector2 size = element.sizeDelta;

				float halfW = size.x * 0.5f;
				float halfH = size.y * 0.5f;

				// If an element is wider than the container, the min bound exceeds the max and
				// Mathf.Clamp returns the max, so the element sits against the max edge rather
				// than centered.
				pos.x = Mathf.Clamp(pos.x, bounds.xMin + halfW, bounds.xMax - halfW);
				pos.y = Mathf.Clamp(pos.y, bounds.yMin + halfH, bounds.yMax - halfH);

				element.anchoredPosition = pos;
				// Position and target are both overwritten so the next lerp does not drag the
				// element back outside.
				item.position = pos;
				item.targetPosition = pos;
			}
		}

		/// <summary>
		/// Apply boundary forces to soft-push elements back into bounds
		/// </summary>
		public static void ApplyBoundaryForce<T>(
			List<T> elements,
			float dt,
			RectTransform containerRect,
			float boundaryForceStrength
		) where T : IPhysicsElement
		{
			if (containerRect == null) return;

			Rect bounds = containerRect.rect;
			foreach (var item in elements)
			{
				var element = item.rectTransform;
				var pos = element.anchoredPosition;
				Vector2 size = element.sizeDelta;

				float halfW = size.x * 0.5f;
				float halfH = size.y * 0.5f;

				Vector2 boundaryForce = Vector2.zero;

				// Allowed range for the element's center
				float minX = bounds.xMin + halfW;
				float maxX = bounds.xMax - halfW;
				float minY = bounds.yMin + halfH;
				float maxY = bounds.yMax - halfH;

				// Apply boundary force proportional to overhang
				if (pos.x < minX) boundaryForce.x = (minX - pos.x) * boundaryForceStrength;
				else if (pos.x > maxX) boundaryForce.x = (maxX - pos.x) * boundaryForceStrength;
				// The push scales with overhang: 20 units past the edge at strength 3 adds 60 * dt
				// to velocity; inside the range nothing is added.
				if (pos.y < minY) boundaryForce.y = (minY - pos.y) * boundaryForceStrength;
				else if (pos.y > maxY) boundaryForce.y = (maxY - pos.y) * boundaryForceStrength;

				// Apply boundary forces to velocity
				if (boundaryForce.sqrMagnitude > 0)
				{
					item.velocity += boundaryForce * dt;
				}
			}
		}
	}
}

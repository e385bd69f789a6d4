using System;
using System.Linq;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
	internal static class EmptySpaceFiller
	{
		/// <summary>
		/// Sections narrower than 1 m on either horizontal side are never filled, both before and
		/// after inset.
		/// </summary>
		private const float minSectionDimension = 1f;
		/// <summary>0.5 m inset from interior edges — skipped for edges flush with the room boundary.</summary>
		private const float interiorInset = 0.5f;
		private static bool debug => GameConfig.Obj.DebugOpts.EmptySpaceFiller;

		/// <summary>Fill large empty sections by duplicating already-placed objects into them.</summary>
		public static async UniTask Fill(PlacementContext ctx)
		{
			// Debug controls are only active during the fill pass
			if(debug)
			{
				// Reset each pass so a previous user opt-out does not silence this pass; the
				// session is released in the finally block even if filling throws.
				PlacementDebugState.DebugDisabledByUser = false;
				PlacementDebugState.InPlacementBatch = true;
				PlacementDebugState.AcquireDebugSession();
			}
			FloorPlacementDebug.InEmptySpaceFillPass = true;
			try { await FillInternal(ctx); }
			finally
			{
				FloorPlacementDebug.InEmptySpaceFillPass = false;
				if(debug)
				{
					PlacementDebugState.InPlacementBatch = false;
					PlacementDebugState.ReleaseDebugSession();
				}
			}
		}

		private static async UniTask FillInternal(PlacementContext ctx)
		{
			// Skip full-room sections and ones that are too small.
			List<Section> largeSections = ctx.Sections
				.Where(s => !s.IsFullRoom && s.Bounds.size.x >= minSectionDimension && s.Bounds.size.z >= minSectionDimension)
				.ToList();
			// Now shrink interior edges (away from walls) by 0.5m for peripheral sections,
			// then re-filter — shrinking may push marginal sections below the minimum.
			Bounds roomBounds = ctx.Room.Bounds;
			foreach(Section section in largeSections)
			{
				Bounds b = section.Bounds;
				Vector3 min = b.min, max = b.max;
				// Edges within 0.1 m of the room boundary count as wall-flush and keep their
				// position; only interior edges shrink. Example: a 3 m wide section touching one
				// wall becomes 2.5 m wide.
				if(Mathf.Abs(min.x - roomBounds.min.x) > 0.1f) min.x += interiorInset;
				if(Mathf.Abs(max.x - roomBounds.max.x) > 0.1f) max.x -= interiorInset;
				if(Mathf.Abs(min.z - roomBounds.min.z) > 0.1f) min.z += interiorInset;
				if(Mathf.Abs(max.z - roomBounds.max.z) > 0.1f) max.z -= interiorInset;
				// If the inset would invert the box, the original bounds are kept and the
				// re-filter below decides.
				if(max.x > min.x && max.z > min.z)
					section.Bounds = new Bounds((min + max) / 2f, max - min);
			}
			largeSections = largeSections
				.Where(s => s.Bounds.size.x >= minSectionDimension && s.Bounds.size.z >= minSectionDimension)
				.ToList();
			float roomArea = ctx.Room.Bounds.Footprint();
			float emptyArea = largeSections.Sum(s => s.Bounds.Footprint());
			await EmptySpaceDebug.SectionAnalysis(largeSections, roomArea, emptyArea);
			if(largeSections.Count == 0)
			{
				EmptySpaceDebug.Log($"No sections >= {minSectionDimension:F1}m per side — no fill needed");
				return;
			}
			// Only priority 0 to 1 originals (Index 0) below their room cap are sources, so
			// duplicates are never copied again.
			List<PelnoRoObj> duplicatableSources =
				ctx.PlacedObjects.Where(x =>
						x.AIVisualObject.ObjectType.PlacementPriority() is >= 0 and <= 1
						&& x.AIVisualObject.ObjectType != ObjectType.Navigation
						&& x.Index == 0 && ObjectDuplicator.CanDuplicate(x.AIVisualObject)
						&& x.AIVisualObject.CountInRoom < x.AIVisualObject.ObjectType.MaxTotalInRoom())
					.ToList();
			if(duplicatableSources.Count == 0)
			{
				EmptySpaceDebug.Log("No duplicatable items found (need priority 0-1 originals)");
				return;
			}
			// One duplicate per 10 m² of room, clamped to 1 to 10 and to the number of sections.
			// Example: 47 m² rounds to 5; with 3 sections, 3 are added.
			int desired = Mathf.RoundToInt(roomArea / 10f);
			int maxByCoverage = Mathf.Clamp(desired, 1, 10);
			int duplicatesToAdd = Mathf.Min(largeSections.Count, maxByCoverage);
			await EmptySpaceDebug.DuplicationPlan(duplicatableSources, duplicatesToAdd, largeSections, emptyArea);
			// Track (by source name) how many fills and fails each profile has.
			Dictionary<string, int> fillCountBySource = new();
			Dictionary<string, int> failCountBySource = new();
			int duplicatesPlaced = 0;
			int totalAttempts = 0;
			// Attempts are capped at three per target so repeated failures cannot loop forever.
			int maxTotalAttempts = duplicatesToAdd * 3;
			bool centerpiecePlaced = false; // True when a centerpiece has been placed this pass
			// Fill loop: pick the best-scoring source object (below 3-fill cap/2-fail cap) and attempt placement.
			while(duplicatesPlaced < duplicatesToAdd && totalAttempts < maxTotalAttempts)
			{
				totalAttempts++;
				PelnoRoObj sourceObj = duplicatableSources
					// First: only objects that can still be added
					.Where(s =>
						fillCountBySource.GetOrDefault(s.AIVisualObject.Name, 0) < 3
						&& failCountBySource.GetOrDefault(s.AIVisualObject.Name, 0) < 2
						&& s.AIVisualObject.CountInRoom < s.AIVisualObject.ObjectType.MaxTotalInRoom())
					// Sort by fewest fills done, then largest footprint — gives variety and balance
					.OrderBy(s => fillCountBySource.GetOrDefault(s.AIVisualObject.Name, 0))
					.ThenByDescending(s => s.gameObject.Bounds().Footprint())
					.FirstOrDefault();
				if(!sourceObj)
					break;  // No more viable sources left
				string        profileKey = sourceObj.AIVisualObject.Name;
				PelnoRoObj duplicate  = ObjectDuplicator.CreateDuplicate(sourceObj, ctx.Room, "fill");
				if(!duplicate)
				{
					failCountBySource.Increment(profileKey);
					continue;
				}
				ctx.ToPlaceObjects.Add(duplicate);
				// Debug: show source vs targets
				if(debug)
					PlacementDebugState.ResetForNewObject(
						duplicate.Name,
						$"Fill duplicate #{duplicatesPlaced + 1}/{duplicatesToAdd}");
				await EmptySpaceDebug.PlacementAttempt(sourceObj, duplicate, largeSections, duplicatesPlaced + 1, duplicatesToAdd);
				// Capture before placement — IsCenterpiece becomes false after successful placement
				bool isCenterpiece = sourceObj.AIVisualObject.IsCenterpiece && !centerpiecePlaced;
				(bool fillSuccess, Bounds fillWorldBounds) = await PlacementStrategies.DoPlace(ctx, duplicate, largeSections, !isCenterpiece);
				if(fillSuccess)
				{
					// Place accessories for the duplicate
					List<PelnoRoObj> accessories = await AccessoryPlacer.PlaceAccessories(ctx, fillWorldBounds, duplicate);
					// If this object type requires an accessory but none could be placed,
					// the object is isolated — undo and treat as a failed placement attempt.
					if(RequiresAccessory(duplicate) && accessories.Count == 0)
					{
						ctx.PlacedObjects.Remove(duplicate);
						ctx.ToPlaceObjects.Remove(duplicate);
						ObjectDuplicator.DestroyDuplicate(duplicate, ctx.Room);
						await EmptySpaceDebug.PlacementResult(duplicate, false, "No required accessories could be placed");
						failCountBySource.Increment(profileKey);
						continue;
					}
					duplicatesPlaced++;
					fillCountBySource.Increment(profileKey);
					if(isCenterpiece)
						centerpiecePlaced = true; // Only one centerpiece per fill pass
					// Update empty section bounds
					Bounds occupiedBounds = accessories.Append(duplicate).ToList().Select(x => x.gameObject).GetOverallBounds();
					// Sections are cut by the union of the duplicate and its accessories so later
					// fills avoid both.
					ctx.Sections.SubtractAndCreateOverlappingXZ(occupiedBounds, minSectionDimension);
					await EmptySpaceDebug.PlacementResult(duplicate, true,
						$"Placed at ({duplicate.transform.position.x:F1}, {duplicate.transform.position.z:F1})" +
							(accessories.Count > 0 ? $" + {accessories.Count} accessories" : ""));
				}
				else
				{
					ctx.ToPlaceObjects.Remove(duplicate);
					ObjectDuplicator.DestroyDuplicate(duplicate, ctx.Room);
					await EmptySpaceDebug.PlacementResult(duplicate, false, "No valid position");
					failCountBySource.Increment(profileKey);
				}
			}
			await EmptySpaceDebug.FillComplete(duplicatesPlaced, duplicatesToAdd);
		}

		private static bool RequiresAccessory(PelnoRoObj obj)
		{
			// True only if the rule lists at least one non-optional accessory; a missing rule or
			// list counts as false.
			return FurnitureRules.RequiredAccessories.GetOrDefault(obj.AIVisualObject.ObjectType)
				?.RequiredAccessories?.Any(a => !a.Optional) == true;
		}
	}
}

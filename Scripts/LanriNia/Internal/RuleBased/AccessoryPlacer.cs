using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace LanriNia.Internal.RuleBased
{
	/// <summary>
	/// Places required accessory objects adjacent to their parent furniture.
	/// </summary>
	internal static class AccessoryPlacer
	{
		/// <summary>
		/// Place all required accessories for a parent object.
		/// Recursively processes accessories if they have their own required accessories.
		/// </summary>
		public static async UniTask<List<PelnoRoObj>> PlaceAccessories(
			PlacementContext ctx,
			Bounds section,
			PelnoRoObj parentObj)
		{
			// Types with no accessory rule place nothing and return an empty list, which also ends
			// the recursion for leaf accessories.
			if(FurnitureRules.RequiredAccessories.GetOrDefault(parentObj.AIVisualObject.ObjectType) is not { } requirement)
				return [];
			List<PelnoRoObj> placedAccessories = [];
			Bounds parentLocalBounds = parentObj.GetOrientedLocalBounds();
			// Every allowed side of every requirement is tried, so one requirement can place one
			// accessory per side; a failed side is skipped without failing the parent.
			foreach(FurnitureRules.RequiredAccessory need in requirement.RequiredAccessories.PlacementShuffle(ctx.RandomOrdering).SafeIter())
			{
				foreach(Direction d in need.Sides.PlacementShuffle(ctx.RandomOrdering))
				{
					// Each placed accessory is checked for its own requirements in turn; the
					// recursion stops only when a type has no rule, so a rule chain that loops
					// back on itself would keep nesting.
					if(await TryPlaceAccessoryForSide(ctx, section, parentObj, parentLocalBounds, need, d) is { } placedAcc)
					{
						placedAccessories.Add(placedAcc);
						// Recursively place accessories for this accessory if it has requirements
						List<PelnoRoObj> recursivelyPlaced = await PlaceAccessories(ctx, section, placedAcc);
						placedAccessories.AddRange(recursivelyPlaced);
					}
				}
			}
			return placedAccessories;
		}

		private static async UniTask<PelnoRoObj> TryPlaceAccessoryForSide(
			PlacementContext ctx,
			Bounds section,
			PelnoRoObj parentObj,
			Bounds parentLocalBounds,
			FurnitureRules.RequiredAccessory need,
			Direction side)
		{
			// Find candidate accessory objects, uniquified, preferring ones that are in the story
			List<PelnoRoObj> candidates = ctx.ToPlaceObjects
				.Where(x => need.AllowedTypes.Contains(x.AIVisualObject.ObjectType))
				.DistinctBy(x => x.gameObject.name) // distinct by name, so if 2 same objects exist, only tries for one to place
				.PlacementShuffle(ctx.RandomOrdering)
				.OrderByDescending(x => x.IsInStory) // but sorts story objects first
				.ToList();
			// Story objects come first because of the descending sort; the shuffle before it only
			// randomises order within the story and non-story groups.
			foreach(PelnoRoObj smallObj in candidates)
			{
				if(await TryPlaceAccessory(ctx, section, parentObj, parentLocalBounds, need, side, smallObj, false))
					return smallObj;
			}
			// No unplaced candidate worked — try using an already-placed object instead.
			List<PelnoRoObj> placedCandidates = ctx.PlacedObjects
				.Where(x => need.AllowedTypes.Contains(x.AIVisualObject.ObjectType))
				.ToList();
			// Prefer a placed object that is NOT in the story (hasn't been referenced by any narrative)
			PelnoRoObj source = placedCandidates.FirstOrDefault(x => ObjectDuplicator.CanDuplicate(x.AIVisualObject) && !x.IsInStory);
			// Fallback order: duplicatable non-story, then any duplicatable, then non-story, then
			// any placed match; a later pick may not be duplicatable, in which case
			// CreateDuplicate is relied on to return null.
			if(!source)
				source = placedCandidates.FirstOrDefault(x => ObjectDuplicator.CanDuplicate(x.AIVisualObject));
			if(!source)
				source = placedCandidates.FirstOrDefault(x => !x.IsInStory);
			if(!source)
				source = placedCandidates.FirstOrDefault();
			if(!source)
				return null;
			// Respect max-per-type limit (counts placed + still to place)
			ObjectType  sourceType = source.AIVisualObject.ObjectType;
			// The count includes objects still waiting to be placed, so queued items use up room
			// capacity before they land.
			if(ctx.PlacedObjects.Count(x => x.AIVisualObject.ObjectType == sourceType) + 
				ctx.ToPlaceObjects.Count(x => x.AIVisualObject.ObjectType == sourceType) >= sourceType.MaxTotalInRoom())
				return null;
			PelnoRoObj duplicate = ObjectDuplicator.CreateDuplicate(source, ctx.Room, "acc");
			if(!duplicate)
				return null;
			// The duplicate is queued before the attempt so it is present in ToPlaceObjects while
			// being placed; on failure it is removed and destroyed so no orphan stays in the room.
			ctx.ToPlaceObjects.Add(duplicate);
			if(await TryPlaceAccessory(ctx, section, parentObj, parentLocalBounds, need, side, duplicate, true))
			{
				return duplicate;
			}
			// Failed - clean up
			ctx.ToPlaceObjects.Remove(duplicate);
			ObjectDuplicator.DestroyDuplicate(duplicate, ctx.Room);
			return null;
		}

		/// <summary>
		/// Try to place a specific accessory on a specific side of the parent.
		/// Uses the parent's footprint edge midpoint as the base anchor, nudged outward along that side
		/// by half the accessory's extent plus the required separation.
		/// </summary>
		private static async UniTask<bool> TryPlaceAccessory(
			PlacementContext ctx,
			Bounds section,
			PelnoRoObj parentObj,
			Bounds parentLocalBounds,
			FurnitureRules.RequiredAccessory need,
			Direction side,
			PelnoRoObj smallObj,
			bool isNewDuplicate)
		{
			Bounds smallBoundsPreRot = smallObj.gameObject.Bounds();
			Quaternion parentRot = parentObj.transform.rotation;
			// Rotate the parent's local bottom-edge midpoint for this side into world space.
			Vector3 localPos = parentLocalBounds.GetBottomEdgeCenter(side);
			// The edge midpoint is in the parent's local frame, so it must be rotated by the
			// parent before the world position is added.
			Vector3 rotatedLocalPos = parentRot * localPos;
			Vector3 basePosWorld = parentObj.transform.position + rotatedLocalPos;
			Quaternion placementRot = parentRot;
			// Facing away only applies to horizontal sides; a Y side keeps the parent's rotation.
			if(need.FacingStyle == FurnitureRules.RequiredAccessory.FacingStyles.FacingUs && side.GetAxis() != Axis.Y)
				placementRot = VectorUtils.QuaternionFacing(basePosWorld, parentObj.transform.position);
			// Nudge outward along the side's axis by half the extent along that axis + separation
			float nudge = smallBoundsPreRot.size.AxisVal(side.GetAxis()) / 2f;
			// Example: a 0.6 m deep accessory with 0.1 m separation moves 0.3 + 0.1 = 0.4 m out
			// from the edge, along the side direction rotated into the parent's frame.
			Vector3 nudge3 = parentRot * side.ToVec3() * (nudge + need.Separation);
			Vector3 parentPos = basePosWorld + nudge3;
			FloorPlacementDebug.AccessoryPosition(basePosWorld, nudge3, smallObj.name, smallBoundsPreRot.size.y);
			// Placed at floor level (y = 0).
			if(await PlacementValidator.TryPlace(ctx, smallObj, section, parentPos.WithY(0), placementRot,
				$"Accessory on {parentObj.name} {side} side",
				parentObj))
			{
				// Moving the object from to-place into placed stops later candidate queries from
				// offering it again.
				ctx.PlacedObjects.Add(smallObj);
				ctx.ToPlaceObjects.Remove(smallObj);
				return true;
			}
			return false;
		}
	}
}

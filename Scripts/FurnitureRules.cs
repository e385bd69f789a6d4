using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RoomGen;
using PelnoRo;

/// <summary>
/// Static rule tables and the need calculation for room furniture, decorations, lights and wall
/// items.
/// </summary>
public static class FurnitureRules
{
	private static string DescribeTypes(IEnumerable<ObjectType> types)
		=> types.Select(x => { var d = x.Description(); return d is null ? $" - {x}" : $" - {x}: {d}"; }).NewlineList(1);

	public class FurnitureRule
	{
		public enum PlacementRules
		{
			Center,
			CornerRotated,
			Corner,
			Edge,
		}

		public bool PreferRoomWallEdges;

		public List<RequiredAccessory> RequiredAccessories = new();

		public List<PlacementRules> AllowedPlacements = new()
		{
			PlacementRules.Center,
		};
	}

	public class WallPlacementRule
	{
		public bool NoAdjacent;

		public int WallLimit = -1;
	}

	public class RequiredAccessory
	{
		public enum FacingStyles
		{
			SameDirection,
			FacingUs,
		}

		public ObjectType[] AllowedTypes;

		public LanriNia.Direction[] Sides;

		public float Separation = 0.05f;

		public FacingStyles FacingStyle = FacingStyles.FacingUs;

		public bool Optional;
	}

	public static Dictionary<ObjectType, WallPlacementRule> WallPlacementRules = new Dictionary<ObjectType, WallPlacementRule>
	{
	};

	public static Dictionary<ObjectType, FurnitureRule> RequiredAccessories = new Dictionary<ObjectType, FurnitureRule>
	{
	};

	/// <summary>
	///		Very badly named, this is supposed to determine how many more objects are required
	///		in the room, based on off what is already there and what the essential/basic items they have in other rooms are.
	/// </summary>
	/// <param name="gameDef"></param>
	/// <returns></returns>
	public static async Task<LanriNia.VisualGenerator.NeedReport> FindObjectNeedsAndDuplicateToSuit(AIGameDefinition gameDef)
	{
		var objects = gameDef.Objects.ToList();
		// lights are dealt with separately
		objects = objects.Where(x => x.ObjectType != ObjectType.WallLightFixture).ToList();
		// Totals are summed per type from CountInRoom, so one object entry can stand for several
		// copies.
		var available = objects.GroupBy(x => x.ObjectType).ToDictionary(g => g.Key, g => g.Sum(x => x.CountInRoom));
		var needs = new Dictionary<ObjectType, int>();
		var optionalNeeds = new Dictionary<ObjectType, int>();

		// Priority 0 marks a big item; with fewer than 6 big objects the model is asked for more,
		// e.g. 4 present asks for at least 2.
		if (objects.Count(x => x.ObjectType.PlacementPriority() == 0) < 6)
		{
			var existingBigItemTypes = objects
				.Where(x => x.ObjectType.PlacementPriority() == 0)
				.Select(x => x.ObjectType).ToHashSet();
			// Only big types not yet in the room are offered, so the model cannot pick a duplicate
			// type.
			var newBigItemTypes = EnumUtils.Entries<ObjectType>()
				.Where(x => x.PlacementPriority() == 0 && !existingBigItemTypes.Contains(x)).ToList();

			if (newBigItemTypes.Any())
			{
				var obs = await LLMDefault.Instance.Get<BigItemNeeds>(
					$"We need to add at least {6 - (objects.Count(x => x.ObjectType.PlacementPriority() == 0))} more big items to the room. " +
					"Only choose types that genuinely fit this room's architecture, purpose, and atmosphere -- some types (eg pillars) only belong in specific spaces and should be skipped when they wouldn't naturally occur here. " +
					"Choose from this list of types only (each with guidance on when it fits):\n" + DescribeTypes(newBigItemTypes), "Generate Big Item Needs");

				foreach (var o in obs.Needs)
				{
					needs.Increment(o.ObjectType, o.Count);
					// Chosen big items also count as available so the table and accessory checks
					// below see them.
					available.Increment(o.ObjectType, o.Count);
				}
			}
		}

		// make sure there is at least 3 floor decorations in the middle of the room to fill space
		HashSet<ObjectType> existingFloorDecoTypes = objects.Where(x => x.ObjectType.IsFloorDecoration()).Select(x => x.ObjectType).ToHashSet();
		// This counts distinct floor-decoration types, not copies, so three of one type still
		// triggers a request.
		if (existingFloorDecoTypes.Count < 3)
		{
			var newFloorDecoTypes = EnumUtils.Entries<ObjectType>().Where(x => x.IsFloorDecoration() && !existingFloorDecoTypes.Contains(x)).ToList();

			if (newFloorDecoTypes.Any())
			{
				var obs = await LLMDefault.Instance.Get<BigItemNeeds>(
					$"We need {3 - existingFloorDecoTypes.Count} more floor-standing decorative objects to fill empty space in the room center. " +
					"Only choose types that genuinely fit this room's architecture, purpose, and atmosphere -- some types (eg pillars) only belong in specific spaces and should be skipped when they wouldn't naturally occur here. " +
					"Choose interesting, atmosphere-appropriate items from this list of types only (each with guidance on when it fits):\n" + DescribeTypes(newFloorDecoTypes), "Generate Floor Decoration Needs");

				// Unlike big items, these are not added to available, so they get no accessory
				// pass.
				foreach (var o in obs.Needs)
					needs.Increment(o.ObjectType, o.Count);
			}
		}

		// if there are chairs/barstools (currently available), ensure there is at least one table-like object
		// (currently available + newly added this call) so future base-level logic will place it.
		int availableChairsOrBarstools = available.GetOrDefault(ObjectType.Chair, 0) + available.GetOrDefault(ObjectType.BarStool, 0);
		// Every table-like type counts, including newly requested ones, so a table picked above
		// prevents another.
		int availableTables = EnumUtils.Entries<ObjectType>().Where(t => t.IsTable()).Sum(t => available.GetOrDefault(t, 0));
		if (availableChairsOrBarstools > 0 && availableTables == 0)
		{
			// randomly choose one table type to add
			var newTableType = EnumUtils.Random<ObjectType>((t) => t.IsTable() && t != ObjectType.BarCounter);

			// BarCounter is excluded from the random pick, but an existing one still satisfies the
			// check.
			needs.Increment(newTableType, 1);
			available.Increment(newTableType, 1);
		}

		//go through each object, and check if it has any required accessories, any that are not found go in needs
		foreach (var kvp in available.ToList())
		{ 
			ObjectType objType = kvp.Key;
			int count = kvp.Value;
			for (int i = 0; i < count; i++)
			{
				if (RequiredAccessories.TryGetValue(objType, out FurnitureRule rule))
				{
					foreach (var accessory in rule.RequiredAccessories)
					{
						foreach (var side in accessory.Sides)
						{
							// check if there is an available object of any of the allowed types
							bool found = false;
							foreach (var allowedType in accessory.AllowedTypes.Shuffle())
							{
								if (available.GetOrDefault(allowedType, 0) > 0)
								{
									// Each matching object is consumed by one side of one owner,
									// so two chairs cannot both serve one table side.
									available.Increment(allowedType, -1);

									found = true;
									break;
								}
							}
							if (!found)
							{
								// add one of the allowed types to needs
								var needDict = accessory.Optional ? optionalNeeds : needs;
								// A missing accessory is not added to available, so later owners
								// cannot consume it.
								var chosenType = RandomUtils.Random(accessory.AllowedTypes);
								needDict.Increment(chosenType, 1);
							}
						}
					}
				}
			}
		}

		// add lights if necessary
		mustAddMinCount(x=>x.IsLight(), 2);

		// These checks count entries in objects, not CountInRoom, and wall lights were filtered
		// out above, so this one always adds one.
		mustAddMinCount(x=>x==ObjectType.WallLightFixture, 1);
		mustAddMinCount(x=>x==ObjectType.TallTorch, 2);
		mustAddMinCount(x=>x.IsWallMounted() && x!=ObjectType.WallLightFixture, 5);

		mustAddMinCount(x=>x.IsWallFillable(), 2);


		// remove anything already added
		removeDone(needs);
		removeDone(optionalNeeds);

		return new() { Needs=needs, OptionalNeeds=optionalNeeds};

		void removeDone(Dictionary<ObjectType, int> needsDict)
		{
			foreach (var need in needsDict.ToList())
			{
				// Centerpieces and room-unique objects are never multiplied.
				var obj = objects.Shuffle().FirstOrDefault(x => x.ObjectType == need.Key && 
					!x.IsCenterpiece &&
					!x.UniqueInRoom);
				if (obj != null)
				{
					var count = objects.Where(x => x.ObjectType == need.Key).Sum(x => x.CountInRoom);
					// The new total is capped at triple the chosen object's count, its count plus
					// 6, and the type's room maximum; e.g. count 2, max 10 gives 6.
					var newCount = Math.Min(obj.CountInRoom*3,Math.Min(obj.CountInRoom+6, need.Key.MaxTotalInRoom()));
					var canAdd = Math.Max(0,  newCount - count);
					if (canAdd > 0)
						obj.CountInRoom += Math.Min(need.Value, canAdd);
					// The need is dropped whenever a matching object exists, even if the cap
					// allows no increase.
					needsDict.Remove(need.Key);
				}
			}
		}

		// ensures that a certain number (at least) of objects matching some criteria
		// are in the room, added to needs if not already
		void mustAddMinCount(Func<ObjectType, bool> predicate, int minCount)
		{
			// Find how many objects in the room match the predicate.
			int matchingCount = objects.Count(x => predicate(x.ObjectType));
			// Starts at the current count, so nothing is added once minCount is reached.
			for (int i = matchingCount; i < minCount; i++)
			{
				var randomObjectType = EnumUtils.Random<ObjectType>(predicate);
				needs.Increment(randomObjectType, 1);
			}
		}
	}

	/// <summary>
	/// Shape of the model reply: a list of types with counts.
	/// </summary>
	private class BigItemNeeds
	{
		public class BigItemNeed
		{
			public ObjectType ObjectType;
			public int Count;
		}

		public List<BigItemNeed> Needs = new();
	}
}

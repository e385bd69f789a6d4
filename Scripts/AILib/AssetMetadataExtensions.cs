/*
 * Adds a check that asset metadata carries both size bounds and that every axis of each is
 * positive.
 */
using LanriNia;
using Backend;
using PelnoRo.Models;

namespace AILib
{
	public static class AssetMetadataExtensions
	{
		public static bool IsValid(this AssetMetadata metadata)
		{
			if (metadata.minimumSize == null)
				return false;
			if (metadata.maximumSize == null)
				return false;
			
			// Zero or negative on any axis fails, e.g. a minimum of (1, 0, 2).
			if (metadata.minimumSize.x <= 0 || metadata.minimumSize.y <= 0 || metadata.minimumSize.z <= 0)
				return false;
			if (metadata.maximumSize.x <= 0 || metadata.maximumSize.y <= 0 || metadata.maximumSize.z <= 0)
				return false;

			return true;
		}
	}
}

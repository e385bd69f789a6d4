using System.Collections.Generic;
using UnityEngine.AI;

namespace LanriNia {
	/// <summary>
	/// Tracks runtime-built NavMesh data instances and their agent type IDs so they can be
	/// removed when unloading a scene. NavMesh.RemoveAllNavMeshData() does NOT remove
	/// data added at runtime through NavMesh.AddNavMeshData, so that data would keep
	/// accumulating across scenes otherwise.
	/// </summary>
	public static class DynamicNavMeshRegistry {
		/// <summary>
		/// Index-matched with navMeshes; both are only cleared in Cleanup.
		/// </summary>
		private static readonly List<int> agentTypeIds = new List<int>();
		private static readonly List<NavMeshDataInstance> navMeshes = new List<NavMeshDataInstance>();

		public static void Register(int agentTypeId, NavMeshDataInstance instance) {
			agentTypeIds.Add(agentTypeId);
			navMeshes.Add(instance);
		}

		/// <summary>
		/// Data instances are removed before their agent-type settings, so no live NavMesh still
		/// refers to removed settings.
		/// </summary>
		public static void Cleanup() {
			foreach (var instance in navMeshes)
				instance.Remove();
			navMeshes.Clear();

			foreach (var id in agentTypeIds)
				NavMesh.RemoveSettings(id);
			agentTypeIds.Clear();
		}
	}
}

using System.Linq;
using AILib;
using UnityEngine;

namespace LanriNia
{
    /// <summary>
    /// Where an arranged object ended up, kept on its visual so a reloaded game restores the same room.
    /// </summary>
    public static class SavedPlacementExtensions
    {
        /// <summary>Stores the placement of instance <paramref name="index"/> of this visual.</summary>
        public static void SavePlacement(this AIVisualBase visual, int index, Transform root, Transform mesh, bool placed, int wallIdx, bool onCeiling)
        {
            if (visual == null || root == null || index < 0) return;
            visual.Placements ??= new System.Collections.Generic.List<SavedPlacement>();
            while (visual.Placements.Count <= index) visual.Placements.Add(null);
            visual.Placements[index] = new SavedPlacement
            {
                Pos = ToArray(root.position),
                Rot = ToArray(root.rotation.eulerAngles),
                Scl = ToArray(root.localScale),
                MeshScl = mesh != null && mesh != root ? ToArray(mesh.localScale) : null,
                MeshRot = mesh != null && mesh != root ? ToArray(mesh.localRotation.eulerAngles) : null,
                WasPlaced = placed,
                WallIdx = wallIdx,
                OnCeiling = onCeiling,
            };
        }

        /// <summary>Puts the object (and its mesh child, when saved) back where it was saved.</summary>
        public static void Apply(this SavedPlacement placement, Transform root)
        {
            if (placement == null || !placement.IsValid || root == null) return;
            root.position = ToVector(placement.Pos);
            if (placement.Rot is { Length: 3 }) root.rotation = Quaternion.Euler(ToVector(placement.Rot));
            root.localScale = ToVector(placement.Scl);
            var mesh = root.GetComponentInChildren<MeshRenderer>()?.transform;
            if (mesh == null || mesh == root) return;
            if (placement.MeshScl is { Length: 3 }) mesh.localScale = ToVector(placement.MeshScl);
            if (placement.MeshRot is { Length: 3 }) mesh.localRotation = Quaternion.Euler(ToVector(placement.MeshRot));
        }

        private static float[] ToArray(Vector3 v) => new[] { v.x, v.y, v.z };
        private static Vector3 ToVector(float[] a) => new Vector3(a[0], a[1], a[2]);
    }

    public static class PelnoRoObjPlacementExtensions
    {
        extension(PelnoRoObj obj)
        {
            /// <summary>Stands on the room floor: not hung on a wall or ceiling, not resting on or inside another object.</summary>
            public bool IsOnFloor =>
                obj.PlacedOnWallIndex < 0 && !obj.PlacedOnCeiling &&
                !obj.Mounting.IsOnSurface() && !obj.Mounting.IsInsideOf() &&
                obj.AIVisualObject?.ObjectType.IsCeilingMounted() != true;
        }
    }
}

/*
 * Produces debug output for floor object placement: text logs through Debug.Log, and shape
 * overlays through ShapeDebugViewer. Two computed gates decide what runs. debugPlacement is on
 * when the floor-placer debug option is set, or when InEmptySpaceFillPass is true and the
 * empty-space-filler option is set. log is on whenever debugPlacement is, or when placement
 * logging is set. The async methods draw shapes, set PlacementDebugState.StepLabel, await
 * WaitForDebugAdvanceAsync and then clear the viewer, so an awaiting caller pauses at each step
 * until the debug state advances. ForcePlaced is the only method that logs without checking either
 * gate.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using static GameConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    internal static class FloorPlacementDebug
    {
        private const string Tag = "[FloorObjectPlacer]";
        /// <summary>
        /// Shared static flag read only by debugPlacement. While it is true, the EmptySpaceFiller
        /// debug option alone is enough to turn on visual debugging, and it stays true until
        /// something sets it back to false.
        /// </summary>
        internal static bool InEmptySpaceFillPass;

        /// <summary>
        /// Gates shape drawing and step pausing. Because log includes it, turning on visuals also
        /// turns on the text logs.
        /// </summary>
        private static bool debugPlacement => Obj.DebugOpts.FloorObjectPlacer || (InEmptySpaceFillPass && Obj.DebugOpts.EmptySpaceFiller);
        private static bool log => debugPlacement || Obj.DebugOpts.PlacementLogging;

        public static void PlacementOrder(List<PelnoRoObj> objs)
        {
            if (!log) return;
            // Entries are numbered from 1 in the order the list was passed, because the index from
            // Select is shifted by one; this method does not sort by priority, it only prints the
            // priority. Bounds() is evaluated per object only once logging is on, because of the
            // early return above.
            var lines = objs.Select((o, i) =>
            {
                var b = o.gameObject.Bounds().size;
                return $"  {i + 1}. {o.Name} ({o.AIVisualObject.ObjectType}) - Priority: {o.AIVisualObject.ObjectType.PlacementPriority()}, Size: {b.x:F2}x{b.y:F2}x{b.z:F2}";
            });
            Debug.Log($"{Tag} === PLACEMENT ORDER ({objs.Count} objects) ===\n{string.Join("\n", lines)}\n{Tag} === BEGIN PLACEMENT ===");
        }

        public static void Skipped(PelnoRoObj obj, int index, int total)
        {
            // index and total are printed exactly as given, so the caller decides whether counting
            // starts at 0 or 1.
            if (log) Debug.Log($"{Tag} [{index}/{total}] {obj.Name} - SKIPPED (already placed)");
        }

        public static void SkippedDueToPreviousRejection(PelnoRoObj obj, int index, int total)
        {
            if (log) Debug.Log($"{Tag} [{index}/{total}] {obj.Name} - SKIPPED (duplicate of previously rejected profile)");
        }

        public static void PlacementResult(PelnoRoObj obj, bool success, int index, int total)
        {
            if (!log) return;
            if (success)
            {
                var pos = obj.transform.position;
                // Only yaw is reported, as the y Euler angle in degrees; position is printed in x
                // and z only.
                var rot = obj.transform.rotation.eulerAngles.y;
                Debug.Log($"{Tag} [{index}/{total}] {obj.Name} - SUCCESS at ({pos.x:F1}, {pos.z:F1}) rot {rot:F0}°");
            }
            else Debug.Log($"{Tag} [{index}/{total}] {obj.Name} - FAILED (no valid position)");
        }

        public static void MainPassComplete(int placed, int remaining)
        {
            if (log) Debug.Log($"{Tag} === MAIN PASS COMPLETE: {placed} placed, {remaining} remaining ===");
        }

        public static void CornerPassStart(int count)
        {
            // The header is suppressed for a count of zero, so an empty corner pass leaves no line
            // at all.
            if (log && count > 0) Debug.Log($"{Tag} === CORNER PLACEMENT ({count} objects) ===");
        }

        public static void CornerResult(PelnoRoObj obj, bool success, DirectionsWithCornersXZ corner)
        {
            if (!log) return;
            if (success)
            {
                var pos = obj.transform.position;
                Debug.Log($"{Tag} Corner: {obj.Name} - SUCCESS at ({pos.x:F1}, {pos.z:F1}) corner {corner}");
            }
            else Debug.Log($"{Tag} Corner: {obj.Name} - FAILED (no valid corner)");
        }

        public static void FinalSummary(int placedCount, HashSet<PelnoRoObj> unplaced)
        {
            if (!log) return;
            // With no unplaced objects the suffix is empty and the summary stays on one line;
            // otherwise the unplaced names follow on a second line, comma-separated.
            var unplacedList = unplaced.Count > 0 ? $"\n  Unplaced: {string.Join(", ", unplaced.Select(x => x.Name))}" : "";
            Debug.Log($"{Tag} === FINAL SUMMARY: {placedCount} placed, {unplaced.Count} unplaced ==={unplacedList}");
        }

        public static void ConvertedToTabletop(PelnoRoObj obj, Vector3 size)
        {
            if (log) Debug.Log($"{Tag} Converted small object to tabletop: {obj.Name} ({size.x:F2}x{size.y:F2}x{size.z:F2}m)");
        }

        public static void ConvertedToFloor(PelnoRoObj obj, Vector3 size)
        {
            if (log) Debug.Log($"{Tag} Converted surface object to floor: {obj.Name} ({size.x:F2}x{size.y:F2}x{size.z:F2}m)");
        }

        public static void ForcePlaced(PelnoRoObj obj, Vector3 pos, bool withCollisions)
        {
            // The collision case goes through LogError and the other case through Debug.Log, and
            // neither depends on the debug options. Both print obj.name, the Unity object name,
            // where the other methods print Name.
            if (withCollisions)
            {
                Debug.LogError($"{Tag} FORCE PLACED story object {obj.name} at room center with collisions - no valid position found!");
                return;
            }
            Debug.Log($"{Tag} Force placed story object {obj.name} at {pos} via grid search.");
        }

        public static void PushedAwayFromWall(PelnoRoObj obj, PelnoRoObj wallObj, Bounds wallBounds, Vector3 pushDelta)
        {
            if (debugPlacement)
            {
                // Draws the embedding wall object's box, and a ray from its centre along
                // pushDelta, so the push direction and length can be seen.
                ShapeDebugViewer.LogBounds(wallBounds, Color.yellow, $"Wall-embedded: {wallObj.Name}");
                ShapeDebugViewer.LogRaycast(wallBounds.center, pushDelta, null, Color.yellow, $"Push away from {wallObj.Name}");
            }

            // The text log is gated separately by log, so it appears even when visuals are off.
            if (log) Debug.Log($"{Tag} Pushed {obj.Name} away from {wallObj.Name} by {pushDelta.magnitude:F2}m");
        }

        public enum PlacementFailReason { Success, OutsidePolygon, BlocksNavMesh, Collision }

        public static async UniTask PlacementAttempt(Bounds bounds, string objName, string context, PlacementFailReason reason)
        {
            if (!debugPlacement) return;

            // Maps each reason to a colour and label; Collision has no arm of its own and falls to
            // the default, which gives red and the enum name "Collision".
            var (color, reasonStr) = reason switch
            {
                PlacementFailReason.Success => (Color.green, "SUCCESS"),
                PlacementFailReason.OutsidePolygon => (Color.yellow, "OUTSIDE FLOOR POLYGON"),
                PlacementFailReason.BlocksNavMesh => (Color.red, "BLOCKS NAVMESH"),
                _ => (Color.red, reason.ToString())
            };

            ShapeDebugViewer.LogBounds(bounds, color, $"{objName}: {context} - {reasonStr}");
            PlacementDebugState.StepLabel = $"{context} - {reasonStr}";
            // Execution waits here until the debug state advances. The viewer is then cleared, so
            // this attempt's box does not carry over into the next step.
            await PlacementDebugState.WaitForDebugAdvanceAsync();
            ShapeDebugViewer.Clear();
        }

        public static async UniTask Collision(Bounds objBounds, string objName, string context, PelnoRoObj hitObj, string hitName)
        {
            if (!debugPlacement) return;

            ShapeDebugViewer.LogBounds(objBounds, Color.red, $"{objName}: {context} - INTERSECTS {hitName}");

            // hitObj may be null; then only the candidate's own box is drawn, with hitName as the
            // only clue to what it hit.
            if (hitObj != null)
                ShapeDebugViewer.LogBounds(hitObj.gameObject.Bounds(), Color.magenta, $"Colliding: {hitName}");

            PlacementDebugState.StepLabel = $"{context} - INTERSECTS {hitName}";
            await PlacementDebugState.WaitForDebugAdvanceAsync();
            ShapeDebugViewer.Clear();
        }

        public static void AccessoryPosition(Vector3 edgeGlobal, Vector3 deltaPos, string objName, float height)
        {
            if (!debugPlacement) return;

            // The marker is drawn at a fixed y of 0.5, and the ray starts at half the given
            // height; height affects only where the ray starts.
            ShapeDebugViewer.LogPosition(edgeGlobal.WithY(0.5f), Color.violet, 0.1f, $"edgeGlobal");
            ShapeDebugViewer.LogRaycast(edgeGlobal.WithY(height / 2), deltaPos, null, Color.cyan, $"push {objName} {deltaPos.ToString("0.0")}");
        }

        public static void ScoopFailed(PelnoRoObj wallObj, Bounds wallObjBounds, Bounds floorObjBounds)
        {
            if (!debugPlacement) return;

            // Drawn when the scoop is rejected: the wall object's box in red, next to the floor
            // object that caused it, in yellow.
            ShapeDebugViewer.LogBounds(wallObjBounds, Color.red, $"SCOOP FAILED: {wallObj.Name} would hit ceiling");
            ShapeDebugViewer.LogBounds(floorObjBounds, Color.yellow, $"Floor object causing collision");
        }

        public static void ScoopSuccess(PelnoRoObj wallObj, Bounds oldBounds, Bounds floorObjBounds, float scoopDistance, float clearance)
        {
            if (debugPlacement)
            {
                // Draws the before and after boxes plus an upward ray of scoopDistance from the
                // old centre. The after box is read from the object's current bounds, so this must
                // be called after the move.
                ShapeDebugViewer.LogBounds(oldBounds, Color.magenta, $"BEFORE: {wallObj.Name} (clearance {clearance:F2}m)");
                ShapeDebugViewer.LogBounds(floorObjBounds, Color.cyan, "Floor object");
                ShapeDebugViewer.LogBounds(wallObj.gameObject.Bounds(), Color.green, $"AFTER: {wallObj.Name} scooped +{scoopDistance:F2}m");
                ShapeDebugViewer.LogRaycast(oldBounds.center, Vector3.up * scoopDistance, null, Color.white, $"Scoop: {wallObj.Name}");
            }

            if (log) Debug.Log($"{Tag} SCOOP: {wallObj.Name} moved up {scoopDistance:F2}m (clearance {clearance:F2}m preserved above furniture top {floorObjBounds.max.y:F2}m)");
        }

        public static async UniTask RenderSections(Sections sections, Bounds newBounds)
        {
            if (!debugPlacement) return;

            // Full-room sections are left out. Each remaining section is coloured from its own
            // bounds' hash code and labelled with its 1-based position among the drawn sections.
            var nonFullSections = sections.SectionList.Where(s => !s.IsFullRoom).ToList();
            for (int i = 0; i < nonFullSections.Count; i++)
            {
                var section = nonFullSections[i];
                var color = ColorUtils.RandomColor(section.Bounds.GetHashCode());
                ShapeDebugViewer.LogRect(section.Bounds.FootprintRect(), 1f, color.WithAlpha(0.8f), $"Section {i + 1}/{nonFullSections.Count}: {section.size.x:F1}x{section.size.z:F1}");
            }

            // The new bounds are drawn with a fixed colour seed of 0 and a second argument of 2
            // rather than the sections' 1.
            ShapeDebugViewer.LogRect(newBounds.FootprintRect(), 2f, ColorUtils.RandomColor(0).WithAlpha(0.5f), $"New bounds: {newBounds.size.x:F1}x{newBounds.size.z:F1}");

            PlacementDebugState.StepLabel = "Sections after placement";
            await PlacementDebugState.WaitForDebugAdvanceAsync();
            ShapeDebugViewer.Clear();
        }
    }
}

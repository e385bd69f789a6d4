/*
 * Rates how well one surface can hold one object and returns whether a spot was found, the chosen
 * position, a rotation and a score for comparing surfaces. One random quarter turn is picked per
 * call and shared by every candidate point. Each candidate from PositionGenerator is spherecast to
 * find the surface, pushed off walls and probed at four footprint corners to settle its height and
 * flatness. It is then rejected if it is too wide for the mesh or overlaps placed objects or other
 * colliders, and otherwise gets a rule-based position score. Ties at the best score are kept and
 * one is picked at random; surface-wide height and table bonuses are then added to that best
 * score. The object's transform is moved to each tested candidate and stays at the last one, not
 * at the returned position; in debug mode every step is drawn and awaits a manual advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Bounds = UnityEngine.Bounds;
using Quaternion = UnityEngine.Quaternion;

namespace LanriNia.Internal.RuleBased.TabletopPlacement {

  internal static class SurfaceScorer {

    private static bool debug => GameConfig.Obj.DebugOpts.TabletopObjectPlacer;

    public static async UniTask<(bool, Vector3, Quaternion, float)> ScorePlacement(
        PelnoRoObj surface, PelnoRoObj obj, Vector3? playerPos, UnityRoom room) {
      var surfaceBounds = surface.Bounds();
      var objBounds = obj.LocalScaledBounds();
      var objSize = objBounds.size;

      var surfaceMesh = surface.gameObject.GetComponentInChildren<MeshFilter>()?.gameObject;
      // A surface is rejected when none of its children has a MeshFilter, because its mesh bounds
      // are needed for the size check below.
      if (surfaceMesh == null) {
        // eg coffee machine
        return (false, Vector3.zero, Quaternion.identity, float.MinValue);
      }
      var surfaceMeshBounds = surfaceMesh.Bounds();

      var objType = obj.AIVisualObject?.ObjectType ?? ObjectType.Unknown;
      var objMounting = obj.AIVisualObject?.ObjectMounting ?? ObjectMounting.None;
      var pref = TabletopPlacementRules.GetPreference(objType, objMounting);
      // mountedSize (size after mounting correction) drives the footprint, sphere radius and final
      // height, while objBounds and objSize keep the unmounted size for the rotated bounds and the
      // overlap box.
      var (mountRot, mountedSize) = MountingCorrection.Get(objSize, objMounting);

      if (debug) {
        PlacementDebugState.DetailLine2 = surface.AIVisualObject?.Name ?? surface.name;
      }
      // The finally block reactivates the object in debug mode, since the candidate loop
      // deactivates it between debug steps and an early return or exception would otherwise leave
      // it hidden.
      try {
        if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
          var surfaceIndex = PlacementDebugState.SurfaceIndex;
          var surfaceCount = PlacementDebugState.SurfaceCount;
          PlacementDebugState.StepLabel = surfaceCount > 0
              ? $"Surface {surfaceIndex}/{surfaceCount}: {PlacementDebugState.DetailLine2} (setup)"
              : "Surface: " + PlacementDebugState.DetailLine2 + " (setup)";
          ShapeDebugViewer.Clear();
          var bestVisual = PlacementDebugState.BestSoFarVisual;
          if (bestVisual.HasValue) {
            ShapeDebugViewer.LogBounds(bestVisual.Value.bounds, Color.cyan, bestVisual.Value.label, rotation: bestVisual.Value.rotation);
          }
          ShapeDebugViewer.LogBounds(surfaceBounds, Color.yellow,
              obj.gameObject.name + " on " + surface.name, rotation: surface.transform.rotation);
          await PlacementDebugState.WaitForDebugAdvanceAsync();
        }

        // The sphere radius scales with the smaller horizontal extent, so narrow objects probe
        // with a narrower sphere.
        var supportSize = Mathf.Min(mountedSize.x, mountedSize.z);
        var sphereRadius = supportSize * PlacementConstants.SphereRadiusFraction;
        var cornerHeightTol = 0.1f;
        var layerMask = Utils.LayerUtils.ExcludeAllExceptWall;

        // Next(0, 4) yields 0 to 3, so the angle is 0, 90, 180 or 270 degrees, applied on top of
        // the mounting rotation.
        var angle = RoomPlacementRandom.Rng.Next(0, 4) * 90f;
        var bestSurfaceRot = Quaternion.Euler(0f, angle, 0f) * mountRot;
        // A quarter turn of 90 or 270 degrees swaps the footprint's X and Z extents.
        var cornerFootprint = Mathf.Approximately(angle % 180f, 0f)
            ? mountedSize
            : new Vector3(mountedSize.z, mountedSize.y, mountedSize.x);
        var bestAngleScore = float.MinValue;
        var candidateScores = new List<(Vector3 pos, float score)>();

        // Materialised once so the loop can index it and the debug overlay can show a total.
        var candidatePositions = PositionGenerator.GetWorldPositions(surface.gameObject).ToList();
        if (debug) {
          PlacementDebugState.CandidateTotal = Mathf.Max(1, candidatePositions.Count);
        }

        for (var ci = 0; ci < candidatePositions.Count; ci++) {
          var worldPos = candidatePositions[ci];
          var rayWorld2D = new Vector2(worldPos.x, worldPos.z);
          if (debug) {
            PlacementDebugState.CandidateIndex = ci + 1;
            var si = PlacementDebugState.SurfaceIndex;
            var sc = PlacementDebugState.SurfaceCount;
            PlacementDebugState.StepLabel = sc > 0
                ? $"Surface {si}/{sc}, candidate {ci + 1}/{PlacementDebugState.CandidateTotal} on {PlacementDebugState.DetailLine2}"
                : $"Candidate {ci + 1}/{PlacementDebugState.CandidateTotal} on {PlacementDebugState.DetailLine2}";
          }
          if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
            ShapeDebugViewer.Clear();
            var bestVisual = PlacementDebugState.BestSoFarVisual;
            if (bestVisual.HasValue) {
              ShapeDebugViewer.LogBounds(bestVisual.Value.bounds, Color.cyan, bestVisual.Value.label, rotation: bestVisual.Value.rotation);
            }
          }
          // The cast starts 2 m plus the radius above the top of the surface bounds, so the sphere
          // begins clear of the surface.
          var rayStart = new Vector3(rayWorld2D.x, surfaceBounds.max.y + sphereRadius + 2f, rayWorld2D.y);

          // SPHERECAST: detect surface, get point and score (shape choice)
          var (surfacePoint, surfaceScore) = GetSurfacePoint(surface, sphereRadius, layerMask, rayStart);
          if (surfacePoint == null) {
            continue;
          }
          var surfPtVal = surfacePoint.Value;
          // The centre is raised by half the mounted height so the object's bottom sits on the hit
          // point.
          var surfaceYPlusObjHalf = surfPtVal + Vector3.up * mountedSize.y * 0.5f;
          var rotatedBounds = objBounds.WithPosition(surfaceYPlusObjHalf).Rotate(bestSurfaceRot);
          // Push bounds away from walls before corner scoring so both shape and placement get a gap
          var pushedBounds = room != null
              ? PlacementValidator.PushBoundsAwayFromWalls(room, rotatedBounds)
              : rotatedBounds;
          var pushedCenter = pushedBounds.center;
          // Corners are probed around the wall-pushed XZ position, at the height of the spherecast
          // hit.
          var flatCentroid = new Vector3(pushedCenter.x, surfPtVal.y, pushedCenter.z);

          // The footprint is shrunk to 75% here and halved inside, so a 0.4 by 0.2 footprint
          // probes half-extents of 0.15 and 0.075.
          var (cornerCenter, cornerScore) = ScoreCornerRaycasts(surface, cornerFootprint * 0.75f, cornerHeightTol, layerMask, flatCentroid);
          // When fewer than three corners agree, cornerScore is negative infinity, so the sum
          // stays negative infinity after finite additions and fails both comparisons against
          // bestAngleScore below.
          surfaceScore += cornerScore;
          var finalHorizontal = new Vector3(pushedCenter.x, cornerCenter.y, pushedCenter.z);
          // Final height comes from the averaged corner heights, not the spherecast hit.
          var finalPos = new Vector3(pushedCenter.x, cornerCenter.y + mountedSize.y * 0.5f, pushedCenter.z);
          var finalBounds = new Bounds(finalPos, mountedSize).Rotate(bestSurfaceRot);
          // The rotated footprint must fit within the mesh bounds on X and Z and must not overlap,
          // in XZ, any object already placed on this surface.
          if (finalBounds.size.x > surfaceMeshBounds.size.x
              || finalBounds.size.z > surfaceMeshBounds.size.z
              || HasSurfaceFootprintConflict(surface, finalBounds)) {
            continue;
          }

          // The object is moved here, so its own colliders, and the surface's, are filtered out of
          // the overlap results.
          obj.transform.SetPositionAndRotation(finalPos, bestSurfaceRot);
          // Check for existing objects on the surface
          var overlapCheck = Physics.OverlapBox(
              finalPos,
              objSize / 2,
              bestSurfaceRot
          ).Where(c => !c.HasParentOrSelf(obj.gameObject) && !c.HasParentOrSelf(surface.gameObject));
          var existing = overlapCheck.Any();

          if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
            ShapeDebugViewer.LogBounds(
                new Bounds(finalPos, mountedSize),
                existing ? Color.red : Color.green,
                existing ? "Invalid Collision" : $"Valid - Score: {surfaceScore:F1}",
                rotation: bestSurfaceRot
            );
            obj.gameObject.SetActive(true);
            await PlacementDebugState.WaitForDebugAdvanceAsync();
            obj.gameObject.SetActive(false);
          }

          if (!existing) {
            surfaceScore += TabletopPlacementRules.ScorePosition(finalHorizontal, surfaceBounds, surface.transform, pref);
            // A strictly higher score empties the list, and an equal-or-higher score is appended,
            // so only candidates tied at the exact best score remain; scores 3, 5, 5, 4 leave the
            // two 5s.
            if (surfaceScore > bestAngleScore) {
              bestAngleScore = surfaceScore;
              candidateScores.Clear();
            }
            if (surfaceScore >= bestAngleScore) {
              candidateScores.Add((finalHorizontal, surfaceScore));
            }
          }
        } // End of candidate position
        // These bonuses go only into the returned score, so they rank this surface against others
        // but never change which candidate is picked.
        if (surface.AIVisualObject?.ObjectType.TableTopPriority() == 1) {
          bestAngleScore += PlacementConstants.TableSurfaceBonus;
        }

        // Idealness: prefer surfaces that *should* have been visible (near player Y).
        var idealY = playerPos.HasValue ? (playerPos.Value.y - PlacementConstants.IdealSurfaceYOffset) : PlacementConstants.DefaultIdealSurfaceY;
        var heightDiffToIdeal = Mathf.Abs(surfaceBounds.max.y - idealY);
        // The bonus decays with distance from the ideal height: a surface 1 m off gets half of
        // IdealHeightBonus, and one exactly at the ideal gets all of it.
        var idealBonus = PlacementConstants.IdealHeightBonus / (1f + heightDiffToIdeal);
        bestAngleScore += idealBonus;

        // Too high (above eye level): subtract per meter above eye.
        var eyeY = playerPos.HasValue ? playerPos.Value.y : PlacementConstants.DefaultEyeLevel;
        var heightAboveEye = surfaceBounds.max.y - eyeY;
        // The penalty grows linearly with each metre the surface top sits above eye height and is
        // zero at or below it.
        var tooHighPenalty = heightAboveEye > 0f ? -heightAboveEye * PlacementConstants.TooHighPenaltyPerMeter : 0f;
        bestAngleScore += tooHighPenalty;
        // Pick a random candidate among those with the best score.
        if (!candidateScores.Any()) {
          return (false, Vector3.zero, Quaternion.identity, float.MinValue);
        }
        // Position comes from a random tied candidate, and the rotation is the single one shared
        // by every candidate.
        var pickedPos = RandomUtils.PickRandom(candidateScores, RoomPlacementRandom.Rng).pos;
        return (true, pickedPos, bestSurfaceRot, bestAngleScore);
      } finally {
        if (debug) {
          obj.gameObject.SetActive(true);
        }
      }
    }

    /// <summary>Scores corner raycasts; returns bottom-center (vertical-best) and score.</summary>
    static (Vector3 pos, float score) ScoreCornerRaycasts(PelnoRoObj surface, Vector3 objSize, float heightTolerance, int layerMask, Vector3 surfacePos) {
      var score = 0f;

      // All four XZ corner combinations in +X or -X, +Z or -Z
      var corners = EnumUtils.Entries<CornersXZ>().Select(c => c.ToVec3().Mult(objSize * 0.5f)).ToArray();

      var cornerHeights = new List<float>();
      for (var i = 0; i < 4; ++i) {
        var delta = 0f;
        var start = surfacePos + corners[i] + Vector3.up * 2f;
        // The 5 m ray starts 2 m above the probe point, so it reaches 3 m below it.
        var hit = Physics.Raycast(start, Vector3.down, out var hitInfo, 5f, layerMask);
        if (!hit) {
          score -= PlacementConstants.CornerMissPenalty; // Missed surface
          if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
            ShapeDebugViewer.LogRaycast(start, Vector3.down * 5f, null, Color.magenta, $"Delta: {delta} (miss)");
          }
        } else if (hitInfo.collider.gameObject != surface.gameObject && !hitInfo.collider.gameObject.HasParentOrSelf(surface.gameObject)) {
          score -= PlacementConstants.CornerMissPenalty; // Wrong surface
          if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
            ShapeDebugViewer.LogRaycast(start, Vector3.down * 5f, null, Color.magenta, $"Delta: {delta} (wrong surface)");
          }
        } else {
          if (Vector3.Dot(hitInfo.normal, Vector3.up) > PlacementConstants.MinNormalDotUp) {
            delta += PlacementConstants.CornerNormalWeight; // Good horizontal surface
            cornerHeights.Add(hitInfo.point.y);
          } else {
            delta -= PlacementConstants.CornerNormalWeight; // Bad surface angle
          }
          score += delta;
          if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
            ShapeDebugViewer.LogRaycast(start, Vector3.down * 5f, hit ? hitInfo : (RaycastHit?)null, Color.magenta, $"Delta: {delta}");
          }
        }
      }
      if (!cornerHeights.Any()) {
        score -= PlacementConstants.NoValidCornersPenalty; // Too risky, nowhere to place
      } else {
        score -= cornerHeights.Range() * PlacementConstants.CornerHeightRangeWeight; // Height variation penalty
      }

      var maxHeight = cornerHeights.Any() ? cornerHeights.Max() : surfacePos.y;
      // Only heights within the tolerance of the highest are kept: heights 1.00, 1.02, 0.85 and
      // 0.99 with tolerance 0.1 keep 1.02, 1.00 and 0.99, which average to about 1.003.
      var validHeights = cornerHeights.Where(h => (maxHeight - h) <= heightTolerance).ToList();
      // Fewer than three agreeing corners returns negative infinity, which keeps the caller from
      // ever recording the candidate.
      if (validHeights.Count < 3) {
        return (surfacePos, float.NegativeInfinity);
      }
      var avgHeight = validHeights.Average();
      var centroid = new Vector3(surfacePos.x, avgHeight, surfacePos.z);
      return (centroid, score);
    }

    /// <summary>
    /// Returns the hit point when the sphere lands on the surface itself. A normal above
    /// MinNormalDotUp scores HorizontalSurfaceWeight; a tilted one scores minus (1 − dot) times
    /// that weight, so a dot of 0.5 below the threshold gives −0.5 times the weight.
    /// </summary>
    static (Vector3? point, float score) GetSurfacePoint(PelnoRoObj surface, float sphereRadius, int layerMask, Vector3 rayStart) {
      var score = 0f;
      if (!Physics.SphereCast(
              rayStart,
              sphereRadius,
              Vector3.down,
              out var hitInfo,
              5f,
              layerMask
          )) {
        return (null, 0f);
      }
      if (debug && !PlacementDebugState.SkipRemainingDebugSteps) {
        ShapeDebugViewer.LogSphereCast(rayStart, Vector3.down * 5f, sphereRadius, new[] { hitInfo }, Color.cyan);
      }

      // A hit on anything outside the surface's own hierarchy, such as an object resting on it,
      // discards the candidate.
      if (hitInfo.collider.gameObject != surface.gameObject &&
          !hitInfo.collider.gameObject.HasParentOrSelf(surface.gameObject)) {
        return (null, 0f);
      }

      var normalDot = Vector3.Dot(hitInfo.normal, Vector3.up);
      if (normalDot > PlacementConstants.MinNormalDotUp) {
        score += PlacementConstants.HorizontalSurfaceWeight;
      } else {
        score -= (1f - normalDot) * PlacementConstants.HorizontalSurfaceWeight;
      }
      return (hitInfo.point, score);
    }

    static bool HasSurfaceFootprintConflict(PelnoRoObj surface, Bounds candidateBounds) {
      // Null entries and objects not yet marked Placed are ignored, and the overlap test compares
      // XZ only, so height differences never clear a conflict.
      var objectsOnSurface = surface.ObjectsOnSurface.Where(x => x != null && x.Placed);
      foreach (var x in objectsOnSurface) {
        if (WallObjectScooper.BoundsOverlapXZ(candidateBounds, x.gameObject.Bounds())) {
          return true;
        }
      }
      return false;
    }
  }
}

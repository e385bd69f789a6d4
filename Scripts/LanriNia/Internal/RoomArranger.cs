/*
 * Arranges a room's objects, either by reapplying each object's saved placement or by running the
 * rule-based placer, and then sets up the camera and the character. SetupRoom first hides objects
 * flagged as not placeable. It restores from cache only when no debug placer flag is set and every
 * object with an AIVisual has a valid saved placement. A restore then applies transforms, wall
 * post-placement, the NavMesh build, the collider reset and character snapping, in that order.
 * RoomGenTimer keeps a static stack of named timings: nested scopes form a tree, which is logged
 * when the outermost scope closes, and only while timing is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia.Internal.RuleBased;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal
{
	public static class RoomArranger
	{
		/// <summary>
		/// A property, so the debug flags are re-read on each use; either flag turns on placement
		/// logging.
		/// </summary>
		static bool logPlacement => GameConfig.Obj.DebugOpts.PlacementLogging || GameConfig.Obj.DebugOpts.FloorObjectPlacer;
		
		public static async UniTask<List<string>> SetupRoom(UnityRoom room, Vector3 roomSize, List<Texture2D> roomPics, bool useLast,AIGameDefinition game)
        {
            // Disposed when the method returns, after all awaits, so this root scope spans the
            // whole setup, and every nested scope below becomes its child.
            using var setupScope = RoomGenTimer.Scope("RoomArranger.SetupRoom");
            // Hide objects that are not meant to be placed in the room.
            foreach (var o in room.AllObjects.Where(o => o.AIVisualObject is { ShouldBePlacedInRoom: false }))
            {
                o.gameObject.SetActive(false);
            }

            List<string> placements;
            // Both checks run SavedPlacementsLookRestorable; if the restore returns false, the
            // else branch runs the placer.
            if (WillRestoreFromCache(room) && TryRestoreSavedPlacements(room))
            {
                if (logPlacement) LogRestoredPlacements(room);
                // Wall post-placement runs before the NavMesh build, and the build runs before
                // character snapping, because NavMesh.SamplePosition needs a built NavMesh.
                using (RoomGenTimer.Scope("RunWallPostPlacement (restore)"))
                    await RunWallPostPlacement(room);
                using (RoomGenTimer.Scope("NavMesh (restore)"))
                    DynamicNavMeshBuilder.Build(room);
                using (RoomGenTimer.Scope("SetAllCollidersNonConvex (restore)"))
                    RuleBasedObjectPlacer.SetAllCollidersNonConvex(room);
                SnapCharactersToNavMesh(room);
                // A restored room reports no placement strings; callers get an empty list, never
                // null.
                placements = new List<string>();
            }
            else
            {
                if (logPlacement)
                    Debug.Log("[Placement] Generating new placements" +
                              (DebugForcesNewPlacement() ? " (debug placer forced)" : " (no valid cache)"));
                placements = await RuleBasedObjectPlacer.PlaceObjects(room, roomSize).Track(description: nameof(RuleBasedObjectPlacer));
            }
            // Camera and character setup run on both paths, after objects have their final
            // positions.
            RoomArrangementUtils.SetupCamera(room, roomSize);
            RoomArrangementUtils.SetupCharacter(room);

            return placements;
        }

        /// <summary>
        /// True when placement will restore cached positions (no call to RuleBasedObjectPlacer).
        /// </summary>
        public static bool WillRestoreFromCache(UnityRoom room)
        {
            // The debug placer flags take precedence, so a valid cache is ignored whenever either
            // flag is on.
            return !DebugForcesNewPlacement() && SavedPlacementsLookRestorable(room);
        }

        static bool DebugForcesNewPlacement() =>
            GameConfig.Obj.DebugOpts.TabletopObjectPlacer || GameConfig.Obj.DebugOpts.FloorObjectPlacer;

        /// <summary>Every cached-eligible object has a valid SavedPlacement.</summary>
        static bool SavedPlacementsLookRestorable(UnityRoom room)
        {
            // Only objects with an AIVisual count; an empty set returns false, so such a room
            // always goes to the placer.
            var objs = room.AllObjects.Where(o => o.AIVisual != null).ToList();
            return objs.Count > 0 && objs.All(o =>
            {
                var p = o.AIVisual.GetPlacement(o.Index);
                return p != null && p.IsValid;
            });
        }

        /// <summary>Places objects at their cached positions. Returns false to trigger a solver replay.</summary>
        static bool TryRestoreSavedPlacements(UnityRoom room)
        {
            // Checked again so a call that skips WillRestoreFromCache still never applies a
            // partial or invalid cache.
            if (!SavedPlacementsLookRestorable(room)) return false;

            foreach (var obj in room.AllObjects.Where(o => o.AIVisual != null).ToList())
            {
                var saved = obj.AIVisual.GetPlacement(obj.Index);
                saved.Apply(obj.transform);
                 // An object without an AIVisualObject depends only on WasPlaced; otherwise
                 // ShouldBePlacedInRoom must also be true, which keeps objects hidden at the start
                 // of SetupRoom inactive.
                 var placed = saved.WasPlaced && (obj.AIVisualObject == null || obj.AIVisualObject.ShouldBePlacedInRoom);
                
                obj.Placed = placed;
                obj.PlacedOnWallIndex = saved.WallIdx;
                obj.PlacedOnCeiling = saved.OnCeiling;
                obj.gameObject.SetActive(placed);
                // Pillars are refit to the room's height (room.Dimensions.y) after their saved
                // transform is applied.
                if (placed && obj.AIVisualObject is { ObjectType: ObjectType.Pillar })
                    PillarFitter.FitToRoomHeight(obj, room.Dimensions.y);
                
                // A WallIdx of zero or more marks a wall-mounted object; LogRestoredPlacements and
                // RunWallPostPlacement use the same test.
                if (saved.WallIdx >= 0)
                {
                    var fade = obj.GetComponentInChildren<ObjectFade>();
                    var wallGO = room.GetWallObject(saved.WallIdx);
                    if (fade != null && wallGO != null) fade.SetAttachedWall(wallGO);
                    // Colliders on wall objects are made convex here; SetupRoom calls
                    // SetAllCollidersNonConvex later, after the NavMesh build.
                    foreach (var mc in obj.GetComponentsInChildren<MeshCollider>())
                        mc.convex = true;
                    // Extend the click-collider depth once the room is initialized.
                    if (obj.AIVisualObject != null && !obj.AIVisualObject.ObjectMounting.IsAgainstWall())
                    {
                        // Deferred until the room is initialized; the Unity null check skips
                        // objects destroyed by then, and the depth is computed when the callback
                        // runs.
                        RoomManager.RoomInitialized.RunOnceWhenInitializedThenRemove(() =>
                        {
                            if (obj)
                            {
                                UnityUtils.ExtendColliderDepth(obj.gameObject, 
                                    WallMountedObjectPlacer.ClickColliderDepth(room, obj));
                            }
                        });
                    }
                }
            }

            // The transforms were written directly, so they are synced to physics before wall
            // post-placement and the NavMesh build query the scene.
            Physics.SyncTransforms();
            return true;
        }

        static void LogRestoredPlacements(UnityRoom room)
        {
            var restored = room.AllObjects
                .Where(o => o.AIVisual != null && o.Placed)
                .ToList();
            // Objects with an AIVisual that ended up unplaced (inactive) are counted as hidden.
            var hidden = room.AllObjects.Count(o => o.AIVisual != null && !o.Placed);
            string ListObjects() => string.Join("\n", restored.Select(o =>
            {
                var p = o.transform.position;
                var rotY = o.transform.rotation.eulerAngles.y;
                var wall = o.PlacedOnWallIndex >= 0 ? $" wall {o.PlacedOnWallIndex}" : "";
                // Only x and z are printed, e.g. "  Lamp at (1.2, -3.0) rot 90° wall 2"; the wall
                // suffix is omitted when PlacedOnWallIndex is negative.
                return $"  {o.Name} at ({p.x:F1}, {p.z:F1}) rot {rotY:F0}°{wall}";
            }));
            Debug.Log($"[Placement] Restored {restored.Count} cached placements ({hidden} hidden):\n{ListObjects()}");
        }

        /// <summary>Characters have their own NavMesh-aware movement; snap visible ones onto walkable ground.</summary>
        static void SnapCharactersToNavMesh(UnityRoom room)
        {
            // Inactive characters are skipped, so hidden characters keep their restored position.
            foreach (var c in room.AllObjects.Where(o => o.IsCharacter && o.gameObject.activeInHierarchy))
            {
                // Searches within 10 units; if no NavMesh point is found, the character stays
                // where it was.
                if (UnityEngine.AI.NavMesh.SamplePosition(c.transform.position, out var hit, 10f, UnityEngine.AI.NavMesh.AllAreas))
                    c.transform.position = hit.position;
            }
        }

        // Runs wall post-placement for every placed wall object after a restore, then syncs transforms.
        static async UniTask RunWallPostPlacement(UnityRoom room)
        {
            var wallObjects = room.AllObjects
                .Where(o => o.Placed && o.PlacedOnWallIndex >= 0 && o.AIVisualObject != null)
                .ToList();
            // Awaited one at a time, so each wall object is processed after the previous one
            // finishes.
            foreach (var o in wallObjects)
                await WallMountedObjectPlacer.PostPlacement(room, o);
            // Syncs only when at least one wall object may have moved.
            if (wallObjects.Count > 0) Physics.SyncTransforms();
        }
    }

    public static class RoomGenTimer
    {
        public static bool Enabled => GameConfig.Obj.DebugOpts.RoomGenTiming;

        /// <summary>
        /// Scope entries use Watch for their time; Record leaves never start Watch and keep their
        /// time in SelfMs, and Count tracks how many records were merged into one leaf.
        /// </summary>
        private class Entry
        {
            public string Name;
            public double SelfMs;
            public System.Diagnostics.Stopwatch Watch = new();
            public List<Entry> Children = new();
            public int Count = 1;
        }

        static void DbgLog(string msg)
        {
            if (Enabled) Debug.Log("<color=#ADD8E6>[RoomGenTiming]</color> " + msg);
        }

        /// <summary>
        /// Shared by all callers, so open scopes must close in reverse order of opening.
        /// </summary>
        static readonly Stack<Entry> stack = new Stack<Entry>();
        static Entry root;

        public static void BeginScope(string name)
        {
            if (!Enabled) return;
            var entry = new Entry { Name = name };
            entry.Watch.Start();
            // A scope opened on an empty stack becomes the new root; any other scope attaches to
            // the current top.
            if (stack.Count == 0) root = entry;
            else stack.Peek().Children.Add(entry);
            stack.Push(entry);
        }

        public static void EndScope()
        {
            // Ignores extra EndScope calls once the stack is empty.
            if (!Enabled || stack.Count == 0) return;
            var entry = stack.Pop();
            entry.Watch.Stop();
            // Closing the outermost scope logs the whole tree and clears the root.
            if (stack.Count == 0)
            {
                LogTree(entry);
                root = null;
            }
        }

        class ScopeHandle : System.IDisposable
        {
            /// <summary>
            /// One shared handle: disposing it ends whichever scope is on top, not a particular
            /// named one.
            /// </summary>
            public static readonly ScopeHandle Instance = new ScopeHandle();
            public void Dispose() => EndScope();
        }

        class NoOp : System.IDisposable
        {
            public static readonly NoOp Instance = new NoOp();
            public void Dispose() { }
        }

        /// <summary>using(RoomGenTimer.Scope("X")) { ... } — does nothing when timing is off.</summary>
        public static System.IDisposable Scope(string name)
        {
            // When timing is off, the no-op handle keeps the using pattern valid without touching
            // the stack.
            if (!Enabled) return NoOp.Instance;
            BeginScope(name);
            return ScopeHandle.Instance;
        }

        /// <summary>Adds a leaf timing record — attaches to the current scope; no-op outside any scope.</summary>
        public static void Record(string name, double milliseconds)
        {
            // Records made outside any scope are dropped.
            if (!Enabled || stack.Count == 0) return;
            var parent = stack.Peek();
            // Merge with an existing identical leaf so loops don't balloon the tree
            foreach (var c in parent.Children)
            {
                // Same-name records merge: recording "raycast" with 1.5 ms twice gives SelfMs 3.0
                // and Count 2, printed as "raycast: 3.0 ms ×2".
                if (c.Name == name) { c.SelfMs += milliseconds; c.Count++; return; }
            }
            parent.Children.Add(new Entry { Name = name, SelfMs = milliseconds });
        }

        static void LogTree(Entry rootEntry)
        {
            var sb = new System.Text.StringBuilder();
            AppendEntry(sb, rootEntry, 0);
            DbgLog(sb.ToString().TrimEnd());
        }

        static void AppendEntry(System.Text.StringBuilder sb, Entry entry, int depth)
        {
            // Leaves never start their stopwatch (zero ticks), so they fall back to SelfMs.
            double ms = entry.Watch.IsRunning || entry.Watch.ElapsedTicks > 0
                ? entry.Watch.Elapsed.TotalMilliseconds
                : entry.SelfMs;
            var countStr = entry.Count > 1 ? $" ×{entry.Count}" : "";
            // Indents two spaces per depth level, so children appear under their parent.
            sb.Append(' ', depth * 2);
            sb.AppendLine($"{entry.Name}: {ms:F1} ms{countStr}");
            foreach (var c in entry.Children) AppendEntry(sb, c, depth + 1);
        }
    }
}

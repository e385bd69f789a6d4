/*
 * Tests room building and the rule-based object placer. One test builds a room end to end from a
 * game generated against the backend; the others make a fresh room from the RoomTemplate prefab
 * and fill it with cube objects and characters made by Thing and Character. Each room test calls
 * Setup before InitializeFromPolygon, runs the async placer through OnLoop and then reads
 * positions, bounds and wall indices back from room.AllObjects. Rooms, NavMesh data, the
 * RoomManager singleton and AIGameDefinition.CurrentGame are shared between tests, so each test
 * removes its room in finally and NewRoom clears what earlier tests left behind.
 */
using System.Collections.Generic;
using System.Linq;
using AILib;
using Backend;
using LanriNia;
using LanriNia.Internal.RuleBased;
using LanriNia.Internal.RuleBased.TabletopPlacement;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static LanriNia.Internal.RuleBased.TabletopPlacementRules;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class RoomBuildTests
    {
        [Fact]
        public void RoomIsBuiltFromAGeneratedGame()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GeneratorTests).TypeHandle); // its services set-up comes before this test's data folder
            var host = StartBackend();
            // Installs the host services after the backend host has started.
            HostServicesInstaller.Install();
            try
            {
                PelnoRo.CoreServices.UI = null; // no player answers the generation cost confirmations
                List<GameObject> objects = null;
                // OnLoop hands back the value returned by the async work, which here is the built
                // room. The second argument bounds how long the work may run.
                var room = OnLoop(async () =>
                {
                    await GeneratorTests.SignInAndSetUpSwitchboard();
                    SceneLoader.CreateRoots(new[] { GameScene.Builders() });
                    // Creates the RoomManager root only when none exists, so a second run reuses
                    // the one already there.
                    if (Singleton<RoomManager>.Obj == null) SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(RoomManager)) });
                    (_, objects, var built) = await GenerateGameAndRoom();
                    return built;
                }, 300);

                Assert.NotEmpty(objects);
                // Every generated object must end up as a PelnoRoObj listed in the room.
                Assert.All(objects, o => Assert.Contains(o.GetComponent<PelnoRoObj>(), room.AllObjects));
                // Expects one wall for each floor polygon vertex, since a closed polygon with n
                // vertices has n edges.
                Assert.Equal(room.GetFloorPolygon().Length, room.Walls.Count);
                var floor = room.GetWorldFloorPolygonXZ();
                // Only placed, active floor objects are checked here. Wall-hung objects and
                // characters are left out and are checked separately below.
                foreach (var o in room.AllObjects.Where(o => o.Placed && o.PlacedOnWallIndex < 0 && !o.IsCharacter && o.gameObject.activeInHierarchy))
                    Assert.True(GeometryUtils.PointInPolygon(new Vector2(o.transform.position.x, o.transform.position.z), floor), o.Name + " is outside the floor");
                foreach (var o in room.AllObjects.Where(o => o.Placed && o.PlacedOnWallIndex >= 0))
                {
                    var w = room.Walls[o.PlacedOnWallIndex];
                    // A wall object may sit away from its wall segment by up to its bounds'
                    // half-diagonal plus 1 cm. A 1 × 0.8 × 0.05 painting, for example, is allowed
                    // about 0.64 m.
                    Assert.True(GeometryUtils.DistanceToPolygonEdge(new Vector2(o.transform.position.x, o.transform.position.z), new[] { w.Start, w.End }) <= o.gameObject.Bounds().extents.magnitude + 0.01f, o.Name + " is off its wall");
                }
                // Only characters that start in the room and have a visual character must be
                // placed.
                Assert.All(room.AllObjects.Where(o => o.AIStoryCharacter is { StartsInRoom: true } && o.AIVisualCharacter != null), c => Assert.True(c.Placed, c.Name + " has no place"));
                // The room is destroyed only when all assertions pass, while the backend host is
                // stopped in every case.
                Object.DestroyImmediate(room.gameObject);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void PlacersPutObjectsAndCharactersInsideTheFloorApart()
        {
            var room = NewRoom();
            try
            {
                // The books name the cabinet as their parent surface, and each character names an
                // object to stand near.
                var objs = new List<GameObject>
                {
                    Thing("cabinet", ObjectType.Cabinet, ObjectMounting.Floor, new Vector3(1.2f, 0.9f, 0.6f)),
                    Thing("bed", ObjectType.Bed, ObjectMounting.Floor, new Vector3(1.4f, 0.6f, 2f)),
                    Thing("painting", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(1f, 0.8f, 0.05f)),
                    Thing("books", ObjectType.Books, ObjectMounting.OnSurface, new Vector3(0.3f, 0.2f, 0.2f), "cabinet"),
                    Character("ada", "bed"), Character("bram", "cabinet"),
                };
                room.Setup(objs);
                // Hexagon(8, 6) has the same 48 m² floor as an 8 × 6 rectangle, as
                // RoomShapesKeepTheRequestedFloorArea checks, and the walls are 3 m high.
                room.InitializeFromPolygon(RoomShapes.Hexagon(8, 6), 3f);
                // The lambda returns 0 only because OnLoop expects a value.
                OnLoop(async () => { await LanriNia.Internal.RuleBased.RuleBasedObjectPlacer.PlaceObjects(room, room.Dimensions); return 0; }, 60);

                var all = room.AllObjects.ToDictionary(o => o.Name);
                Assert.All(all.Values, o => Assert.True(o.Placed && o.gameObject.activeInHierarchy, o.Name + " is not placed"));
                var standing = new[] { "cabinet", "bed" }.Select(n => all[n].gameObject.Bounds()).ToList();
                // Shrinking the bounds by 5 cm lets furniture that stands flush against a wall
                // still count as inside.
                Assert.All(standing, b => Assert.True(room.IsBoundsInsideRoomBoundary(b.Shrink(0.05f))));
                // A 1 cm shrink keeps faces that only touch from counting as an overlap.
                Assert.False(standing[0].Shrink(0.01f).Intersects(standing[1].Shrink(0.01f)));

                var wall = room.Walls[all["painting"].PlacedOnWallIndex];
                var p = all["painting"].transform.position;
                // The painting's position must lie within 10 cm of its own wall's segment.
                Assert.True(GeometryUtils.DistanceToPolygonEdge(new Vector2(p.x, p.z), new[] { wall.Start, wall.End }) < 0.1f);

                Bounds books = all["books"].gameObject.Bounds(), cabinet = standing[0];
                Assert.Contains(all["books"], all["cabinet"].ObjectsOnSurface);
                // The bottom of the books must meet the top of the cabinet to two decimal places.
                Assert.Equal(cabinet.max.y, books.min.y, 2);
                // Moving the books' centre down to the cabinet's mid-height and testing
                // containment shows that the books rest over the cabinet's footprint rather than
                // beside it.
                Assert.True(cabinet.Contains(new Vector3(books.center.x, cabinet.center.y, books.center.z)));

                var feet = new[] { "ada", "bram" }.Select(n => all[n].transform.position).ToList();
                // Each character's feet must be on the floor and within 5 cm of the NavMesh.
                Assert.All(feet, f => Assert.True(room.IsPointInsideFloor(f) && NavMesh.SamplePosition(f, out var hit, 0.05f, NavMesh.AllAreas)));
                // The two characters must stand at least 0.5 m apart.
                Assert.True(Vector3.Distance(feet[0], feet[1]) >= 0.5f);
            }
            finally { Object.DestroyImmediate(room.gameObject); }
        }

        [Fact]
        public void PlacementKeepsAWalkwayTheCeilingAboveTheTallestAndDropsWhatCannotFit()
        {
            var room = NewRoom();
            try
            {
                // The wardrobe is 2.9 m tall against a 3 m ceiling and 2.7 m deep in a 3 m deep
                // room. The mural is 9 m wide, wider than any wall of an 8 m room, and the
                // character does not start in the room.
                room.Setup(new List<GameObject>
                {
                    Thing("wardrobe", ObjectType.Bookcase, ObjectMounting.Floor, new Vector3(1f, 2.9f, 2.7f)),
                    Thing("chandelier", ObjectType.CeilingLight, ObjectMounting.Ceiling, new Vector3(0.6f, 0.5f, 0.6f)),
                    Thing("mural", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(9f, 1f, 0.05f)),
                    Character("cora", "wardrobe", startsInRoom: false),
                });
                room.InitializeFromPolygon(RoomShapes.Rectangle(8, 3), 3f);
                OnLoop(async () => { await LanriNia.Internal.RuleBased.RuleBasedObjectPlacer.PlaceObjects(room, room.Dimensions); return 0; }, 60);

                var all = room.AllObjects.ToDictionary(o => o.Name);
                // The wardrobe must be placed more than 1 m from the room's middle at x = 4, which
                // keeps the centre free.
                Assert.True(all["wardrobe"].Placed && Mathf.Abs(all["wardrobe"].transform.position.x - 4f) > 1f);
                // The NavMesh must form a single connected region, so the free floor stays
                // walkable end to end.
                Assert.Equal(1, Utils.NavMeshUtil.GetDisconnectedRegionCount());
                // The ceiling rises from the 3 m given to InitializeFromPolygon to 3.2 m, which is
                // 0.3 m above the 2.9 m wardrobe.
                Assert.Equal(3.2f, room.Dimensions.y, 3);
                // Every wall takes on the raised height as well, not just the room's dimensions.
                Assert.All(room.Walls, w => Assert.Equal(3.2f, w.Height, 3));
                // The chandelier's top must touch the raised ceiling.
                Assert.Equal(room.Dimensions.y, all["chandelier"].gameObject.Bounds().max.y, 2);
                // The mural that cannot fit and the character that starts outside the room must
                // both be left unplaced and inactive.
                Assert.All(new[] { "mural", "cora" }, n => Assert.False(all[n].Placed || all[n].gameObject.activeSelf, n));
            }
            finally { Object.DestroyImmediate(room.gameObject); }
        }

        [Fact]
        public void AReloadedRoomTakesItsSavedPlacementsBack()
        {
            var room = NewRoom();
            try
            {
                room.Setup(new List<GameObject>
                {
                    Thing("bed", ObjectType.Bed, ObjectMounting.Floor, new Vector3(1.4f, 0.6f, 2f)),
                    Thing("painting", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(1f, 0.8f, 0.05f)),
                    Character("ada", "bed"),
                });
                room.InitializeFromPolygon(RoomShapes.Rectangle(8, 6), 3f);
                OnLoop(async () => { await LanriNia.Internal.RuleBased.RuleBasedObjectPlacer.PlaceObjects(room, room.Dimensions); return 0; }, 60);
                // Records each object's position, rotation and wall index, keyed by the object
                // itself, so they can be compared after the reload.
                var placed = room.AllObjects.ToDictionary(o => o, o => (o.transform.position, o.transform.rotation, o.PlacedOnWallIndex));
                foreach (var o in room.AllObjects)
                {
                    // Stores each object's placement through its visual, then moves the object far
                    // away to (40, 0, 40). The later position check can only pass if the restore
                    // actually moves objects back.
                    o.AIVisual.SavePlacement(o.Index, o.transform, o.GetComponentInChildren<MeshRenderer>()?.transform, o.Placed, o.PlacedOnWallIndex, o.PlacedOnCeiling);
                    o.transform.position = new Vector3(40, 0, 40);
                }

                // With placements saved, the arranger must report that it will restore from its
                // cache.
                Assert.True(LanriNia.Internal.RoomArranger.WillRestoreFromCache(room));
                OnLoop(async () => await LanriNia.Internal.RoomArranger.SetupRoom(room, room.Dimensions, new List<Texture2D>(), true, null), 60);
                Assert.All(placed, kv =>
                {
                    // Positions must come back within 1 cm and wall indices must match exactly;
                    // the recorded rotation is not compared.
                    Assert.True(Vector3.Distance(kv.Value.position, kv.Key.transform.position) < 0.01f, kv.Key.Name + " moved");
                    Assert.Equal(kv.Value.PlacedOnWallIndex, kv.Key.PlacedOnWallIndex);
                });
            }
            finally { Object.DestroyImmediate(room.gameObject); }
        }

        [Fact]
        public void WallObjectsHangByKindAndSpreadOverTheWalls()
        {
            var room = NewRoom();
            try
            {
                room.Setup(new List<GameObject>
                {
                    Thing("door", ObjectType.Door, ObjectMounting.OnWall, new Vector3(1f, 2.1f, 0.1f)),
                    Thing("window", ObjectType.Window, ObjectMounting.OnWall, new Vector3(1.2f, 1f, 0.1f)),
                    Thing("map", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(1f, 0.8f, 0.05f)),
                    Thing("portrait", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(1f, 0.8f, 0.05f)),
                    Thing("chart", ObjectType.WallPainting, ObjectMounting.OnWall, new Vector3(1f, 0.8f, 0.05f)),
                });
                // A long, narrow 16 × 2.5 m room with 3 m walls.
                room.InitializeFromPolygon(RoomShapes.Rectangle(16, 2.5f), 3f);
                OnLoop(async () => { await LanriNia.Internal.RuleBased.RuleBasedObjectPlacer.PlaceObjects(room, room.Dimensions); return 0; }, 60);

                var all = room.AllObjects.ToDictionary(o => o.Name);
                // The door stands on the floor, the window's centre is at 1.5 m and a painting's
                // centre is at 1.6 m, all to two decimal places.
                Assert.Equal(0f, all["door"].gameObject.Bounds().min.y, 2);
                Assert.Equal(1.5f, all["window"].gameObject.Bounds().center.y, 2);
                Assert.Equal(1.6f, all["map"].gameObject.Bounds().center.y, 2);
                // The three paintings must each hang on a different wall.
                Assert.Equal(3, new[] { "map", "portrait", "chart" }.Select(n => all[n].PlacedOnWallIndex).Distinct().Count());
            }
            finally { Object.DestroyImmediate(room.gameObject); }
        }

        [Fact]
        public void ALightTakesASurfaceWithoutOneAndAStoryObjectNoSurfaceHoldsGoesToTheFloor()
        {
            var room = NewRoom();
            // CurrentGame is shared state, so the previous game is kept and put back in finally.
            var previous = AIGameDefinition.CurrentGame;
            var game = AIGameDefinition.CreateNew();
            // Marks the chest as story-relevant so that it is placed even though it does not fit
            // on a surface.
            game.StoryRelevantObjects.Add("chest");
            AIGameDefinition.SetCurrentGame(game);
            try
            {
                // The chest's 1.4 × 1.4 footprint is larger than the cabinet's 2 × 1 top and the
                // dresser's 1.2 × 0.6 top. Both lights ask for the cabinet.
                room.Setup(new List<GameObject>
                {
                    Thing("cabinet", ObjectType.Cabinet, ObjectMounting.Floor, new Vector3(2f, 0.9f, 1f)),
                    Thing("dresser", ObjectType.Dresser, ObjectMounting.Floor, new Vector3(1.2f, 0.9f, 0.6f)),
                    Thing("lamp", ObjectType.TallTorch, ObjectMounting.OnSurface, new Vector3(0.2f, 0.4f, 0.2f), "cabinet"),
                    Thing("candle", ObjectType.TallTorch, ObjectMounting.OnSurface, new Vector3(0.2f, 0.4f, 0.2f), "cabinet"),
                    Thing("chest", ObjectType.Static, ObjectMounting.OnSurface, new Vector3(1.4f, 0.4f, 1.4f), "cabinet"),
                });
                room.InitializeFromPolygon(RoomShapes.Rectangle(8, 6), 3f);
                OnLoop(async () => { await LanriNia.Internal.RuleBased.RuleBasedObjectPlacer.PlaceObjects(room, room.Dimensions); return 0; }, 60);

                var all = room.AllObjects.ToDictionary(o => o.Name);
                // Each of the cabinet and the dresser must end up holding exactly one light, so
                // one of the two lights has to move to the dresser.
                Assert.All(new[] { "cabinet", "dresser" }, n => Assert.Single(all[n].ObjectsOnSurface, o => o.AIVisualObject.ObjectType.IsLight()));
                var chest = all["chest"];
                // The chest must be placed with FloorCentered mounting and with its parent surface
                // cleared.
                Assert.True(chest.Placed && chest.AIVisualObject.ObjectMounting == ObjectMounting.FloorCentered && chest.AIVisualObject.ParentObject == null);
                // The chest's bottom must rest on the floor at y = 0.
                Assert.Equal(0f, chest.gameObject.Bounds().min.y, 2);
                Assert.True(room.IsBoundsInsideRoomBoundary(chest.gameObject.Bounds().Shrink(0.05f)));
            }
            finally { Object.DestroyImmediate(room.gameObject); AIGameDefinition.SetCurrentGame(previous); }
        }

        /// <summary>A fresh room: rooms and NavMeshes left by earlier tests would stand in its floor and walkable area.</summary>
        static UnityRoom NewRoom()
        {
            foreach (var old in Object.FindObjectsByType<UnityRoom>(FindObjectsSortMode.None)) Object.DestroyImmediate(old.gameObject);
            // Clears all NavMesh data, so navigation checks see only the new room's walkable area.
            NavMesh.RemoveAllNavMeshData();
            if (Singleton<RoomManager>.Obj == null) SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(RoomManager)) });
            // Instantiates a fresh room from the RoomTemplate prefab and returns its UnityRoom
            // component.
            return Object.Instantiate(Resources.Load<GameObject>("Prefabs/RoomTemplate")).GetComponent<UnityRoom>();
        }

        /// <summary>
        /// Builds a test object from the BaseObject prefab with a cube mesh scaled to the given
        /// size. Its visual carries the type, the mounting, the parent surface named by on and the
        /// same size, with a count in the room of 1.
        /// </summary>
        static GameObject Thing(string name, ObjectType type, ObjectMounting mounting, Vector3 size, string on = null)
        {
            var root = Object.Instantiate(Resources.Load<GameObject>("Prefabs/BaseObject"));
            root.name = name;
            var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the box collider at once rather than at the end of the
            // frame, before the mesh collider is added.
            Object.DestroyImmediate(mesh.GetComponent<BoxCollider>());
            mesh.AddComponent<MeshCollider>().sharedMesh = mesh.GetComponent<MeshFilter>().sharedMesh;
            mesh.transform.SetParent(root.transform, false);
            // The primitive cube is 1 m on each side, so its scale equals the object's size in
            // metres.
            mesh.transform.localScale = size;
            var obj = root.GetComponent<PelnoRoObj>();
            obj.AIVisual = new AIVisualObject { Name = name, ObjectType = type, ObjectMounting = mounting, ParentObject = on, CountInRoom = 1, ImmediatelyAvailable = true, SizeX = size.x, SizeY = size.y, SizeZ = size.z };
            obj.AIStory = new AIStoryObject { Name = name };
            return root;
        }

        /// <summary>
        /// Builds a character with no mesh, only a CharacterController and a NavMeshAgent. Its
        /// visual names the object to stand near, and its story says whether it starts in the room.
        /// </summary>
        static GameObject Character(string name, string near, bool startsInRoom = true)
        {
            var root = Object.Instantiate(Resources.Load<GameObject>("Prefabs/BaseObject"));
            root.name = name;
            root.AddComponent<CharacterController>();
            root.AddComponent<NavMeshAgent>();
            var obj = root.GetComponent<PelnoRoObj>();
            obj.AIVisual = new AIVisualCharacter { Name = name, StandingNearObject = near };
            obj.AIStory = new AIStoryCharacterNPC { Name = name, StartsInRoom = startsInRoom };
            return root;
        }

        [Fact]
        public void AnAnswerNamingAMeshPathLeavesTheVisualToBeGenerated()
        {
            // The answer names a mesh path, but the deserialised visual keeps its name while its
            // MeshPath comes back null.
            var visual = Utils.JsonUtils.DeserializeFromAI<AIVisualObject>("{\"Name\":\"lamp\",\"MeshPath\":\"Brass lamp\",\"Description\":\"A brass lamp\"}");
            Assert.Equal("lamp", visual.Name);
            Assert.Null(visual.MeshPath);
        }

        [Fact]
        public void GeneratedWallTextureTilesEachWallByItsLength()
        {
            var room = NewRoom();
            room.InitializeFromPolygon(RoomShapes.LShape(8, 6), 3f);
            // Uses a 4 × 4 image with one tile per 2 m.
            var wallTex = new LanriNia.Internal.WallTextureResult { BaseColor = new PelnoRo.ImageData(4, 4), MetersPerTile = 2f };
            room.ApplyWallTextures(wallTex, null, null, null);
            room.WallTexturePending();
            Assert.All(room.Walls, w =>
            {
                var mat = w.WallObject.GetComponent<Renderer>().material;
                Assert.NotNull(mat.mainTexture);
                // The horizontal repeat is the wall length over 2 m per tile, so a 6 m wall
                // repeats 3 times. The vertical repeat is the 3 m height over 2, which gives 1.5.
                Assert.Equal(w.Length / 2f, mat.mainTextureScale.x, 3);
                Assert.Equal(1.5f, mat.mainTextureScale.y, 3);
            });
        }

        [Fact]
        public void TabletopLampGoesToTheSurfacesBackCorner()
        {
            // A light on a surface prefers a corner, while the same light on the floor prefers the
            // centre.
            var lamp = GetPreference(ObjectType.TallTorch, ObjectMounting.OnSurface);
            Assert.Equal(SurfacePosition.Corner, lamp.PreferredPosition);
            Assert.Equal(SurfacePosition.Center, GetPreference(ObjectType.TallTorch, ObjectMounting.Floor).PreferredPosition);

            var table = new GameObject("table");
            // The top is 2 m wide in x and 1 m deep in z at a height of 0.8 m. The table's
            // transform sits at the origin, so the test points at (0.9, ±0.45) lie just inside two
            // of its corners.
            var top = new Bounds(new Vector3(0, 0.8f, 0), new Vector3(2, 0.1f, 1));
            float center = ScorePosition(top.center, top, table.transform, lamp);
            float backCorner = ScorePosition(new Vector3(0.9f, 0.8f, 0.45f), top, table.transform, lamp);
            float frontCorner = ScorePosition(new Vector3(0.9f, 0.8f, -0.45f), top, table.transform, lamp);
            // The corner at +z must score higher than the one at −z, and both must score higher
            // than the centre.
            Assert.True(backCorner > frontCorner && frontCorner > center);
        }

        [Fact]
        public void TallObjectLaidOnASurfaceLiesOnItsSide()
        {
            // A 0.5 m tall item laid on a surface swaps its y and z sizes, and its rotation turns
            // the up axis horizontal.
            var (rot, size) = MountingCorrection.Get(new Vector3(0.1f, 0.5f, 0.2f), ObjectMounting.OnSurface);
            Assert.Equal(0.2f, size.y, 3);
            Assert.Equal(0.5f, size.z, 3);
            Assert.Equal(0f, (rot * Vector3.up).y, 3);
            // Upright surface mounting leaves the size unchanged.
            Assert.Equal(new Vector3(0.1f, 0.5f, 0.2f), MountingCorrection.Get(new Vector3(0.1f, 0.5f, 0.2f), ObjectMounting.OnSurfaceUpright).effectiveSize);
        }

        [Fact]
        public void ARoomOfFewSmallObjectsKeepsItsSidesBetweenSevenAndFourteenMetres()
        {
            var room = NewRoom();
            try
            {
                var objs = new List<GameObject> { Thing("cabinet", ObjectType.Cabinet, ObjectMounting.Floor, new Vector3(1.2f, 0.9f, 0.6f)) };
                room.Setup(objs);
                var game = AIGameDefinition.CreateNew();
                (game.RoomDescription.ApproximateRoomWidth, game.RoomDescription.ApproximateRoomDepth, game.RoomDescription.ApproximateRoomHeight) = (10f, 20f, 3.5f);
                OnLoop(async () => { await LanriNia.Internal.RoomSizer.CalculateAndApplyRoomDimensions(room, objs, new List<Texture2D>(), false, game); return 0; }, 60);

                // With only one small cabinet to hold, both requested sides come out as 7 m, and
                // the result is written back into the game's RoomDescription.
                Assert.Equal(7f, game.RoomDescription.ApproximateRoomWidth, 3);
                Assert.Equal(7f, game.RoomDescription.ApproximateRoomDepth, 3);
                Assert.True(room.Dimensions.x >= 7f - 1e-3f && room.Dimensions.z >= 7f - 1e-3f, room.Dimensions.ToString());
            }
            finally { Object.DestroyImmediate(room.gameObject); }
        }

        [Fact]
        public void RoomShapesKeepTheRequestedFloorArea()
        {
            // Each shape built from 8 and 6 must keep the rectangle's 48 m² floor area, to one
            // decimal place.
            foreach (var shape in new[] { RoomShapes.LShape(8, 6), RoomShapes.TShape(8, 6), RoomShapes.Cross(8, 6), RoomShapes.Hexagon(8, 6), RoomShapes.CornerColumns(8, 6) })
                Assert.Equal(48f, GeometryUtils.Area(shape), 1);
        }

        [Fact]
        public void PlacedFootprintIsCutOutOfTheFreeFloor()
        {
            var room = new Bounds(new Vector3(4, 1, 3), new Vector3(8, 2, 6));
            var sections = Sections.FromSplit(room, Axis.X, 2, 1f);
            // The sofa covers x 1..3 and z 2.5..3.5 of the 8 × 6 m room.
            var sofa = new Bounds(new Vector3(2, 0.5f, 3), new Vector3(2, 1, 1));
            sections.SubtractAndCreateOverlappingXZ(sofa, 0.5f);

            var free = sections.Where(s => !s.IsFullRoom).ToList();
            Assert.NotEmpty(free);
            // No free section may overlap the sofa's XZ footprint by more than 1e-3.
            Assert.All(free, s => Assert.False(s.Bounds.min.x < sofa.max.x - 1e-3f && s.Bounds.max.x > sofa.min.x + 1e-3f
                && s.Bounds.min.z < sofa.max.z - 1e-3f && s.Bounds.max.z > sofa.min.z + 1e-3f));
            // The right half of the room is 4 × 6 = 24 m², so a free section centred past x = 4
            // with more than 23 m² shows that the half away from the sofa stays almost whole.
            Assert.Contains(free, s => s.Bounds.center.x > 4f && s.Area() > 23f);
        }
    }
}

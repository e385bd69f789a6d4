/*
 * Builds a room from a floor polygon given in room-local XZ metres. Rebuild makes one wall per
 * polygon edge, plus a reversed facade entry on the same wall object. It also meshes the floor and
 * ceiling from the same convex-decomposed polygon and fits the floor's NavMeshSurface to the
 * polygon's bounding box. AdjustWalls and InitializeFromPolygon replace the polygon and rebuild;
 * Setup rebuilds only when no walls exist yet, then parents and indexes the generated objects. The
 * geometry queries add the room's world position to the local polygon and ignore its rotation and
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using LanriNia;
using LanriNia.Internal.RuleBased;
using Unity.AI.Navigation;
using UnityEngine;

/// <summary>
/// The room the game is played in: a floor polygon with one wall per edge, a ceiling, and the
/// containers holding its objects and characters.
/// </summary>
public class UnityRoom : MonoBehaviour
{
    /// <summary>
    /// When these containers are left unassigned, EnsureContainers first looks for a child of the
    /// same name and only creates one when none exists.
    /// </summary>
    public GameObject Floor;
    public GameObject Ceiling;
    public GameObject Objects;
    public GameObject Characters;
    public GameObject WallTemplate;
    public Camera RoomCamera;
    /// <summary>
    /// Only the built-in box wall uses this depth; walls made from WallTemplate keep the template's
    /// own depth.
    /// </summary>
    public float WallThickness = 0.2f;

    /// <summary>
    /// Walls[i] runs from floor vertex i to vertex i+1, wrapping to vertex 0 for the last edge.
    /// </summary>
    public List<RoomWall> Walls = new List<RoomWall>();
    /// <summary>Outer faces of the walls, seen from outside the room.</summary>
    public List<RoomWall> FacadeWalls = new List<RoomWall>();
    /// <summary>
    /// Keyed by wall index; every Rebuild clears it and refills it with empty lists, so earlier
    /// associations are lost.
    /// </summary>
    public Dictionary<int, List<PelnoRoObj>> WallAssociatedObjects = new Dictionary<int, List<PelnoRoObj>>();
    public List<PelnoRoObj> CeilingAssociatedObjects = new List<PelnoRoObj>();

    public List<PelnoRoObj> AllObjects = new List<PelnoRoObj>();
    /// <summary>
    /// Lookup ignores case, and the first object registered under a name keeps it.
    /// </summary>
    public Dictionary<string, PelnoRoObj> AllObjectsDict = new Dictionary<string, PelnoRoObj>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Free floor rectangles left after floor placement.</summary>
    public Sections UnusedSections;
    /// <summary>Wall texturing to run once the walls have their final size.</summary>
    public Action WallTexturePending;
    public string RoomDescription;

    /// <summary>
    /// X and Z are the floor polygon's bounding-box extents and Y is the wall height; the default
    /// matches the default 8 x 8 square.
    /// </summary>
    public Vector3 Dimensions = new Vector3(8f, 3.5f, 8f);

    /// <summary>
    /// Vector2.y holds the Z coordinate.
    /// </summary>
    private Vector2[] floorPolygon = { new Vector2(0, 0), new Vector2(8, 0), new Vector2(8, 8), new Vector2(0, 8) };
    private Material floorMaterial;
    private Material ceilingMaterial;

    public Material FloorMaterial
    {
        get => floorMaterial;
        // A null value is stored but leaves the renderer's current material in place, because
        // ApplyMaterial ignores null.
        set { floorMaterial = value; ApplyMaterial(Floor, value); }
    }

    public Material CeilingMaterial
    {
        get => ceilingMaterial;
        set { ceilingMaterial = value; ApplyMaterial(Ceiling, value); }
    }

    public int WallCount => Walls.Count;

    /// <summary>World-space box around the floor polygon, from the floor up to the ceiling.</summary>
    public Bounds Bounds
    {
        get
        {
            var poly = GetWorldFloorPolygonXZ();
            // For the default square at the origin this gives a centre of (4, 1.75, 4) and a size
            // of (8, 3.5, 8).
            float minX = poly.Min(v => v.x), maxX = poly.Max(v => v.x), minZ = poly.Min(v => v.y), maxZ = poly.Max(v => v.y);
            float y = transform.position.y;
            return new Bounds(new Vector3((minX + maxX) / 2f, y + Dimensions.y / 2f, (minZ + maxZ) / 2f),
                new Vector3(maxX - minX, Dimensions.y, maxZ - minZ));
        }
    }

    /// <summary>
    /// Hands the generated objects to the room: characters go under Characters, everything else under
    /// Objects, and every PelnoRoObj is indexed by name.
    /// </summary>
    public void Setup(List<GameObject> objects)
    {
        EnsureContainers();
        // No walls means the room was never built, so the current polygon (by default the 8 x 8
        // square) is built first.
        if (Walls.Count == 0) Rebuild();
        foreach (var go in objects.Where(o => o != null))
        {
            // The component is searched upward first, then among the children, including inactive
            // ones.
            var obj = go.GetComponentInParent<PelnoRoObj>() ?? go.GetComponentInChildren<PelnoRoObj>(true);
            // Objects without a PelnoRoObj still go under Objects but are never registered.
            var container = obj != null && obj.IsCharacter ? Characters : Objects;
            go.transform.SetParent(container.transform, true);
            if (obj != null) Register(obj);
        }
    }

    public void Register(PelnoRoObj obj)
    {
        // Duplicates are caught by a linear scan of AllObjects.
        if (obj == null || AllObjects.Contains(obj)) return;
        AllObjects.Add(obj);
        // An object with an empty or already-taken name stays in AllObjects but is not reachable
        // by name.
        if (!string.IsNullOrEmpty(obj.Name) && !AllObjectsDict.ContainsKey(obj.Name))
            AllObjectsDict[obj.Name] = obj;
    }

    /// <summary>
    /// Shapes the floor to the room description: the shape's outline scaled to width x depth, the
    /// walls rebuilt to the height. The outline is written back to the description so a reload
    /// restores the same room.
    /// </summary>
    public void AdjustWalls(Vector3 dimensions, RoomShape shape, AIGameDefinition game, IEnumerable<PelnoRoObj> placeableObjects)
    {
        Vector2[] polygon;
        var saved = game?.RoomDescription?.WallVertices;
        // The saved outline is reused only when no placeable objects are passed; passing objects
        // always recomputes the outline and overwrites the saved vertices.
        if (saved != null && saved.Length >= 3 && placeableObjects == null)
            polygon = saved.Select(v => new Vector2(v[0], v[1])).ToArray();
        else
        {
            polygon = ShapeOutline(shape, dimensions.x, dimensions.z, placeableObjects);
            if (game?.RoomDescription != null)
                game.RoomDescription.WallVertices = polygon.Select(v => new[] { v.x, v.y }).ToArray();
        }
        InitializeFromPolygon(polygon, dimensions.y);
    }

    /// <summary>Builds floor, ceiling and one wall per polygon edge (XZ, metres, local to the room).</summary>
    public void InitializeFromPolygon(Vector2[] vertices, float height)
    {
        if (vertices == null || vertices.Length < 3) throw new ArgumentException("A room needs at least three floor vertices.");
        // The array is copied, so later changes to the caller's array leave the room unchanged.
        floorPolygon = vertices.ToArray();
        float minX = floorPolygon.Min(v => v.x), maxX = floorPolygon.Max(v => v.x);
        float minZ = floorPolygon.Min(v => v.y), maxZ = floorPolygon.Max(v => v.y);
        // For an outline spanning x 0 to 6 and z 0 to 4, Dimensions becomes (6, height, 4),
        // whatever the shape's concavity.
        Dimensions = new Vector3(maxX - minX, height, maxZ - minZ);
        Rebuild();
    }

    /// <summary>Raises the ceiling (never lowers it) so that the room is at least <paramref name="requiredHeight"/> tall.</summary>
    public void RaiseCeiling(float requiredHeight)
    {
        if (requiredHeight <= Dimensions.y) return;
        Dimensions = new Vector3(Dimensions.x, requiredHeight, Dimensions.z);
        // Facade entries share their wall object with the inner walls, so only the inner walls
        // apply their transform.
        foreach (var wall in Walls.Concat(FacadeWalls)) wall.Height = requiredHeight;
        foreach (var wall in Walls) wall.ApplyTransform();
        if (Ceiling != null) Ceiling.transform.localPosition = new Vector3(0, requiredHeight, 0);
    }

    public Vector2[] GetFloorPolygon() => floorPolygon.ToArray();

    public Vector2[] GetWorldFloorPolygonXZ()
    {
        // Only the translation is applied; a rotated or scaled room gives wrong world outlines.
        var p = transform != null ? transform.position : Vector3.zero;
        return floorPolygon.Select(v => new Vector2(v.x + p.x, v.y + p.z)).ToArray();
    }

    /// <summary>Area centroid of the floor polygon in world space, at floor height.</summary>
    public Vector3 GetPolygonCentroid()
    {
        var poly = GetWorldFloorPolygonXZ();
        // This is the shoelace sum: a ends as twice the signed area, so the centroid is the edge
        // sums divided by 3a. For the square (0,0),(8,0),(8,8),(0,8), a = 128 and cx = 1536,
        // giving x = 4.
        float a = 0, cx = 0, cz = 0;
        for (int i = 0; i < poly.Length; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Length];
            float cross = p.x * q.y - q.x * p.y;
            a += cross;
            cx += (p.x + q.x) * cross;
            cz += (p.y + q.y) * cross;
        }
        float y = transform.position.y;
        // A degenerate, zero-area polygon falls back to the plain average of its vertices.
        if (Mathf.Abs(a) < 1e-6f) return new Vector3(poly.Average(v => v.x), y, poly.Average(v => v.y));
        return new Vector3(cx / (3f * a), y, cz / (3f * a));
    }

    /// <summary>
    /// The absolute value makes the result independent of winding order.
    /// </summary>
    public float GetFloorArea() => Mathf.Abs(GeometryUtils.Area(floorPolygon));

    public float GetPerimeter()
    {
        float sum = 0;
        // The modulo adds the closing edge from the last vertex back to the first.
        for (int i = 0; i < floorPolygon.Length; i++) sum += Vector2.Distance(floorPolygon[i], floorPolygon[(i + 1) % floorPolygon.Length]);
        return sum;
    }

    public bool IsPointInsideFloor(Vector3 worldPoint) =>
        GeometryUtils.PointInPolygon(new Vector2(worldPoint.x, worldPoint.z), GetWorldFloorPolygonXZ());

    public float DistanceToNearestWall(Vector3 worldPoint) =>
        GeometryUtils.DistanceToPolygonEdge(new Vector2(worldPoint.x, worldPoint.z), GetWorldFloorPolygonXZ());

    /// <summary>True when the footprint of <paramref name="bounds"/> lies inside the floor polygon.</summary>
    public bool IsBoundsInsideRoomBoundary(Bounds bounds)
    {
        var poly = GetWorldFloorPolygonXZ();
        var corners = new[]
        {
            new Vector2(bounds.min.x, bounds.min.z), new Vector2(bounds.max.x, bounds.min.z),
            new Vector2(bounds.max.x, bounds.max.z), new Vector2(bounds.min.x, bounds.max.z)
        };
        if (!corners.All(c => GeometryUtils.PointInPolygon(c, poly))) return false;
        // A concave corner of the floor can poke into the box even when all four corners are inside.
        return !poly.Any(v => v.x > bounds.min.x + 1e-4f && v.x < bounds.max.x - 1e-4f && v.y > bounds.min.z + 1e-4f && v.y < bounds.max.z - 1e-4f);
    }

    /// <summary>
    /// An out-of-range index yields null rather than throwing.
    /// </summary>
    public RoomWall GetWallByIndex(int index) => index >= 0 && index < Walls.Count ? Walls[index] : null;

    public GameObject GetWallObject(int index) => GetWallByIndex(index)?.WallObject;

    public IEnumerable<GameObject> GetAllWallObjects() => Walls.Select(w => w.WallObject).Where(w => w != null);

    private void EnsureContainers()
    {
        Objects ??= Child("Objects");
        Characters ??= Child("Characters");
        if (Floor == null)
        {
            Floor = Child("Floor");
            Floor.AddComponent<MeshFilter>();
            Floor.AddComponent<MeshRenderer>().sharedMaterial = NewSurfaceMaterial("Floor");
            Floor.AddComponent<MeshCollider>();
        }
        // Added even to an assigned Floor, because Rebuild writes this surface's center and size.
        if (Floor.GetComponent<NavMeshSurface>() == null) Floor.AddComponent<NavMeshSurface>();
        if (Ceiling == null)
        {
            Ceiling = Child("Ceiling");
            Ceiling.AddComponent<MeshFilter>();
            Ceiling.AddComponent<MeshRenderer>().sharedMaterial = NewSurfaceMaterial("Ceiling");
            Ceiling.AddComponent<ObjectFade>();
        }
    }

    private GameObject Child(string childName)
    {
        var t = transform.Find(childName);
        if (t != null) return t.gameObject;
        var go = new GameObject(childName);
        go.transform.SetParent(transform, false);
        return go;
    }

    private void Rebuild()
    {
        EnsureContainers();
        // Unity destroys these at the end of the frame, so the old walls linger briefly alongside
        // the new ones.
        foreach (var w in Walls) if (w.WallObject != null) Destroy(w.WallObject);
        Walls.Clear();
        FacadeWalls.Clear();
        WallAssociatedObjects.Clear();

        for (int i = 0; i < floorPolygon.Length; i++)
        {
            var a = floorPolygon[i];
            var b = floorPolygon[(i + 1) % floorPolygon.Length];
            // The last vertex's wall wraps around to vertex 0.
            var wall = new RoomWall(a, b, Dimensions.y) { WallObject = CreateWallObject(i) };
            wall.SetPolygonVertices(floorPolygon);
            wall.WallObject.transform.SetParent(transform, false);
            wall.ApplyTransform();
            Walls.Add(wall);
            // Swapping the endpoints makes the facade describe the same wall as seen from outside.
            var facade = new RoomWall(b, a, Dimensions.y) { WallObject = wall.WallObject };
            FacadeWalls.Add(facade);
            WallAssociatedObjects[i] = new List<PelnoRoObj>();
        }

        // One mesh is shared by the floor renderer, the floor collider and the ceiling renderer.
        var mesh = PolygonMesh(floorPolygon);
        Floor.transform.localPosition = Vector3.zero;
        if (Floor.GetComponent<MeshFilter>() is { } floorFilter) floorFilter.sharedMesh = mesh;
        if (Floor.GetComponent<MeshCollider>() is { } floorCollider) floorCollider.sharedMesh = mesh;
        Floor.tag = "Floor";
        // The ceiling is the floor mesh lifted to the wall height.
        Ceiling.transform.localPosition = new Vector3(0, Dimensions.y, 0);
        if (Ceiling.GetComponent<MeshFilter>() is { } ceilingFilter) ceilingFilter.sharedMesh = mesh;
        ApplyMaterial(Floor, floorMaterial);
        ApplyMaterial(Ceiling, ceilingMaterial);

        var surface = Floor.GetComponent<NavMeshSurface>();
        // The centre is local and at half height; for the default square it is (4, 1.75, 4) with a
        // size of (8, 3.5, 8).
        var c = new Vector3((floorPolygon.Min(v => v.x) + floorPolygon.Max(v => v.x)) / 2f, Dimensions.y / 2f,
            (floorPolygon.Min(v => v.y) + floorPolygon.Max(v => v.y)) / 2f);
        surface.center = c;
        surface.size = Dimensions;
    }

    private GameObject CreateWallObject(int index)
    {
        GameObject go;
        if (WallTemplate != null)
        {
            // The instance is activated in case the template asset itself is kept inactive.
            go = Instantiate(WallTemplate, transform);
            go.SetActive(true);
        }
        else
        {
            go = new GameObject();
            // The collider's 1 x 1 x thickness size matches the box mesh, so both stretch together
            // with the wall's scale.
            go.AddComponent<MeshFilter>().sharedMesh = WallBoxMesh(WallThickness);
            go.AddComponent<MeshRenderer>().sharedMaterial = NewSurfaceMaterial("Wall");
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, WallThickness);
        }
        go.name = $"Wall {index}";
        go.tag = "Wall";
        go.layer = Utils.LayerUtils.WallLayer;
        // ObjectFade is added to the root only when nothing in the wall's hierarchy already has
        // one.
        if (go.GetComponentInChildren<ObjectFade>() == null) go.AddComponent<ObjectFade>();
        return go;
    }

    /// <summary>
    /// Each call creates a separate URP Lit material instance.
    /// </summary>
    private static Material NewSurfaceMaterial(string surface) =>
        new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = surface };

    private static void ApplyMaterial(GameObject target, Material material)
    {
        // A missing target or material leaves the renderer unchanged.
        if (target == null || material == null) return;
        var renderer = target.GetComponentInChildren<Renderer>();
        if (renderer != null) renderer.sharedMaterial = material;
    }

    /// <summary>A 1 x 1 box <paramref name="thickness"/> deep; the wall stretches it along its length and height.</summary>
    private static Mesh WallBoxMesh(float thickness)
    {
        var v = new List<Vector3>();
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z; for example i = 5 gives (0.5, -0.5,
        // 0.5 * thickness).
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, ((i & 4) == 0 ? -0.5f : 0.5f) * thickness));
        var mesh = new Mesh { name = "WallBox", vertices = v.ToArray() };
        // Twelve triangles, two for each of the six faces.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh PolygonMesh(Vector2[] polygon)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        // Each convex piece is fan-triangulated from its first vertex, offset by b so the indices
        // point into the combined vertex list.
        foreach (var piece in GeometryUtils.ConvexDecomposition(polygon))
        {
            int b = verts.Count;
            verts.AddRange(piece.Select(p => new Vector3(p.x, 0, p.y)));
            // A four-vertex piece yields the triangles (b, b+2, b+1) and (b, b+3, b+2).
            for (int i = 1; i < piece.Length - 1; i++) tris.AddRange(new[] { b, b + i + 1, b + i });
        }
        var mesh = new Mesh { name = "RoomFloor", vertices = verts.ToArray(), triangles = tris.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Floor outline of a room shape inside a width x depth box, shaped around the room's objects where the shape allows.</summary>
    public static Vector2[] ShapeOutline(RoomShape shape, float w, float d, IEnumerable<PelnoRoObj> objects = null)
    {
        // Object metrics are computed only when objects are given; otherwise the shapes get null.
        var metrics = objects != null ? RoomShapes.CalculateMetrics(objects) : (RoomObjectMetrics?)null;
        // Pentagon, Hexagon, Octagon, AngularCutout and Stage ignore the metrics; any shape not
        // listed falls back to a rectangle.
        return shape switch
        {
            RoomShape.LShape => RoomShapes.LShape(w, d, metrics),
            RoomShape.TShape => RoomShapes.TShape(w, d, metrics),
            RoomShape.Cross => RoomShapes.Cross(w, d, metrics),
            RoomShape.Pentagon => RoomShapes.Pentagon(w, d),
            RoomShape.Hexagon => RoomShapes.Hexagon(w, d),
            RoomShape.Octagon => RoomShapes.Octagon(w, d),
            RoomShape.AngularCutout => RoomShapes.AngularCutout(w, d),
            RoomShape.CornerColumns => RoomShapes.CornerColumns(w, d, metrics),
            RoomShape.Stage => RoomShapes.Stage(w, d),
            _ => RoomShapes.Rectangle(w, d),
        };
    }
}

/*
 * Builds one test room from a 2D floor outline: the outline comes from a RoomShapes preset or from
 * CustomVertices, is scaled, and is handed with the height to a new UnityRoom's
 * InitializeFromPolygon. GenerateRoom always tears down the previous room first, so this component
 * keeps at most one room, and each preset menu entry just picks a shape and reruns it. After
 * building it logs the room's measurements, and OnDrawGizmos outlines each wall and its normal in
 * the scene view.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Debug tester for polygon room generation.
/// Attach to an empty GameObject in a test scene to generate polygon rooms.
/// </summary>
public class PolygonRoomDebugTester : MonoBehaviour
{
    [Header("Room Settings")]
    [Tooltip("Room height (Y dimension)")]
    public float RoomHeight = 3f;

    /// <summary>
    /// Width and depth feed the RoomShapes presets and are ignored when custom vertices are in use.
    /// </summary>
    [Tooltip("Room width (X dimension)")]
    public float RoomWidth = 10f;

    [Tooltip("Room depth (Z dimension)")]
    public float RoomDepth = 8f;

    /// <summary>
    /// Each outline vertex is multiplied by this; e.g. 2 turns (8, 6) into (16, 12).
    /// </summary>
    [Tooltip("Scale multiplier for room size")]
    public float RoomScale = 1f;

    [Header("Preset Shapes")]
    public RoomShape SelectedShape = RoomShape.Rectangle;

    [Header("Custom Polygon")]
    [Tooltip("Use custom vertices instead of preset shape")]
    public bool UseCustomVertices = false;

    /// <summary>
    /// x maps to world X and y to world Z, as the gizmo drawing shows.
    /// </summary>
    [Tooltip("Custom vertices for polygon room (in floor XZ space)")]
    public Vector2[] CustomVertices = new Vector2[]
    {
        new Vector2(0, 0),
        new Vector2(8, 0),
        new Vector2(8, 6),
        new Vector2(0, 6)
    };

    [Header("Visual Settings")]
    public Material WallMaterial;
    /// <summary>
    /// Also assigned as the ceiling material.
    /// </summary>
    public Material FloorMaterial;
    public Color WallGizmoColor = new Color(0.2f, 0.6f, 1f, 0.5f);

    /// <summary>
    /// When left empty, a default cube template is created for each room.
    /// </summary>
    [Header("References")]
    public GameObject WallTemplate;

    // Generated room
    private UnityRoom generatedRoom;

    private void Start()
    {
        if (generatedRoom == null)
        {
            GenerateRoom();
        }
    }

    [ContextMenu("Generate Room")]
    public void GenerateRoom()
    {
        // Tearing down first keeps only one generated room in the scene.
        CleanUp();

        var vertices = GetVerticesForShape();
        generatedRoom = CreatePolygonRoom(vertices, RoomHeight);

        LogRoomInfo();
    }

    [ContextMenu("Generate Rectangle")]
    public void GenerateRectangle()
    {
        GenerateShape(RoomShape.Rectangle);
    }

    [ContextMenu("Generate L-Shape")]
    public void GenerateLShape()
    {
        GenerateShape(RoomShape.LShape);
    }
    
    [ContextMenu("Generate T-Shape")]
    public void GenerateTShape()
    {
        GenerateShape(RoomShape.TShape);
    }
    
    [ContextMenu("Generate Hexagon")]
    public void GenerateHexagon()
    {
        GenerateShape(RoomShape.Hexagon);
    }
    
    [ContextMenu("Generate Octagon")]
    public void GenerateOctagon()
    {
        GenerateShape(RoomShape.Octagon);
    }
    
    [ContextMenu("Generate Pentagon")]
    public void GeneratePentagon()
    {
        GenerateShape(RoomShape.Pentagon);
    }
    
    [ContextMenu("Generate Cross")]
    public void GenerateCross()
    {
        GenerateShape(RoomShape.Cross);
    }
    
    [ContextMenu("Generate Stage")]
    public void GenerateStage()
    {
        GenerateShape(RoomShape.Stage);
    }

    private void GenerateShape(RoomShape shape)
    {
        SelectedShape = shape;
        // Switching custom vertices off makes the preset chosen above take effect.
        UseCustomVertices = false;
        GenerateRoom();
    }

    /// <summary>
    /// Works on a scaled copy of the outline, so CustomVertices itself is never changed by the
    /// scaling.
    /// </summary>
    private UnityRoom CreatePolygonRoom(Vector2[] vertices, float height)
    {
        // Apply scale
        vertices = vertices.Select(v => v * RoomScale).ToArray();

        // Create room GameObject
        var roomGo = new GameObject("PolygonRoom_Debug");
        var room = roomGo.AddComponent<UnityRoom>();

        // Setup references
        room.Objects = new GameObject("Objects");
        // Objects and Characters are made children of the room so destroying the room removes them
        // too.
        room.Objects.transform.SetParent(roomGo.transform);

        room.Characters = new GameObject("Characters");
        room.Characters.transform.SetParent(roomGo.transform);

        // Set wall template
        room.WallTemplate = WallTemplate != null ? WallTemplate : CreateDefaultWallTemplate();

        // Set floor/ceiling materials
        room.FloorMaterial = FloorMaterial;
        room.CeilingMaterial = FloorMaterial;

        // Generate from polygon
        room.InitializeFromPolygon(vertices, height);

        // Apply wall material
        ApplyMaterials(room);

        Debug.Log($"<color=cyan>Created {room.WallCount}-sided polygon room ({SelectedShape})</color>");
        return room;
    }

    /// <summary>
    /// Returns an inactive cube that is 0.2 deep along Z; it stays in the scene as its own root
    /// object, not under the room.
    /// </summary>
    private GameObject CreateDefaultWallTemplate()
    {
        var template = GameObject.CreatePrimitive(PrimitiveType.Cube);
        template.name = "WallTemplate";
        template.transform.localScale = new Vector3(1f, 1f, 0.2f);
        template.SetActive(false);
        return template;
    }

    private void ApplyMaterials(UnityRoom room)
    {
        // Walls keep their existing material when no WallMaterial is set, and walls without a
        // Renderer are skipped.
        if (WallMaterial != null)
        {
            foreach (var wall in room.GetAllWallObjects())
            {
                var renderer = wall.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.material = WallMaterial;
                }
            }
        }
    }

    private void LogRoomInfo()
    {
        if (generatedRoom == null) return;

        Debug.Log($"<color=green>=== Polygon Room Generated ===</color>");
        Debug.Log($"  Shape: {SelectedShape}");
        Debug.Log($"  Wall Count: {generatedRoom.WallCount}");
        Debug.Log($"  Dimensions: {generatedRoom.Dimensions}");
        // Perimeter and area are printed to two decimals in metres.
        Debug.Log($"  Perimeter: {generatedRoom.GetPerimeter():F2}m");
        Debug.Log($"  Floor Area: {generatedRoom.GetFloorArea():F2}m²");

        // Log wall details
        for (int i = 0; i < generatedRoom.WallCount; i++)
        {
            // Walls are read back by index so their order in the log matches the room's order.
            var wall = generatedRoom.GetWallByIndex(i);
            Debug.Log($"  Wall {i}: {wall.Start} → {wall.End} (length: {wall.Length:F2}m)");
        }
    }

    private Vector2[] GetVerticesForShape()
    {
        // Custom vertices are returned as they are; scaling happens later in CreatePolygonRoom.
        if (UseCustomVertices)
        {
            return CustomVertices;
        }

        // CornerColumns and AngularCutout have no menu entry and are reached only by setting
        // SelectedShape in the inspector; any other value falls back to a rectangle.
        return SelectedShape switch
        {
            RoomShape.Rectangle => RoomShapes.Rectangle(RoomWidth, RoomDepth),
            RoomShape.Hexagon => RoomShapes.Hexagon(RoomWidth, RoomDepth),
            RoomShape.TShape => RoomShapes.TShape(RoomWidth, RoomDepth),
            RoomShape.LShape => RoomShapes.LShape(RoomWidth, RoomDepth),
            RoomShape.Cross => RoomShapes.Cross(RoomWidth, RoomDepth),
            RoomShape.Octagon => RoomShapes.Octagon(RoomWidth, RoomDepth),
            RoomShape.Pentagon => RoomShapes.Pentagon(RoomWidth, RoomDepth),
            RoomShape.Stage => RoomShapes.Stage(RoomWidth, RoomDepth),
            RoomShape.CornerColumns => RoomShapes.CornerColumns(RoomWidth, RoomDepth),
            RoomShape.AngularCutout => RoomShapes.AngularCutout(RoomWidth, RoomDepth),
            _ => RoomShapes.Rectangle(RoomWidth, RoomDepth)
        };
    }

    [ContextMenu("Clean Up")]
    public void CleanUp()
    {
        if (generatedRoom != null)
        {
            // DestroyImmediate is used so cleanup also works from the edit-mode context menu,
            // where Destroy is not allowed.
            DestroyImmediate(generatedRoom.gameObject);
            generatedRoom = null;
        }

        // Looks up an object by the name "WallTemplate", the same name the default template is
        // given.
        var template = GameObject.Find("WallTemplate");
        if (template != null)
        {
            DestroyImmediate(template);
        }

        Debug.Log("<color=yellow>Room cleaned up</color>");
    }

    private void OnDestroy()
    {
        CleanUp();
    }

    private void OnDrawGizmos()
    {
        // Nothing is drawn until a room exists.
        if (generatedRoom == null) return;

        // Draw room bounds
        Gizmos.color = WallGizmoColor;

        foreach (var wall in generatedRoom.Walls)
        {
            // Draw wall segment
            var start3D = new Vector3(wall.Start.x, 0, wall.Start.y);
            // Wall endpoints are 2D floor points lifted onto Y = 0, with their y becoming world Z.
            var end3D = new Vector3(wall.End.x, 0, wall.End.y);
            Gizmos.DrawLine(start3D, end3D);

            // Draw top edge and vertical edge at wall height
            Gizmos.DrawLine(start3D + Vector3.up * wall.Height, end3D + Vector3.up * wall.Height);
            // Each wall draws its bottom edge, its top edge and one vertical edge at its start
            // point.
            Gizmos.DrawLine(start3D, start3D + Vector3.up * wall.Height);

            // Draw normal at wall center
            var center = (start3D + end3D) / 2 + Vector3.up * wall.Height / 2;
            Gizmos.color = Color.green;
            // Each wall's normal is drawn as a 0.5-unit green ray from its centre, and the gizmo
            // colour is restored before the next wall.
            Gizmos.DrawRay(center, wall.Normal3D * 0.5f);
            Gizmos.color = WallGizmoColor;
        }
    }
}

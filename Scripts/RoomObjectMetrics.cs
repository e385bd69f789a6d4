/// <summary>
/// Sizes of the objects a room must hold, gathered by RoomShapes.CalculateMetrics so shapes can
/// size protrusions and alcoves to fit them. All zero when there are no objects.
/// </summary>
public struct RoomObjectMetrics
{
    public int WallMountedCount;
    public int FloorObjectCount;
    public float LargestWallMountedWidth;
    public float LargestWallMountedDepth;
    public float LargestFloorObjectWidth;
    public float LargestFloorObjectDepth;
    public float TotalFloorFootprint;
}

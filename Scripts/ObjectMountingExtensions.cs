/// <summary>
/// Groups mounting values into placement questions. OnWall is both wall-mounted and against a wall,
/// while AgainstWallAndTouchingFloor is only against a wall. Both surface values count as on a
/// surface.
/// </summary>
public static class ObjectMountingExtensions
{
    public static bool IsInsideOf(this ObjectMounting mounting) => mounting == ObjectMounting.InsideOf;

    public static bool IsOnSurface(this ObjectMounting mounting) =>
        mounting == ObjectMounting.OnSurface || mounting == ObjectMounting.OnSurfaceUpright;

    public static bool IsWallMounted(this ObjectMounting mounting) => mounting == ObjectMounting.OnWall;

    /// <summary>Hangs on a wall or stands with its back to one.</summary>
    public static bool IsAgainstWall(this ObjectMounting mounting) =>
        mounting == ObjectMounting.OnWall || mounting == ObjectMounting.AgainstWallAndTouchingFloor;
}

/*
 * Dev console commands load a splat background into the current room from a picked file path, or
 * destroy the GameObject of the splat that SplatBackground.Current refers to. Each command checks
 * its precondition first, a loaded room or a current splat. If that is missing, it logs a warning
 * and returns.
 */
using Splats;
using UnityEngine;
using IngameDebugConsole;

[DevCommands]
public static class SplatsDevCommands
{
    [DevCommand("Load Splat in Room", "World/Splats", order: 30)]
    public static void LoadSplatInRoom()
    {
        var room = RoomManager.Obj?.CurrentRoom;
        if(room == null)
        {
            Debug.LogWarning("[SplatsDevCommands] No room loaded.");
            return;
        }

        string path = PickSplatFile();
        if(string.IsNullOrEmpty(path)) return;

        var bg = SplatBackground.LoadLocal(
            path,
            room.Bounds,
            room.GetWorldFloorPolygonXZ(),
            room.WallThickness);

        if(bg == null)
            Debug.LogWarning("[SplatsDevCommands] Could not load splat (unsupported GPU or missing file).");
    }

    [DevCommand("Unload Splat", "World/Splats", order: 30)]
    public static void UnloadSplat()
    {
        var bg = SplatBackground.Current;
        if(bg == null)
        {
            Debug.LogWarning("[SplatsDevCommands] No splat loaded.");
            return;
        }
        // Unity destroys the object at the end of the current frame, not immediately.
        UnityEngine.Object.Destroy(bg.gameObject);
    }

    private static string PickSplatFile()
    {
        Debug.LogWarning("[SplatsDevCommands] Splat file browser is editor-only.");
        return null;
    }
}

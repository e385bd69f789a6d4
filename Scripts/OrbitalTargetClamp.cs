using Unity.Cinemachine;
using UnityEngine;

/// <summary>Keeps the orbit camera's tracking target over the room floor (pulled toward the room centre when it strays).</summary>
public class OrbitalTargetClamp : MonoBehaviour
{
    private CinemachineCamera cam;

    private void Awake() => cam = GetComponent<CinemachineCamera>();

    private void LateUpdate()
    {
        var room = Singleton<RoomManager>.Obj?.CurrentRoom;
        var target = cam != null ? cam.Follow : null;
        if (room == null || target == null) return;
        var p = target.position;
        if (room.IsPointInsideFloor(p)) return;
        var center = room.GetPolygonCentroid().WithY(p.y);
        for (int i = 1; i <= 20; i++)
        {
            var q = Vector3.Lerp(p, center, i / 20f);
            if (!room.IsPointInsideFloor(q)) continue;
            target.position = q;
            return;
        }
        target.position = center;
    }
}

/*
 * Seat data: furniture object, position, look direction and slot index.
 */
using UnityEngine;

namespace Gameplay.Controllers
{
    public struct SeatInfo
    {
        public GameObject furniture;
        public Vector3 position;
        public Vector3 lookDirection;
        public int slotIndex;
    }
}

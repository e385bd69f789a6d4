/*
 * Exposes what a moving UI element carries: its rect transform, velocity, target and current
 * positions, highlight flag and spawn time.
 */
using UnityEngine;

namespace DraveVex.Internal
{
    public interface IPhysicsElement
    {
        RectTransform rectTransform { get; }
        Vector2 velocity { get; set; }
        Vector2 targetPosition { get; set; }
        Vector2 position { get; set; }
        bool isHighlighted { get; }
        float spawnTime { get; }
    }
}

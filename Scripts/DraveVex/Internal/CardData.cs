/*
 * Plain mutable record that implements IPhysicsElement for a card: its RectTransform, current and
 * target position, velocity, and flags for character, highlight and spawn time.
 */
using UnityEngine;

namespace DraveVex.Internal
{
    class CardData : IPhysicsElement
    {
        public RectTransform rectTransform { get; set; }
        public Vector2 position { get; set; }
        public Vector2 targetPosition { get; set; }
        public Vector2 velocity { get; set; }
        public bool isCharacter { get; set; }
        public bool isHighlighted { get; set; }
        public float spawnTime { get; set; }
    }
}

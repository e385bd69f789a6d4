using UnityEngine;

namespace LanriNia
{
    /// <summary>A room wall as a placement key: its index in the room and its floor edge.</summary>
    public sealed class Wall
    {
        public int Index { get; }
        public Vector2 Start { get; }
        public Vector2 End { get; }

        public Wall(int index, Vector2 start, Vector2 end)
        {
            Index = index;
            Start = start;
            End = end;
        }

        public float Length => Vector2.Distance(Start, End);

        public override bool Equals(object obj) => obj is Wall w && w.Index == Index && w.Start == Start && w.End == End;
        public override int GetHashCode() => Index.GetHashCode() ^ Start.GetHashCode() ^ (End.GetHashCode() << 1);
        public override string ToString() => $"Wall {Index}";
    }
}

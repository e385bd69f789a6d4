namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Kind of room edge connection.
    /// </summary>
    public enum EdgeType
    {
        /// <summary>Front edge connection.</summary>
        Front,
        /// <summary>Back edge connection.</summary>
        Back,
        /// <summary>Left edge connection.</summary>
        Left,
        /// <summary>Right edge connection.</summary>
        Right,
        /// <summary>Seating connection, left.</summary>
        SeatingLeft,
        /// <summary>Seating connection, right.</summary>
        SeatingRight,
        /// <summary>Seating connection, forward.</summary>
        SeatingForward
    }
}

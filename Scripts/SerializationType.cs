using System;

/// <summary>
/// The kinds of serialization an <see cref="ExcludeFromSerializationAttribute"/> applies to, and the
/// output styles of pretty printing. Flags: a member may be excluded from several kinds at once.
/// </summary>
[Flags]
public enum SerializationType
{
    None = 0,
    /// <summary>Text sent to an LLM.</summary>
    AI = 1 << 0,
    /// <summary>The game's own save files.</summary>
    InternalPersistence = 1 << 1,
    /// <summary>JSON (schemas and payloads) only.</summary>
    JsonOnly = 1 << 2,
    /// <summary>Exported files (asset paths re-encoded on export).</summary>
    File = 1 << 3,
    /// <summary>Loading a story object from an AI answer.</summary>
    AIObjectLoad = 1 << 4,
    /// <summary>The room builder's view of a story object.</summary>
    LanriNia = 1 << 5,
    /// <summary>The minimal (server-side) form.</summary>
    Minimal = 1 << 6,
    /// <summary>Only in verbose printing.</summary>
    Verbose = 1 << 7,
    /// <summary>Context given to an LLM alongside a request.</summary>
    Contextual = 1 << 8,
    /// <summary>Never shown.</summary>
    Invisible = 1 << 9,
    /// <summary>Any serialization to text.</summary>
    Serialization = 1 << 10,
    /// <summary>Pretty print as YAML-like lines.</summary>
    Yaml = 1 << 11,
    /// <summary>Pretty print as XML-like tags.</summary>
    XML = 1 << 12,
    /// <summary>Pretty print with snake_case names.</summary>
    SNAKE = 1 << 13,
    /// <summary>Pretty print ignoring every exclusion.</summary>
    IgnoreAll = 1 << 14,
    /// <summary>Both the AI and JSON forms.</summary>
    Both = AI | JsonOnly,
    /// <summary>The default pretty print: the AI form.</summary>
    Default = AI,
    /// <summary>Every kind but the game's own saves: a member under the bare attribute is still saved (events keep their
    /// rendered cutscenes, steps their requirements and branches); saves leave out only members naming InternalPersistence.</summary>
    All = AI | JsonOnly | File | AIObjectLoad | LanriNia | Minimal | Verbose | Contextual | Invisible | Serialization,
}

/*
 * Lists the stages of a visual element's generation; the string enum converter makes Json.NET
 * write and read each value by name, not number.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AILib;

[Description("Phase of visual/image/model generation. NEVER expose these values to players in UI, status messages, or any player-visible content. NEVER Verify the model itself can decide when a generation needs to complete.")]
[JsonConverter(typeof(StringEnumConverter))]
public enum VisualGenerationStatus
{
    [Description("Visual element has not yet been generated")]
    NotStarted,
    /// <summary>
    /// While any character or object has this status, the game reports its generation phase as that
    /// element kind.
    /// </summary>
    [Description("Visual element is currently being generated")]
    InProgress,
    [Description("Visual element has been generated and is ready for use")]
    Completed,
    [Description("Generating the visual element failed")]
    Failed
}

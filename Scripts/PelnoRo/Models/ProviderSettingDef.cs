namespace PelnoRo.Models;

/// <summary>
/// Metadata about a per-provider setting. Provides the UI label, default value,
/// optional enum options for dropdowns, and numeric metadata for int/float types.
/// </summary>
public class ProviderSettingDef
{
    /// <summary>Key identifying the setting.</summary>
    public string Key { get; set; }
    /// <summary>Human-readable label shown in the editor UI.</summary>
    public string Label { get; set; }
    /// <summary>Default value, used when the setting is not explicitly configured.</summary>
    public string Default { get; set; }
    /// <summary>If non-null, the editor renders this as a dropdown with these options. Each option is the raw enum name.</summary>
    public string[] Options { get; set; }
    /// <summary>Optional hint string for editor-side rendering of the setting's value type.</summary>
    public string Type { get; set; }
    /// <summary>Min value (int) or min × scale (float).</summary>
    public int Min { get; set; }
    /// <summary>Max value (int) or max × scale (float).</summary>
    public int Max { get; set; }
    /// <summary>Step (int) or step × scale (float).</summary>
    public int Step { get; set; }
    /// <summary>For float settings: value × scale gives int range. E.g. 0.85 with Scale=100 → Min=85, Max=100.</summary>
    public int Scale { get; set; }
    /// <summary>Unit suffix for display (e.g. "×0.01 (quality)"). Null if none.</summary>
    public string Unit { get; set; }
}

/*
 * Holds asset metadata read with Newtonsoft.Json from JSON that may use either of two key sets,
 * such as assetName or Name, assetType, ObjectType or category, and minimumSize or
 * SizeX/SizeY/SizeZ. The Get methods check these fields in a fixed priority order, so callers get
 * one value whichever layout the JSON used.
 */
using System;
using PelnoRo.Models;

[Serializable]
public class CleanerTestMetadata
{
    [Newtonsoft.Json.JsonProperty("assetName")]
    public string AssetName;

    [Newtonsoft.Json.JsonProperty("assetDescription")]
    public string AssetDescription;

    [Newtonsoft.Json.JsonProperty("assetType")]
    public string AssetType;

    [Newtonsoft.Json.JsonProperty("category")]
    public string Category;

    [Newtonsoft.Json.JsonProperty("Name")]
    public string Name;

    [Newtonsoft.Json.JsonProperty("Description")]
    public string Description;

    [Newtonsoft.Json.JsonProperty("VisualDescription")]
    public string VisualDescription;

    [Newtonsoft.Json.JsonProperty("ObjectType")]
    public string ObjectType;

    // Original size - top-level three-scalar format.
    [Newtonsoft.Json.JsonProperty("SizeX")]
    public float? SizeX;

    [Newtonsoft.Json.JsonProperty("SizeY")]
    public float? SizeY;

    [Newtonsoft.Json.JsonProperty("SizeZ")]
    public float? SizeZ;

    [Newtonsoft.Json.JsonProperty("minimumSize")]
    public Vector3Data MinimumSize;

    [Newtonsoft.Json.JsonProperty("maximumSize")]
    public Vector3Data MaximumSize;

    [Newtonsoft.Json.JsonProperty("ObjectMounting")]
    public string Mounting;

    public string GetName()
    {
        // Falls back to Name whenever AssetName.IsSet() is false, even if Name is not set either.
        return AssetName.IsSet() ? AssetName : Name;
    }

    public string GetDescription()
    {
        if (AssetDescription.IsSet()) return AssetDescription;
        if (Description.IsSet()) return Description;
        // VisualDescription is returned without a check, so the result can still be unset when
        // none of the three fields is set.
        return VisualDescription;
    }

    public string GetObjectType()
    {
        if (AssetType.IsSet()) return AssetType;
        if (ObjectType.IsSet()) return ObjectType;
        // When none of the three fields passes IsSet, the literal "Other" is returned.
        return Category.IsSet() ? Category : "Other";
    }

    public UnityEngine.Vector3? GetOriginalSize()
    {
        // Prefer minimumSize but fall back to top-level SizeX/Y/Z.
        if (MinimumSize != null)
            return new UnityEngine.Vector3(MinimumSize.x, MinimumSize.y, MinimumSize.z);
        // All three scalars must be present: JSON with SizeX and SizeY but no SizeZ gives null.
        // MaximumSize is not used here, and MinimumSize wins even when the scalars are also
        // present.
        if (SizeX.HasValue && SizeY.HasValue && SizeZ.HasValue)
            return new UnityEngine.Vector3(SizeX.Value, SizeY.Value, SizeZ.Value);
        return null;
    }

    /// <summary>
    /// Returns size as [x, y, z] float array, or null.
    /// </summary>
    public float[] GetOriginalSizeArray()
    {
        var v = GetOriginalSize();
        return v == null ? null : new[] { v.Value.x, v.Value.y, v.Value.z };
    }

    public ObjectMounting? GetMounting()
    {
        if (!Mounting.IsSet()) return null;
        // Parsing ignores case. Text that names no ObjectMounting member gives null instead of an
        // exception.
        return System.Enum.TryParse(Mounting, true, out ObjectMounting m) ? m : (ObjectMounting?)null;
    }
}

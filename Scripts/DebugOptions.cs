/*
 * Debug-print switches kept as public boolean fields, each tagged through a field-only attribute
 * with a free-text category string. The DebugOpts field of GameConfig holds one instance, so the
 * switches are written into and read back from the same JSON as the rest of the config. Events,
 * Cutscenes and Startup start on; every other switch starts off.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// Verbose debug-print toggles. Stored as a nested object on GameConfig (GameConfig.DebugOpts).
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class DebugCategoryAttribute : Attribute
{
    /// <summary>
    /// Free text with no validation, so two fields belong to the same group only when their
    /// category strings are spelled identically.
    /// </summary>
    public string Category;
    public DebugCategoryAttribute(string category) { Category = category; }
}

/// <summary>
/// When the JSON lacks a field, Newtonsoft keeps that field's initializer value, so switches added
/// later read their default until the config is saved again.
/// </summary>
[Serializable]
public class DebugOptions
{
    // Audio
    [DebugCategory("Audio")] public bool AudioClients = false;
    /// <summary>
    /// Categories are not unique per class: five Audio fields share the same string, and a field's
    /// name may repeat its category, as Camera and Events do.
    /// </summary>
    [DebugCategory("Audio")] public bool Music = false;
    [DebugCategory("Audio")] public bool TTS = false;
    [DebugCategory("Audio")] public bool Voice = false;
    [DebugCategory("Audio")] public bool VoiceCapture = false;

    // Camera
    [DebugCategory("Camera")] public bool Camera = false;
    [DebugCategory("Camera")] public bool FadeManager = false;

    // Characters
    [DebugCategory("Characters")] public bool Characters = false;
    [DebugCategory("Characters")] public bool Companion = false;
    [DebugCategory("Characters")] public bool Movement = false;
    [DebugCategory("Characters")] public bool Sitting = false;

    // Events
    [DebugCategory("Events")] public bool Events = true;
    [DebugCategory("Events")] public bool Highlights = false;

    // Generation
    [DebugCategory("Generation")] public bool Cutscenes = true;
    [DebugCategory("Generation")] public bool GenerationLogs = false;
    [DebugCategory("Generation")] public bool ImageModelInputs = false;
    [DebugCategory("Generation")] public bool Splats = false;
    [DebugCategory("Generation")] public bool StoryGraph = false;
    [DebugCategory("Generation")] public bool Switchboard = false;

    // Placement
    [DebugCategory("Placement")] public bool EmptySpaceFiller = false;
    [DebugCategory("Placement")] public bool FloorObjectPlacer = false;
    [DebugCategory("Placement")] public bool PlacementLogging = false;
    [DebugCategory("Placement")] public bool RoomGenTiming = false;
    [DebugCategory("Placement")] public bool TabletopObjectPlacer = false;

    // Console
    [DebugCategory("Console")] public bool Startup = true;
    [DebugCategory("Console")] public bool ThirdPartyLogs = false;
}

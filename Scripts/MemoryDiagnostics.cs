/*
 * Gathers Unity runtime memory figures into plain-text reports, saves them under the app's
 * persistent data folder and hands them to the native share sheet. The full report runs a fixed
 * sequence of section writers over one StringBuilder, and most sections scan loaded objects with
 * Resources.FindObjectsOfTypeAll and size them with Profiler.GetRuntimeMemorySizeLong. Texture
 * classification depends on the emoji atlas id set, so that set is rebuilt before each full report
 * and each timeline snapshot. The timeline mode shares a static flag, counter and line list
 * between a UniTask loop that appends one compact line per interval and the stop path, which joins
 * those lines with a final full report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AILib;
using Cysharp.Threading.Tasks;
using TMPro;
using UI.Internal.RecentGames;
using UnityEngine;
using UnityEngine.Profiling;
using Utils;
using Object = UnityEngine.Object;

/// <summary>
/// Comprehensive memory diagnostics for proving and observing memory usage.
/// 
/// Captures detailed snapshots of all Unity asset types, textures, emoji atlases,
/// RenderTextures, audio, materials, meshes, GPU memory, static caches, and
/// generation parameters. Shareable as a text file via the device share sheet.
/// 
/// CONSOLE COMMANDS (via In-Game Debug Console):
///   memreport  - Capture full diagnostic report and share it
///   memsum     - Print short memory summary to console
///   memwatch   - Toggle auto-capture every 10 seconds, stops + shares on second press
/// </summary>
[DevCommands]
public static class MemoryDiagnostics
{
    private const string LOG_TAG = "[MemDiag]";
    /// <summary>
    /// Default file name prefix used by SaveReport when the caller passes no prefix.
    /// </summary>
    private const string REPORT_FILENAME = "MemoryReport";

    /// <summary>
    /// Seconds between timeline snapshots, used both in the start message and in the UniTask.Delay
    /// of the capture loop.
    /// </summary>
    private static float autoCaptureInterval = 10f;
    /// <summary>
    /// Decides whether ToggleAutoCapture starts or stops. The loop re-checks it only after each
    /// delay, so clearing it ends capture within one interval rather than at once.
    /// </summary>
    private static bool isAutoCapturing;
    /// <summary>
    /// Index of the next timeline snapshot. It is reset to 0 on start, so after the loop has run it
    /// equals the number of snapshots taken, which StopAutoCapture logs.
    /// </summary>
    private static int autoCaptureCount;
    /// <summary>
    /// Header lines plus one line per snapshot. RunAutoCapture clears it when a run starts and
    /// StopAutoCapture clears it again after sharing.
    /// </summary>
    private static readonly List<string> timelineLines = new();
    /// <summary>
    /// Instance ids of the atlas pages of loaded TMP fonts whose name contains "Emoji" or "emoji".
    /// Until the first rebuild it is null, and ClassifyTexture then falls back to matching texture
    /// names alone.
    /// </summary>
    private static HashSet<int> emojiAtlasIds;

    #region Public Commands

    /// <summary>
    /// Captures a full diagnostic report and opens the system share sheet.
    /// </summary>
    [DevCommand("Memory Report", "Debug/Memory", null, 50)]
    [IngameDebugConsole.ConsoleMethod("memreport", "Capture and share a full memory diagnostics report")]
    public static void CaptureAndShare()
    {
        // Builds the report before saving it, so the logged path points to a file that already
        // holds the full text.
        string report = BuildFullReport();
        string path = SaveReport(report);
        // The logged size is the character count divided by 1024 with integer division, so a
        // 5000-character report logs 4KB.
        Debug.Log($"{LOG_TAG} Report saved ({report.Length / 1024}KB): {path}");
        NativeShareUtils.ShareSingleFile(path, "text/plain", "PelnoRo Memory Report", "Share Memory Report");
    }

    /// <summary>
    /// Prints a quick memory summary to the console log.
    /// </summary>
    [DevCommand("Memory Summary", "Debug/Memory", null, 50)]
    [IngameDebugConsole.ConsoleMethod("memsum", "Print a short memory summary to the console")]
    public static void LogSummary()
    {
        StringBuilder sb = new(512);
        // Writes four short lines with <b> rich-text tags. Nothing is saved or shared; the text
        // only goes to the log.
        AppendQuickSummary(sb);
        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Toggles auto-capture: press once to start periodic snapshots every 10s,
    /// press again to stop and share the combined report.
    /// </summary>
    [DevCommand("Start Auto-Capture (10s)", "Debug/Memory", null, 50)]
    [IngameDebugConsole.ConsoleMethod("memwatch", "Start periodic memory snapshots every 10s, shared when stopped")]
    public static void ToggleAutoCapture()
    {
        // The same command both starts and stops, so the stop branch is what produces the shared
        // timeline file.
        if (isAutoCapturing)
        {
            StopAutoCapture();
        }
        else
        {
            isAutoCapturing = true;
            // Restarting resets the snapshot index so a new timeline numbers its lines from 0.
            autoCaptureCount = 0;
            Debug.Log($"{LOG_TAG} Auto-capture started (every {autoCaptureInterval}s). Run again to stop and share.");
            // Forget starts the loop without awaiting it, so the command returns at once and
            // snapshots arrive from the loop on later frames.
            RunAutoCapture().Forget();
        }
    }

    #endregion Public Commands

    #region Full Report Builder

    /// <summary>
    /// Builds the complete memory diagnostics report as a string.
    /// </summary>
    public static string BuildFullReport()
    {
        // Rebuilding first lets fonts loaded since the last report have their atlas pages counted
        // as emoji atlases in the texture inventory.
        RebuildEmojiAtlasIdSet();

        StringBuilder sb = new(16384);

        sb.AppendLine("╔══════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║              PELNORO MEMORY DIAGNOSTICS REPORT           ║");
        // The header stamp uses local device time, matching the time used in the saved file name.
        sb.AppendLine($"║  {DateTime.Now:yyyy-MM-dd HH:mm:ss}                                       ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════╝");
        sb.AppendLine();

        // Sections appear in this call order. Each one reads the profiler or scans objects on its
        // own, so figures taken in different sections come from slightly different moments.
        AppendDeviceInfo(sb);
        AppendMemoryOverview(sb);
        AppendTextureInventory(sb);
        AppendEmojiAtlasDetail(sb);
        AppendRenderTextureInventory(sb);
        AppendAudioClipInventory(sb);
        AppendMaterialInventory(sb);
        AppendMeshInventory(sb);
        AppendStaticCaches(sb);
        AppendRenderedImageCache(sb);
        AppendQualitySettings(sb);
        AppendGenerationState(sb);
        // Reconciliation runs last and re-reads the profiler totals, so its totals can differ a
        // little from those in the overview section above.
        AppendMemoryReconciliation(sb);

        sb.AppendLine("═══════════════════ END REPORT ═══════════════════");

        return sb.ToString();
    }

    #endregion Full Report Builder

    #region Report Sections

    private static void AppendDeviceInfo(StringBuilder sb)
    {
        sb.AppendLine("━━━ DEVICE ━━━");
        sb.AppendLine($"  Model:        {SystemInfo.deviceModel}");
        sb.AppendLine($"  OS:           {SystemInfo.operatingSystem}");
        sb.AppendLine($"  RAM:          {SystemInfo.systemMemorySize} MB");
        sb.AppendLine($"  VRAM:         {SystemInfo.graphicsMemorySize} MB");
        sb.AppendLine($"  GPU:          {SystemInfo.graphicsDeviceName}");
        sb.AppendLine($"  Shader Level: {SystemInfo.graphicsShaderLevel}");
        sb.AppendLine($"  Low-End:      {MemoryEfficientTextureLoader.IsLowEndDevice}");
        // batteryLevel is a 0 to 1 fraction scaled to a percentage, so 0.87 prints as 87%.
        sb.AppendLine($"  Battery:      {SystemInfo.batteryLevel * 100f:F0}% ({SystemInfo.batteryStatus})");
        sb.AppendLine();
    }

    private static void AppendMemoryOverview(StringBuilder sb)
    {
        long allocated = Profiler.GetTotalAllocatedMemoryLong();
        long reserved = Profiler.GetTotalReservedMemoryLong();
        long monoHeap = Profiler.GetMonoHeapSizeLong();
        long monoUsed = Profiler.GetMonoUsedSizeLong();
        long gfxDriver = Profiler.GetAllocatedMemoryForGraphicsDriver();

        sb.AppendLine("━━━ MEMORY OVERVIEW ━━━");
        sb.AppendLine($"  Total Allocated:  {MB(allocated)} MB");
        sb.AppendLine($"  Total Reserved:   {MB(reserved)} MB");
        sb.AppendLine($"  Mono Heap:        {MB(monoHeap)} MB");
        sb.AppendLine($"  Mono Used:        {MB(monoUsed)} MB");
        sb.AppendLine($"  Graphics Driver:  {MB(gfxDriver)} MB");
        // Only Unity's reserved memory is subtracted from the device's total RAM. For example, a
        // 4096 MB device with 1536 MB reserved shows 2560 MB.
        sb.AppendLine($"  Est. Free:        {SystemInfo.systemMemorySize - MB(reserved)} MB");
        // A cumulative count of generation-0 collections since the process started, not a
        // per-report figure.
        sb.AppendLine($"  GC Gen0 Count:    {GC.CollectionCount(0)}");
        sb.AppendLine($"  Uptime:           {Time.unscaledTime:F1}s");
        sb.AppendLine();
    }

    private static void AppendTextureInventory(StringBuilder sb)
    {
        // FindObjectsOfTypeAll returns every loaded Texture2D, including assets and hidden objects
        // that are not in any scene.
        Texture2D[] allTextures = Resources.FindObjectsOfTypeAll<Texture2D>();

        long totalMemory = 0;
        int readableCount = 0;
        int largeCount = 0;
        int hugeCount = 0;
        int over1024 = 0;
        SortedDictionary<string, (int count, long memory)> byCategory = new();
        List<(string name, int w, int h, string fmt, bool readable, long mem)> largeTextures = new();

        foreach (Texture2D tex in allTextures)
        {
            // Each texture is measured once here. The format grouping below measures them all
            // again.
            long memBytes = Profiler.GetRuntimeMemorySizeLong(tex);
            totalMemory += memBytes;
            if (tex.isReadable) readableCount++;
            int maxDim = Mathf.Max(tex.width, tex.height);
            // The size thresholds are strict: a 512x512 texture counts in neither, 1024x600 counts
            // only as over 512, and 2048x2048 counts in both.
            if (maxDim > 512) largeCount++;
            if (maxDim > 1024) over1024++;

            string category = ClassifyTexture(tex);
            // The first texture of a category seeds a zero tuple. The tuple is a value, so the
            // updated pair must be written back to the dictionary.
            if (!byCategory.ContainsKey(category))
                byCategory[category] = (0, 0);
            (int c, long m) = byCategory[category];
            byCategory[category] = (c + 1, m + memBytes);

            // Only textures above 524288 bytes are listed in detail; the category and format
            // totals still include every texture.
            if (memBytes > 512 * 1024)
                largeTextures.Add((tex.name, tex.width, tex.height, tex.format.ToString(), tex.isReadable, memBytes));
        }

        sb.AppendLine("━━━ TEXTURE2D INVENTORY ━━━");
        sb.AppendLine($"  Total Count:    {allTextures.Length}");
        sb.AppendLine($"  Total Memory:   {MB(totalMemory)} MB");
        sb.AppendLine($"  Readable:       {readableCount} (2x memory cost each)");
        sb.AppendLine($"  Over 512px:     {largeCount}");
        sb.AppendLine($"  Over 1024px:    {over1024}");
        sb.AppendLine();

        sb.AppendLine("  By Category:");
        // Rows are re-sorted by memory, largest first, replacing the dictionary's alphabetical key
        // order.
        foreach (var kvp in byCategory.OrderByDescending(x => x.Value.memory))
            sb.AppendLine($"    {kvp.Key,-32} {kvp.Value.count,4} textures  {MB(kvp.Value.memory),8} MB");
        sb.AppendLine();

        // The textures are grouped by TextureFormat, with each group's memory summed from a fresh
        // GetRuntimeMemorySizeLong call per texture.
        var byFormat = allTextures.GroupBy(t => t.format)
            .Select(g => (format: g.Key, count: g.Count(), memory: g.Sum(t => Profiler.GetRuntimeMemorySizeLong(t))))
            .OrderByDescending(x => x.memory);

        sb.AppendLine("  By Format:");
        foreach (var f in byFormat)
            sb.AppendLine($"    {f.format,-20} {f.count,4} textures  {MB(f.memory),8} MB" +
                $"{(f.format == TextureFormat.RGBA32 || f.format == TextureFormat.RGB24 ? "  ← uncompressed" : "")}");
        sb.AppendLine();

        if (largeTextures.Count > 0)
        {
            // 524288 is below the 1 MB cutoff in FormatKB, so this header reads "512 KB".
            sb.AppendLine($"  Large Textures (>{FormatKB(512 * 1024)}):");
            // Only the 40 largest are printed, so a device with more large textures shows a
            // cut-off list.
            foreach (var t in largeTextures.OrderByDescending(x => x.mem).Take(40))
                sb.AppendLine($"    {t.name,-40} {t.w}x{t.h}  {t.fmt,-14} {(t.readable ? "R" : " ")}  {FormatKB(t.mem)}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The first matching rule wins, so the order decides the category. For example, "EmojiFont
    /// Atlas" lands in Emoji Atlases rather than Fonts, and "Normal_Wall" lands in Mesh Material
    /// Maps rather than Room Surfaces. BuildTimelineSnapshot switches on four of these exact
    /// strings, so renaming one means changing both places.
    /// </summary>
    private static string ClassifyTexture(Texture2D tex)
    {
        // A null name becomes empty, so the Contains calls cannot throw and the texture reaches
        // the unnamed branch.
        string name = tex.name ?? "";

        // The id match comes before the name rules, so atlas pages of emoji fonts count as emoji
        // whatever the pages themselves are called.
        if (emojiAtlasIds is not null && emojiAtlasIds.Contains(tex.GetInstanceID()))
            return "Emoji Atlases";

        if (name.Contains("Emoji") || name.Contains("emoji")) return "Emoji Atlases";

        if (name.Contains("Albedo") || name.Contains("Normal") || name.Contains("Metaln") ||
            name.Contains("Emissive") || name.Contains("baseColor") || name.Contains("metallicRoughness") ||
            name.Contains("occlusionTexture") || name.Contains("normalTexture") || name.Contains("emissiveTexture") ||
            name.StartsWith("Image ")) return "Mesh Material Maps";

        if (name.Contains("font") || name.Contains("Font") || name.Contains("TMP") || name.Contains("Atlas")) return "Fonts";
        if (name.Contains("_Copy") || name.Contains("_Cropped") || name.Contains("_Circle")) return "Runtime Processed";
        if (name.Contains("Sprite") || name.Contains("ICO_") || name.Contains("Btn")) return "UI Sprites";
        if (name.Contains("particle") || name.Contains("Particle")) return "Particles";
        if (name.Contains("Wall") || name.Contains("Floor") || name.Contains("Ceiling")) return "Room Surfaces";

        // Textures that are unnamed or named with the default "Texture2D" prefix are split by
        // readability and format. Readable RGB24 or RGBA32 counts as runtime loaded; anything else
        // counts as generated.
        if (name.StartsWith("Texture2D") || string.IsNullOrEmpty(name))
        {
            if (tex.isReadable && (tex.format == TextureFormat.RGB24 || tex.format == TextureFormat.RGBA32))
                return "Runtime Loaded (readable)";
            return "Runtime Generated (unnamed)";
        }

        return "Other (named)";
    }

    private static void RebuildEmojiAtlasIdSet()
    {
        // A new set on each call means atlases destroyed since the last rebuild drop out instead
        // of lingering.
        emojiAtlasIds = new HashSet<int>();
        TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        foreach (TMP_FontAsset font in fonts)
        {
            // Unity's overloaded null check also skips fonts that have been destroyed but are
            // still returned as references.
            if (font == null) continue;
            if (font.name.Contains("Emoji") || font.name.Contains("emoji"))
                CollectAtlasIds(font);
        }
    }

    /// <summary>
    /// Adds to the shared emojiAtlasIds set, so it must only be called after RebuildEmojiAtlasIdSet
    /// has created that set.
    /// </summary>
    private static void CollectAtlasIds(TMP_FontAsset font)
    {
        if (font.atlasTextures is null) return;
        foreach (Texture2D tex in font.atlasTextures)
            if (tex != null) emojiAtlasIds.Add(tex.GetInstanceID());
    }

    private static void AppendEmojiAtlasDetail(StringBuilder sb)
    {
        sb.AppendLine("━━━ EMOJI ATLAS DETAIL ━━━");
        // This uses the same font-name filter as RebuildEmojiAtlasIdSet but works from the fonts
        // directly, not from the id set.
        TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

        long grandTotal = 0;
        int grandPages = 0;

        foreach (TMP_FontAsset font in fonts)
        {
            if (font == null) continue;
            if (!font.name.Contains("Emoji") && !font.name.Contains("emoji")) continue;

            // Totals are passed by ref so each font's subtotal and page count add up into the
            // section's TOTAL line.
            AppendFontAtlasInfo(sb, font, ref grandTotal, ref grandPages);
        }

        sb.AppendLine($"  ─────────────────────────────────────────");
        sb.AppendLine($"  TOTAL: {grandPages} atlas pages, {MB(grandTotal)} MB");
        sb.AppendLine();
    }

    private static void AppendFontAtlasInfo(
        StringBuilder sb, TMP_FontAsset font,
        ref long grandTotal, ref int grandPages)
    {
        Texture2D[] atlases = font.atlasTextures;
        // Null tables count as zero, so fonts with no atlases still get a Font line with a 0 KB
        // subtotal.
        int pageCount = atlases?.Length ?? 0;
        int glyphCount = font.glyphTable?.Count ?? 0;
        int charCount = font.characterTable?.Count ?? 0;

        long fontTotal = 0;

        sb.AppendLine($"  Font: {font.name}");
        sb.AppendLine($"    Population: {font.atlasPopulationMode} | Glyphs: {glyphCount} | Chars: {charCount} | Pages: {pageCount}");

        if (atlases is not null)
        {
            for (int i = 0; i < atlases.Length; i++)
            {
                Texture2D atlas = atlases[i];
                // A null page is reported but adds no memory. It still counts in pageCount because
                // that value is the array length; for example, three entries with one null give
                // Pages: 3 but only two sizes summed.
                if (atlas == null) { sb.AppendLine($"    Page {i}: null"); continue; }

                long mem = Profiler.GetRuntimeMemorySizeLong(atlas);
                fontTotal += mem;
                // Index 0 is labelled the main page and every later index is labelled overflow.
                string pageLabel = i == 0 ? "main" : "overflow";
                sb.AppendLine($"    Page {i} ({pageLabel}): {atlas.width}x{atlas.height}  {atlas.format}  {(atlas.isReadable ? "R" : " ")}  {FormatKB(mem)}  \"{atlas.name}\"");
            }
        }

        sb.AppendLine($"    Subtotal: {FormatKB(fontTotal)}");
        grandTotal += fontTotal;
        grandPages += pageCount;
    }

    private static void AppendRenderTextureInventory(StringBuilder sb)
    {
        RenderTexture[] allRTs = Resources.FindObjectsOfTypeAll<RenderTexture>();
        long totalMem = 0;

        sb.AppendLine("━━━ RENDERTEXTURE INVENTORY ━━━");
        sb.AppendLine($"  Total Count: {allRTs.Length}");

        // The width is cast to long so the pixel-area product used for sorting is computed in
        // 64-bit.
        foreach (RenderTexture rt in allRTs.OrderByDescending(r => (long)r.width * r.height))
        {
            long mem = Profiler.GetRuntimeMemorySizeLong(rt);
            totalMem += mem;
            sb.AppendLine($"    {rt.name,-36} {rt.width}x{rt.height}  {rt.format,-16} AA:{rt.antiAliasing}  {FormatKB(mem)}");
        }

        // The whole-MB total is prefixed with "~"; like every MB value here it is truncated by
        // integer division.
        sb.AppendLine($"  Total Memory: ~{MB(totalMem)} MB");
        sb.AppendLine();
    }

    private static void AppendAudioClipInventory(StringBuilder sb)
    {
        AudioClip[] allClips = Resources.FindObjectsOfTypeAll<AudioClip>();
        long totalMem = 0;

        sb.AppendLine("━━━ AUDIOCLIP INVENTORY ━━━");
        sb.AppendLine($"  Total Count: {allClips.Length}");

        List<(string name, float dur, int ch, int freq, long mem, string state)> clips = new();
        foreach (AudioClip clip in allClips)
        {
            long mem = Profiler.GetRuntimeMemorySizeLong(clip);
            totalMem += mem;
            // loadState is printed as its enum name, showing whether the clip's data is currently
            // loaded.
            string state = clip.loadState.ToString();
            clips.Add((clip.name, clip.length, clip.channels, clip.frequency, mem, state));
        }

        // Only the 20 largest clips are listed, but Total Memory covers every clip found.
        foreach (var c in clips.OrderByDescending(x => x.mem).Take(20))
            sb.AppendLine($"    {c.name,-36} {c.dur:F1}s  {c.ch}ch {c.freq}Hz  {c.state,-8}  {FormatKB(c.mem)}");

        sb.AppendLine($"  Total Memory: ~{MB(totalMem)} MB");
        sb.AppendLine();
    }

    private static void AppendMaterialInventory(StringBuilder sb)
    {
        Material[] mats = Resources.FindObjectsOfTypeAll<Material>();

        // Materials with a missing shader are grouped under the literal key "null". Groups are
        // ranked by material count, not by memory.
        var byShader = mats.GroupBy(m => m.shader?.name ?? "null")
            .OrderByDescending(g => g.Count());

        sb.AppendLine("━━━ MATERIAL INVENTORY ━━━");
        sb.AppendLine($"  Total Count: {mats.Length}");
        sb.AppendLine("  By Shader:");
        // Only the 15 most common shaders are printed.
        foreach (var group in byShader.Take(15))
            sb.AppendLine($"    {group.Key,-44} {group.Count(),4}");
        sb.AppendLine();
    }

    private static void AppendMeshInventory(StringBuilder sb)
    {
        Mesh[] meshes = Resources.FindObjectsOfTypeAll<Mesh>();
        long totalVerts = 0;
        long totalMem = 0;

        foreach (Mesh m in meshes)
        {
            totalVerts += m.vertexCount;
            totalMem += Profiler.GetRuntimeMemorySizeLong(m);
        }

        sb.AppendLine("━━━ MESH INVENTORY ━━━");
        sb.AppendLine($"  Total Count:    {meshes.Length}");
        sb.AppendLine($"  Total Vertices: {totalVerts:N0}");
        sb.AppendLine($"  Total Memory:   {MB(totalMem)} MB");

        // The 15 meshes with the most vertices are listed, and each one's memory is measured again
        // for its row.
        foreach (Mesh m in meshes.OrderByDescending(m => m.vertexCount).Take(15))
            sb.AppendLine($"    {m.name,-40} {m.vertexCount,8} verts  {FormatKB(Profiler.GetRuntimeMemorySizeLong(m))}");
        sb.AppendLine();
    }

    private static void AppendStaticCaches(StringBuilder sb)
    {
        sb.AppendLine("━━━ STATIC CACHES ━━━");

        // Types and fields are found by name strings at runtime. A renamed type or field shows
        // "(type not found)" or "(field not found)" in the report instead of breaking the build.
        AppendCacheViaReflection(sb, "UI.Internal.RecentGames.GameCoverLoader", "TextureCache", "GameCoverLoader.TextureCache");
        AppendCacheViaReflection(sb, "UI.Internal.RecentGames.ProfileImageLoader", "cache", "ProfileImageLoader.cache");
        AppendCacheViaReflection(sb, "ImageProcessingUtils", "fileCache", "ImageProcessingUtils.fileCache");

        sb.AppendLine();
    }

    private static void AppendRenderedImageCache(StringBuilder sb)
    {
        sb.AppendLine("━━━ RENDEREDIMAGE CACHE ━━━");

        AIGameDefinition game = AIGameDefinition.CurrentGame;
        // With no active game the section still prints its header and a blank line, so the report
        // layout stays the same.
        if (game is null) { sb.AppendLine("  No active game"); sb.AppendLine(); return; }

        int cached = 0;
        int total = 0;
        long cacheMem = 0;

        foreach (AIVisualBase visual in game.Visuals)
        {
            if (visual is null) continue;
            total++;

            // The texture is read straight from the private field, so visuals whose image is not
            // in memory simply count as not loaded.
            Texture2D rendered = GetRenderedImageWithoutLoad(visual);
            if (rendered != null)
            {
                cached++;
                cacheMem += Profiler.GetRuntimeMemorySizeLong(rendered);
            }
        }

        sb.AppendLine($"  Visuals Total:  {total}");
        sb.AppendLine($"  Cached in RAM:  {cached} ({MB(cacheMem)} MB)");
        sb.AppendLine($"  Not loaded:     {total - cached}");
        sb.AppendLine();
    }

    /// <summary>
    /// Looks up the private instance field "renderedImage" on each call. A missing field gives null
    /// through the ?. operator, and any reflection exception is swallowed into null, which callers
    /// count as not cached.
    /// </summary>
    private static Texture2D GetRenderedImageWithoutLoad(AIVisualBase visual)
    {
        try
        {
            FieldInfo field = typeof(AIVisualBase).GetField("renderedImage",
                BindingFlags.Instance | BindingFlags.NonPublic);
            return field?.GetValue(visual) as Texture2D;
        }
        catch
        {
            return null;
        }
    }

    private static void AppendCacheViaReflection(StringBuilder sb, string typeName, string fieldName, string displayName)
    {
        try
        {
            // Scans every loaded assembly. An assembly whose GetTypes throws is treated as having
            // no types, and the first type whose full or simple name matches is used.
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .FirstOrDefault(t => t.FullName == typeName || t.Name == typeName);

            if (type is null) { sb.AppendLine($"  {displayName}: (type not found)"); return; }

            FieldInfo field = type.GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (field is null) { sb.AppendLine($"  {displayName}: (field not found)"); return; }

            // The field is static, so GetValue is given a null target.
            object value = field.GetValue(null);
            if (value is IDictionary dict)
            {
                long totalBytes = 0;
                foreach (object val in dict.Values)
                {
                    // Only Texture2D values add bytes. A dictionary with 10 entries of which 4 are
                    // textures prints "10 entries" with the size of those 4.
                    if (val is Texture2D tex) totalBytes += Profiler.GetRuntimeMemorySizeLong(tex);
                }
                sb.AppendLine($"  {displayName}: {dict.Count} entries, ~{MB(totalBytes)} MB");
            }
            else
            {
                sb.AppendLine($"  {displayName}: (not a dictionary)");
            }
        }
        catch (Exception e)
        {
            // Any failure is written inline as the section's line, so the rest of the report still
            // builds.
            sb.AppendLine($"  {displayName}: (error: {e.Message})");
        }
    }

    private static void AppendQualitySettings(StringBuilder sb)
    {
        sb.AppendLine("━━━ QUALITY & RENDERING ━━━");
        int level = QualitySettings.GetQualityLevel();
        // The current level indexes the names array to print the level's display name.
        sb.AppendLine($"  Quality Level:    {level} ({QualitySettings.names[level]})");
        sb.AppendLine($"  Target FPS:       {Application.targetFrameRate}");
        sb.AppendLine($"  VSync:            {QualitySettings.vSyncCount}");
        sb.AppendLine($"  Shadow Resolution:{QualitySettings.shadowResolution}");
        sb.AppendLine($"  Shadows:          {QualitySettings.shadows}");
        sb.AppendLine($"  Aniso Filtering:  {QualitySettings.anisotropicFiltering}");
        sb.AppendLine($"  Mipmap Limit:     {QualitySettings.globalTextureMipmapLimit}");
        sb.AppendLine($"  Screen Res:       {Screen.width}x{Screen.height} @{Screen.dpi:F0}dpi");
        sb.AppendLine($"  Render Pipeline:  {UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline?.name ?? "null"}");
        sb.AppendLine();
    }

    private static void AppendGenerationState(StringBuilder sb)
    {
        sb.AppendLine("━━━ GENERATION STATE ━━━");

        AudioManager audioManager = Singleton<AudioManager>.Obj;
        // The type pattern covers a missing AudioManager, a null Generation and a Generation of
        // another type with the same fallback line.
        if (audioManager?.Generation is AudioGeneration gen)
        {
            // Clip lengths are in seconds with one decimal; a missing clip prints "null".
            sb.AppendLine($"  BG Music:         {(gen.CurrentBackgroundMusic != null ? $"{gen.CurrentBackgroundMusic.length:F1}s" : "null")}");
            sb.AppendLine($"  Theme Music:      {(gen.CurrentThemeMusic != null ? $"{gen.CurrentThemeMusic.length:F1}s" : "null")}");
            sb.AppendLine($"  Gen BG Music:     {gen.IsGeneratingBackgroundMusic}");
            sb.AppendLine($"  Gen Theme:        {gen.IsGeneratingThemeMusic}");
        }
        else
        {
            sb.AppendLine("  AudioGeneration:  not available");
        }

        sb.AppendLine($"  Current Game ID:  {AIGameDefinition.CurrentGameId ?? "none"}");

        GameManager gm = Singleton<GameManager>.Obj;
        // The checks run in order, so Generating wins over Playing, and Idle/Companion is used
        // only when neither flag is set.
        string state = gm == null ? "no GameManager" : gm.IsGenerating ? "Generating" : gm.IsGameStarted ? "Playing" : "Idle/Companion";
        sb.AppendLine($"  Game State:       {state}");
        sb.AppendLine();
    }

    /// <summary>
    /// Sweeps all Unity objects to build a reconciliation table showing where
    /// memory is going. Highlights the gap between total allocated and mono heap.
    /// </summary>
    private static void AppendMemoryReconciliation(StringBuilder sb)
    {
        sb.AppendLine("━━━ MEMORY RECONCILIATION ━━━");
        long totalAlloc = Profiler.GetTotalAllocatedMemoryLong();
        long totalReserved = Profiler.GetTotalReservedMemoryLong();
        long monoUsed = Profiler.GetMonoUsedSizeLong();
        long monoHeap = Profiler.GetMonoHeapSizeLong();
        long gfxDriver = Profiler.GetAllocatedMemoryForGraphicsDriver();
        // The Texture memory counters are unsigned, so they are cast to long to mix with the other
        // signed totals.
        long textureCurMem = (long)Texture.currentTextureMemory;
        long textureNonStreamMem = (long)Texture.nonStreamingTextureMemory;
        long textureDesiredMem = (long)Texture.desiredTextureMemory;
        long textureTotalMem = (long)Texture.totalTextureMemory;

        // Sweeps every loaded Unity object of every type, so the texture and mesh sums here
        // include all loaded instances, not just those in scenes.
        Object[] allObjects = Resources.FindObjectsOfTypeAll<Object>();
        Dictionary<string, (int count, long mem)> byType = new();
        long unityObjectTotal = 0;
        long readableTexMem = 0;
        int readableTexCount = 0;
        long readonlyTexMem = 0;
        int readonlyTexCount = 0;
        long readWriteMeshMem = 0;
        int readWriteMeshCount = 0;
        long readonlyMeshMem = 0;
        int readonlyMeshCount = 0;

        foreach (Object obj in allObjects)
        {
            if (obj == null) continue;
            long mem = Profiler.GetRuntimeMemorySizeLong(obj);
            unityObjectTotal += mem;

            // Keyed by the simple type name, so same-named types from different namespaces share
            // one row.
            string typeName = obj.GetType().Name;
            if (!byType.ContainsKey(typeName)) byType[typeName] = (0, 0);
            var entry = byType[typeName];
            byType[typeName] = (entry.count + 1, entry.mem + mem);

            // Each Texture2D and Mesh is split by isReadable. Other object types only feed the
            // per-type table and the grand total.
            if (obj is Texture2D tex)
            {
                if (tex.isReadable) { readableTexMem += mem; readableTexCount++; }
                else { readonlyTexMem += mem; readonlyTexCount++; }
            }
            else if (obj is Mesh mesh)
            {
                if (mesh.isReadable) { readWriteMeshMem += mem; readWriteMeshCount++; }
                else { readonlyMeshMem += mem; readonlyMeshCount++; }
            }
        }

        // Memory Unity reports as allocated but that neither object sizes nor the managed heap
        // account for. For example, 900 MB allocated, 500 MB of objects and 120 MB of mono gives a
        // 280 MB gap.
        long rawGap = totalAlloc - unityObjectTotal - monoUsed;
        long readableGpu = readableTexMem;
        long readWriteMeshGpu = readWriteMeshMem;
        long textureAllocDelta = totalReserved - totalAlloc;
        // The gap breakdown assumes each readable texture and mesh holds a second copy equal to
        // its reported size. The allocator pool delta is printed but left out, so with 60 MB of
        // readable textures and 20 MB of read/write meshes the 280 MB gap leaves 200 MB unknown.
        long explainedTotal = readableGpu + readWriteMeshGpu;
        long trueUnknown = rawGap - explainedTotal;

        sb.AppendLine($"  ── Totals ──");
        // MB truncates toward zero, so 1.9 MB prints as 1 and a small negative gap can print as 0.
        sb.AppendLine($"  Unity Total Allocated:            {MB(totalAlloc),6} MB");
        sb.AppendLine($"  Unity Total Reserved:             {MB(totalReserved),6} MB");
        sb.AppendLine($"  Mono Used (managed heap):         {MB(monoUsed),6} MB");
        sb.AppendLine($"  Mono Heap (reserved):             {MB(monoHeap),6} MB");
        sb.AppendLine($"  GFX Driver (0 on iOS/Metal):      {MB(gfxDriver),6} MB");
        sb.AppendLine($"  Sum of ALL Unity Objects:          {MB(unityObjectTotal),6} MB  ({allObjects.Length} objects)");
        sb.AppendLine($"  RAW GAP (alloc - objects - mono): {MB(rawGap),6} MB");
        sb.AppendLine();

        sb.AppendLine($"  ── GPU Texture Memory (Unity counters) ──");
        sb.AppendLine($"  Texture.currentTextureMemory:     {MB(textureCurMem),6} MB  (actual GPU+CPU right now)");
        sb.AppendLine($"  Texture.nonStreamingTextureMemory:{MB(textureNonStreamMem),6} MB  (non-streaming Tex2D+Cube)");
        sb.AppendLine($"  Texture.desiredTextureMemory:     {MB(textureDesiredMem),6} MB");
        sb.AppendLine($"  Texture.totalTextureMemory:       {MB(textureTotalMem),6} MB  (if all mips loaded)");
        sb.AppendLine($"  Our Tex2D sum (GetRuntimeMem):    {MB(readableTexMem + readonlyTexMem),6} MB");
        // Unity's current texture counter minus the Texture2D runtime sizes summed in this sweep.
        sb.AppendLine($"  Delta (current - our sum):        {MB(textureCurMem - readableTexMem - readonlyTexMem),6} MB  ← GPU copies not in GetRuntimeMem");
        sb.AppendLine();

        sb.AppendLine($"  ── Gap Breakdown ──");
        sb.AppendLine($"  Readable Tex2D GPU copies:        {MB(readableGpu),6} MB  ({readableTexCount} readable textures × reported size)");
        sb.AppendLine($"  Read/Write Mesh GPU copies:       {MB(readWriteMeshGpu),6} MB  ({readWriteMeshCount} R/W meshes × reported size)");
        sb.AppendLine($"  Allocator pool (reserved-alloc):  {MB(textureAllocDelta),6} MB");
        sb.AppendLine($"  ────────────────────────────────────────");
        sb.AppendLine($"  Explained:                        {MB(explainedTotal),6} MB");
        sb.AppendLine($"  TRUE UNKNOWN (gap - explained):   {MB(trueUnknown),6} MB  ← Unity internals, job system, native allocs");
        sb.AppendLine();

        sb.AppendLine($"  ── Readable vs Non-Readable Textures ──");
        // The GPU column repeats the CPU figure, and TOTAL(est) is simply twice the readable
        // texture memory.
        sb.AppendLine($"  Readable:     {readableTexCount,4} textures  CPU:{MB(readableTexMem),6} MB  GPU(est):{MB(readableTexMem),6} MB  TOTAL(est):{MB(readableTexMem * 2),6} MB");
        sb.AppendLine($"  Non-Readable: {readonlyTexCount,4} textures  GPU only:{MB(readonlyTexMem),6} MB");
        sb.AppendLine();

        sb.AppendLine($"  ── Mesh Readability ──");
        sb.AppendLine($"  Read/Write:   {readWriteMeshCount,4} meshes  CPU:{MB(readWriteMeshMem),6} MB  GPU(est):{MB(readWriteMeshMem),6} MB  TOTAL(est):{MB(readWriteMeshMem * 2),6} MB");
        sb.AppendLine($"  Read-Only:    {readonlyMeshCount,4} meshes  GPU only:{MB(readonlyMeshMem),6} MB");
        sb.AppendLine();

        sb.AppendLine($"  Top 25 types by memory:");
        // Only the 25 types with the most memory are printed; the object count above still covers
        // all of them.
        foreach (var kvp in byType.OrderByDescending(x => x.Value.mem).Take(25))
            sb.AppendLine($"    {kvp.Key,-30} {kvp.Value.count,5} objects  {MB(kvp.Value.mem),6} MB");
        sb.AppendLine();
    }

    /// <summary>
    /// Repeats the reconciliation sweep and formulas in compact form for timeline lines. It must
    /// stay in step with AppendMemoryReconciliation for the timeline and the final report to agree.
    /// </summary>
    private static (long unityObjSum, long gap, long texGpu, long meshGpu, long texCurMem, long unknown) BuildReconciliationCompact()
    {
        long totalAlloc = Profiler.GetTotalAllocatedMemoryLong();
        long monoUsed = Profiler.GetMonoUsedSizeLong();
        long textureCurMem = (long)Texture.currentTextureMemory;

        long unityObjectTotal = 0;
        long readableTexMem = 0;
        long readWriteMeshMem = 0;

        foreach (Object obj in Resources.FindObjectsOfTypeAll<Object>())
        {
            if (obj == null) continue;
            long mem = Profiler.GetRuntimeMemorySizeLong(obj);
            unityObjectTotal += mem;
            // Because of the else-if, a readable texture never reaches the mesh test, and
            // non-readable textures fall through to a type test they fail.
            if (obj is Texture2D tex && tex.isReadable) readableTexMem += mem;
            else if (obj is Mesh mesh && mesh.isReadable) readWriteMeshMem += mem;
        }

        long gap = totalAlloc - unityObjectTotal - monoUsed;
        long explained = readableTexMem + readWriteMeshMem;
        long trueUnknown = gap - explained;

        return (unityObjectTotal, gap, readableTexMem, readWriteMeshMem, textureCurMem, trueUnknown);
    }

    private static void AppendQuickSummary(StringBuilder sb)
    {
        long allocated = Profiler.GetTotalAllocatedMemoryLong();
        long gfx = Profiler.GetAllocatedMemoryForGraphicsDriver();

        Texture2D[] textures = Resources.FindObjectsOfTypeAll<Texture2D>();
        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        RenderTexture[] rts = Resources.FindObjectsOfTypeAll<RenderTexture>();

        int readable = textures.Count(t => t.isReadable);
        int largeTex = textures.Count(t => Mathf.Max(t.width, t.height) > 512);

        // Free memory is estimated the same way as in the overview: device RAM minus Unity's
        // reserved memory.
        sb.AppendLine($"<b>Memory:</b> {MB(allocated)} MB alloc, {MB(gfx)} MB GFX | Est. free: {SystemInfo.systemMemorySize - MB(Profiler.GetTotalReservedMemoryLong())} MB");
        sb.AppendLine($"<b>Tex2D:</b>  {textures.Length} total, {readable} readable, {largeTex} >512px");
        sb.AppendLine($"<b>RT:</b>     {rts.Length} | <b>Audio:</b> {clips.Length} clips");
        // FPS comes from a single frame's unscaled delta, so a 0.02 s frame prints 50. It is an
        // instant reading, not an average.
        sb.AppendLine($"<b>Quality:</b> {QualitySettings.names[QualitySettings.GetQualityLevel()]} | FPS: {1f / Time.unscaledDeltaTime:F0} | GC0: {GC.CollectionCount(0)}");
    }

    #endregion Report Sections

    #region Auto-Capture / Timeline

    private static string BuildTimelineSnapshot(int index)
    {
        // Rebuilt on every snapshot so emoji fonts loaded between snapshots are classified
        // correctly.
        RebuildEmojiAtlasIdSet();

        long alloc = Profiler.GetTotalAllocatedMemoryLong();
        long reserved = Profiler.GetTotalReservedMemoryLong();
        long monoUsed = Profiler.GetMonoUsedSizeLong();
        long gfx = Profiler.GetAllocatedMemoryForGraphicsDriver();

        Texture2D[] textures = Resources.FindObjectsOfTypeAll<Texture2D>();
        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        RenderTexture[] rts = Resources.FindObjectsOfTypeAll<RenderTexture>();
        int readable = textures.Count(t => t.isReadable);
        int large = textures.Count(t => Mathf.Max(t.width, t.height) > 512);
        float fps = 1f / Time.unscaledDeltaTime;

        long texMem = 0;
        long emojiMem = 0;
        long meshMatMem = 0;
        long rtLoadedMem = 0;
        long rtGenMem = 0;
        int emojiCount = 0;
        foreach (Texture2D tex in textures)
        {
            long m = Profiler.GetRuntimeMemorySizeLong(tex);
            texMem += m;
            // Only four categories are tallied separately; textures in other categories, such as
            // Fonts or UI Sprites, count only toward texMem.
            string cat = ClassifyTexture(tex);
            switch (cat)
            {
                case "Emoji Atlases": emojiMem += m; emojiCount++; break;
                case "Mesh Material Maps": meshMatMem += m; break;
                case "Runtime Loaded (readable)": rtLoadedMem += m; break;
                case "Runtime Generated (unnamed)": rtGenMem += m; break;
            }
        }

        int cachedVis = 0;
        AIGameDefinition game = AIGameDefinition.CurrentGame;
        if (game is not null)
        {
            foreach (AIVisualBase visual in game.Visuals)
            {
                if (visual is not null && GetRenderedImageWithoutLoad(visual) != null) cachedVis++;
            }
        }

        long audioMem = 0;
        foreach (AudioClip clip in clips)
            audioMem += Profiler.GetRuntimeMemorySizeLong(clip);

        GameManager gm = Singleton<GameManager>.Obj;
        string state = gm == null ? "?" : gm.IsGenerating ? "Gen" : gm.IsGameStarted ? "Play" : "Idle";

        // A second full object sweep, so each snapshot scans every loaded object more than once.
        var (unitySum, reconGap, rTexGpu, rwMeshGpu, textureCur, unknownGap) = BuildReconciliationCompact();

        // The fields follow the column header written in RunAutoCapture, so a change to one must
        // be mirrored in the other.
        string line = $"[{index,3}] {DateTime.Now:HH:mm:ss} | " +
            $"Alloc:{MB(alloc),5} Res:{MB(reserved),5} Mono:{MB(monoUsed),4} GFX:{MB(gfx),4} | " +
            $"Tex:{textures.Length,4}({MB(texMem),4}MB r:{readable} >512:{large}) " +
            $"RT:{rts.Length,3} Clip:{clips.Length,3}({MB(audioMem),3}MB) | " +
            $"Emoji:{emojiCount}({MB(emojiMem)}MB) Mesh:{MB(meshMatMem)}MB " +
            $"RtLoad:{MB(rtLoadedMem)}MB RtGen:{MB(rtGenMem)}MB RI:{cachedVis} | " +
            $"ObjSum:{MB(unitySum)}MB Gap:{MB(reconGap)}MB " +
            $"[rTexGPU:{MB(rTexGpu)}MB rwMeshGPU:{MB(rwMeshGpu)}MB " +
            $"TexCur:{MB(textureCur)}MB Unk:{MB(unknownGap)}MB] | " +
            $"FPS:{fps,5:F0} GC0:{GC.CollectionCount(0)} " +
            $"State:{state}";

        return line;
    }

    /// <summary>
    /// Resets the shared line list and writes the header, then takes snapshots until the flag is
    /// cleared. The first snapshot is taken immediately and each later one follows a full delay.
    /// </summary>
    private static async UniTaskVoid RunAutoCapture()
    {
        timelineLines.Clear();
        timelineLines.Add($"Timeline started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        timelineLines.Add($"Device: {SystemInfo.deviceModel} | RAM: {SystemInfo.systemMemorySize}MB | VRAM: {SystemInfo.graphicsMemorySize}MB");
        timelineLines.Add(new string('─', 200));
        timelineLines.Add("[  #] Time     | Alloc  Res    Mono  GFX  | Textures(mem readable >512)  RTs  Clips(mem)  | Emoji  MeshMat  RtLoaded  RtGen  RI | ObjSum  Gap [rTexGPU  rwMeshGPU  TexCur  Unk] | FPS   GC  State");
        timelineLines.Add(new string('─', 200));

        while (isAutoCapturing)
        {
            string line = BuildTimelineSnapshot(autoCaptureCount);
            timelineLines.Add(line);
            Debug.Log($"{LOG_TAG} {line}");
            autoCaptureCount++;
            // ignoreTimeScale keeps the interval in real seconds, so a zero Time.timeScale does
            // not stall capture.
            await UniTask.Delay(TimeSpan.FromSeconds(autoCaptureInterval), ignoreTimeScale: true);
        }
    }

    /// <summary>
    /// Clears the flag first, then builds, saves and shares the report on the caller's frame. The
    /// loop notices the flag only when its pending delay ends, so it adds no further lines.
    /// </summary>
    private static void StopAutoCapture()
    {
        isAutoCapturing = false;

        Debug.Log($"{LOG_TAG} Auto-capture stopped after {autoCaptureCount} snapshots. Building report...");
        StringBuilder sb = new(4096);

        sb.AppendLine("╔══════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║            PELNORO MEMORY TIMELINE REPORT                ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════╝");
        sb.AppendLine();

        foreach (string line in timelineLines)
            sb.AppendLine(line);

        sb.AppendLine();
        sb.AppendLine("═══════════════════ FINAL FULL SNAPSHOT ═══════════════════");
        sb.AppendLine();

        // A full report is appended after the timeline so the file ends with the detailed state at
        // the moment capture stopped.
        string fullReport = BuildFullReport();
        sb.Append(fullReport);
        string reportText = sb.ToString();

        string path = SaveReport(reportText, "MemoryTimeline");
        NativeShareUtils.ShareSingleFile(path, "text/plain", "PelnoRo Memory Timeline", "Share Timeline");

        // Clearing after sharing releases the accumulated lines; the next start clears the list
        // again anyway.
        timelineLines.Clear();
    }

    #endregion Auto-Capture / Timeline

    #region File I/O

    /// <summary>
    /// The folder is created if missing. The file name has one-second resolution, so two saves with
    /// the same prefix within one second write to the same path and the later one replaces the
    /// earlier.
    /// </summary>
    private static string SaveReport(string report, string prefix = null)
    {
        prefix ??= REPORT_FILENAME;
        string dir = Path.Combine(Application.persistentDataPath, "MobileLogs");
        Directory.CreateDirectory(dir);

        string path = Path.Combine(dir, $"{prefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
        File.WriteAllText(path, report);
        return path;
    }

    #endregion File I/O

    #region Utilities

    /// <summary>
    /// Whole mebibytes by integer division, so 3,000,000 bytes gives 2.
    /// </summary>
    private static long MB(long bytes) => bytes / 1048576;

    private static string FormatKB(long bytes)
    {
        // From 1 MiB upward the value is shown in MB with one decimal; below that it is shown in
        // whole KB. For example, 1,572,864 bytes prints "1.5 MB" and 700,000 bytes prints "684
        // KB".
        return bytes >= 1048576 ? $"{bytes / 1048576f:F1} MB" : $"{bytes / 1024f:F0} KB";
    }

    #endregion Utilities
}

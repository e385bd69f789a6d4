/*
 * Draws a runtime overlay of frame rate and memory use, and can write the same numbers to the
 * console or to a caller's text. Update refreshes one cached MemoryMetrics snapshot, at most once
 * per updateInterval and only while the panel is shown. OnGUI then lays out the panel top to
 * bottom from that snapshot. UpdateMetrics fills the engine and system totals first, then
 * UpdateAssetMetrics scans every loaded texture, mesh, clip, material, shader and font to size
 * each category. The static dev commands reach the single live instance through Instance, which
 * AutoInitialize creates after the first scene load if none exists.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using TMPro;

/// <summary>
/// Comprehensive runtime performance metrics display showing FPS and memory usage per context.
/// Toggle with F3 key or DevTools command.
/// </summary>
[DevCommands]
public class PerformanceMetricsUI : MonoBehaviour
{
    [Header("Display Settings")]
    [SerializeField] private bool showUI = false;
    [SerializeField] private KeyCode toggleKey = KeyCode.F3;
    /// <summary>
    /// Seconds of unscaled time between refreshes, so the panel keeps updating while Time.timeScale
    /// is zero.
    /// </summary>
    [SerializeField] private float updateInterval = 0.5f;
    
    [Header("Visual Style")]
    [SerializeField] private int panelWidth = 450;
    /// <summary>
    /// Panel size in pixels; the bar widths and the asset column width are all derived from
    /// panelWidth, so changing it resizes them too.
    /// </summary>
    [SerializeField] private int panelHeight = 700;
    [SerializeField] private int barHeight = 22;
    [SerializeField] private int padding = 14;
    
    /// <summary>
    /// Every solid rectangle is the 1x1 white texture tinted through GUI.color with one of these
    /// colors, so no other textures are needed for fills.
    /// </summary>
    private readonly Color bgColor = new Color(0.05f, 0.05f, 0.08f, 0.95f);
    private readonly Color headerBg = new Color(0.08f, 0.12f, 0.18f, 1f);
    private readonly Color borderColor = new Color(0.2f, 0.6f, 0.9f, 0.6f);
    private readonly Color textColor = new Color(0.9f, 0.95f, 1f, 1f);
    private readonly Color dimTextColor = new Color(0.6f, 0.7f, 0.8f, 1f);
    
    // Memory-specific colors
    private readonly Color cpuMemColor = new Color(0.3f, 0.7f, 1f, 1f);
    private readonly Color gpuMemColor = new Color(1f, 0.4f, 0.7f, 1f);
    private readonly Color texturesColor = new Color(0.9f, 0.5f, 0.2f, 1f);
    private readonly Color meshesColor = new Color(0.4f, 0.9f, 0.5f, 1f);
    private readonly Color animationsColor = new Color(0.8f, 0.4f, 1f, 1f);
    private readonly Color audioColor = new Color(1f, 0.8f, 0.2f, 1f);
    private readonly Color monoColor = new Color(0.5f, 0.9f, 0.9f, 1f);
    private readonly Color otherColor = new Color(0.7f, 0.7f, 0.7f, 1f);
    
    /// <summary>
    /// Snapshot read by every Draw method and by the log commands. It holds all zeros until the
    /// first refresh, so the bars start empty.
    /// </summary>
    private MemoryMetrics cachedMetrics;
    /// <summary>
    /// Unscaled time of the last refresh. It starts at zero, so the first refresh happens on the
    /// first shown frame once half a second has passed since startup.
    /// </summary>
    private float lastUpdateTime;
    
    // GUI styles
    private GUIStyle headerStyle;
    private GUIStyle labelStyle;
    private GUIStyle valueStyle;
    private GUIStyle categoryStyle;
    private GUIStyle barBgStyle;
    /// <summary>
    /// Created lazily in InitializeStyles and destroyed in CleanupTextures; barBgTex and
    /// gradientTex are only ever destroyed here.
    /// </summary>
    private Texture2D whiteTex;
    private Texture2D barBgTex;
    private Texture2D gradientTex;
    /// <summary>
    /// Guards InitializeStyles so the styles and whiteTex are built once, on the first OnGUI call
    /// that draws the panel.
    /// </summary>
    private bool stylesInitialized;
    private Rect windowRect;
    
    /// <summary>
    /// The one live component, set in Awake and cleared in OnDestroy; the static commands do
    /// nothing useful while it is null.
    /// </summary>
    public static PerformanceMetricsUI Instance { get; private set; }
    
    /// <summary>
    /// Value type holding one refresh. Sizes are whole megabytes, each floored by integer division
    /// of a byte count, so 1,572,864 bytes becomes 1 MB.
    /// </summary>
    public struct MemoryMetrics
    {
        // System-level memory (from native OS)
        public long SystemMemoryMB;
        public long AvailableMemoryMB;
        
        // Unity allocated memory by category
        public long TotalAllocatedMB;
        public long TotalReservedMB;
        public long GraphicsMemoryMB;    // GPU memory
        public long MonoHeapMB;          // Managed heap
        public long MonoUsedMB;          // Used managed memory
        
        // Memory by asset type
        public long TextureMemoryMB;
        public long MeshMemoryMB;
        public long AudioMemoryMB;
        public long AnimationMemoryMB;
        public long MaterialMemoryMB;
        public long ShaderMemoryMB;
        public long FontMemoryMB;
        public long RenderTextureMemoryMB;
        public long OtherMemoryMB;
        
        // GPU-specific memory breakdown
        public long TextureGpuMB;
        public long TextureCpuMB;
        public long MeshGpuMB;
        public long MeshCpuMB;
        
        // Asset counts
        public int TextureCount;
        public int TextureGpuCount;
        public int TextureCpuCount;
        public int RenderTextureCount;
        public int FontCount;
        public int MeshCount;
        public int MeshGpuCount;
        public int MeshCpuCount;
        public int MaterialCount;
        public int AnimationClipCount;
        public int AudioClipCount;
        
        /// <summary>
        /// Taken from a single frame's unscaled delta at refresh time, not averaged: a delta of
        /// 0.016 s gives 62.5 FPS and 16.0 ms.
        /// </summary>
        public float FPS;
        public float FrameTimeMs;
        public int DrawCalls;
        public int Triangles;
        public int Vertices;
    }
    
    /// <summary>
    /// Keeps one instance. A duplicate destroys its whole GameObject, not just this component, so
    /// adding a second copy to a shared object removes that object and its other components too.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }
    
    private void OnDestroy()
    {
        // Only the live instance clears the reference, so destroying a duplicate leaves the
        // working instance reachable.
        if (Instance == this)
            Instance = null;
        CleanupTextures();
    }
    
    private void Update()
    {
        // Toggle with F3
        if (Input.GetKeyDown(toggleKey))
        {
            // The key toggles the panel only when GameConfig.Obj exists and its DevMode is true;
            // ShowMetrics has no such check.
            if (GameConfig.Obj != null && GameConfig.Obj.DevMode)
            {
                showUI = !showUI;
            }
        }
        
        // Refreshing is skipped entirely while hidden, so the costly asset scan only runs when the
        // panel is visible or a log command asks for it.
        if (showUI && Time.unscaledTime - lastUpdateTime >= updateInterval)
        {
            UpdateMetrics();
            lastUpdateTime = Time.unscaledTime;
        }
    }
    
    /// <summary>
    /// Unity calls this for several events per frame, such as layout and repaint, and GUILayout
    /// needs the same sequence of controls on each of them. The sections are therefore drawn
    /// unconditionally and in a fixed order.
    /// </summary>
    private void OnGUI()
    {
        if (!showUI) return;
        
        // Must run inside OnGUI because GUI.skin, which the styles copy, is only available there.
        InitializeStyles();
        
        // Position in top-right corner
        float x = Screen.width - panelWidth - 20;
        float y = 20;
        
        // Recomputed each call from Screen.width so the panel follows resolution changes: at 1920
        // wide it starts at x = 1920 - 450 - 20 = 1450, 20 px from the top.
        windowRect = new Rect(x, y, panelWidth, panelHeight);
        
        // Draw background
        DrawPanel(windowRect);
        
        // The layout area is inset by padding on all sides; with the defaults it is 422 by 672 px,
        // and every GetRect width below subtracts padding * 2 to match it.
        GUILayout.BeginArea(new Rect(windowRect.x + padding, windowRect.y + padding, 
            windowRect.width - padding * 2, windowRect.height - padding * 2));
        
        // Header
        DrawHeader();
        
        GUILayout.Space(8);
        
        // Performance section
        DrawPerformanceSection();
        
        GUILayout.Space(12);
        
        // Memory overview
        DrawMemoryOverview();
        
        GUILayout.Space(12);
        
        // Memory breakdown by context
        DrawMemoryBreakdown();
        
        GUILayout.Space(12);
        
        // Asset counts
        DrawAssetCounts();
        
        GUILayout.EndArea();
    }
    
    /// <summary>
    /// Paints an opaque white layer first, because each helper resets GUI.color to white, then
    /// bgColor at 0.95 alpha over it, so the scene behind the panel never shows through.
    /// </summary>
    private void DrawPanel(Rect rect)
    {
        // Background
        GUI.DrawTexture(rect, whiteTex);
        GUI.color = bgColor;
        GUI.DrawTexture(rect, whiteTex);
        GUI.color = Color.white;
        
        // Border
        DrawBorder(rect, borderColor, 2);
    }
    
    /// <summary>
    /// Draws four strips inside the rect's edges, so the border never grows the rect. It leaves
    /// GUI.color white for the next draw.
    /// </summary>
    private void DrawBorder(Rect rect, Color color, int thickness)
    {
        GUI.color = color;
        // Top
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), whiteTex);
        // Bottom
        GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), whiteTex);
        // Left
        GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), whiteTex);
        // Right
        GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), whiteTex);
        GUI.color = Color.white;
    }
    
    private void DrawHeader()
    {
        // Reserves a 32 px row in the layout; the label and close button are placed by absolute
        // offsets inside that row.
        Rect headerRect = GUILayoutUtility.GetRect(panelWidth - padding * 2, 32);
        GUI.color = headerBg;
        GUI.DrawTexture(headerRect, whiteTex);
        GUI.color = Color.white;
        GUI.Label(new Rect(headerRect.x + 10, headerRect.y + 4, headerRect.width - 20, 24), 
            "⚡ PERFORMANCE METRICS", headerStyle);
        // Close button
        if (GUI.Button(new Rect(headerRect.xMax - 28, headerRect.y + 4, 24, 24), "✕"))
            showUI = false;
    }
    
    /// <summary>
    /// Thresholds for the FPS color: 30 or more is green, 15 up to 30 is amber, below 15 is red, so
    /// 22.4 shows amber.
    /// </summary>
    private void DrawPerformanceSection()
    {
        DrawSectionHeader("PERFORMANCE");
        
        Color fpsColor = cachedMetrics.FPS >= 30 ? new Color(0.4f, 1f, 0.5f) : 
                         (cachedMetrics.FPS >= 15 ? new Color(1f, 0.8f, 0.2f) : new Color(1f, 0.3f, 0.3f));
        
        GUILayout.BeginHorizontal();
        DrawLabel("FPS", 100);
        DrawColoredValue(cachedMetrics.FPS.ToString("F1"), fpsColor, 80);
        DrawLabel("Frame", 60);
        DrawValue(cachedMetrics.FrameTimeMs.ToString("F1") + "ms", 80);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        DrawLabel("Draw Calls", 100);
        DrawValue(cachedMetrics.DrawCalls.ToString("N0"), 80);
        DrawLabel("Tris", 60);
        DrawValue(FormatNumber(cachedMetrics.Triangles), 80);
        GUILayout.EndHorizontal();
    }
    
    private void DrawMemoryOverview()
    {
        DrawSectionHeader("MEMORY OVERVIEW");
        
        // System RAM bar
        float systemRAMPct = cachedMetrics.SystemMemoryMB > 0 
            ? (float)(cachedMetrics.SystemMemoryMB - cachedMetrics.AvailableMemoryMB) / cachedMetrics.SystemMemoryMB 
            : 0f;
        // Used RAM is system size minus AvailableMemoryMB. Since UpdateMetrics derives
        // AvailableMemoryMB as system size minus Unity's reserved memory, this equals the reserved
        // MB: 16384 system with 1200 reserved gives 1200 used and a fill of about 0.073.
        DrawMemoryBar("System RAM", cachedMetrics.SystemMemoryMB - cachedMetrics.AvailableMemoryMB, 
            cachedMetrics.SystemMemoryMB, cpuMemColor, systemRAMPct);
        
        // Unity Allocated bar
        float allocatedPct = cachedMetrics.TotalReservedMB > 0 
            ? (float)cachedMetrics.TotalAllocatedMB / cachedMetrics.TotalReservedMB 
            : 0f;
        // Fill is allocated over reserved, and zero when nothing is reserved, which also avoids
        // dividing by zero.
        DrawMemoryBar("Unity Allocated", cachedMetrics.TotalAllocatedMB, cachedMetrics.TotalReservedMB,
            cpuMemColor, allocatedPct);
        
        // GPU Memory bar
        long gpuTotalMemory = SystemInfo.graphicsMemorySize;
        // SystemInfo.graphicsMemorySize is already in megabytes, while the driver allocation was
        // converted from bytes, so both sides of the subtraction are in MB.
        long gpuFreeMemory = gpuTotalMemory - cachedMetrics.GraphicsMemoryMB;
        float gpuPct = gpuTotalMemory > 0 
            ? (float)cachedMetrics.GraphicsMemoryMB / gpuTotalMemory 
            : 0f;
        DrawMemoryBarWithFree("GPU Memory", cachedMetrics.GraphicsMemoryMB, gpuFreeMemory, gpuTotalMemory,
            gpuMemColor, gpuPct);
        
        // Mono Heap bar
        float monoPct = cachedMetrics.MonoHeapMB > 0 
            ? (float)cachedMetrics.MonoUsedMB / cachedMetrics.MonoHeapMB 
            : 0f;
        // Fill is used managed memory over the current heap size, guarded against an empty heap.
        DrawMemoryBar("Mono Heap", cachedMetrics.MonoUsedMB, cachedMetrics.MonoHeapMB,
            monoColor, monoPct);
    }
    
    /// <summary>
    /// Each row's share is taken against the sum of all categories rather than against any system
    /// total.
    /// </summary>
    private void DrawMemoryBreakdown()
    {
        DrawSectionHeader("MEMORY BREAKDOWN (GPU / CPU)");
        
        // Because UpdateAssetMetrics sets OtherMemoryMB to allocated minus the other nine
        // categories, clamped at zero, this sum equals whichever of the two is larger: categories
        // 300 and allocated 500 give Other 200 and a total of 500.
        long totalTracked = cachedMetrics.TextureMemoryMB + cachedMetrics.RenderTextureMemoryMB +
            cachedMetrics.MeshMemoryMB + cachedMetrics.AudioMemoryMB + cachedMetrics.AnimationMemoryMB +
            cachedMetrics.MaterialMemoryMB + cachedMetrics.ShaderMemoryMB + cachedMetrics.FontMemoryMB +
            cachedMetrics.MonoHeapMB + cachedMetrics.OtherMemoryMB;
        
        // When every category rounds down to 0 MB, a divisor of 1 makes each row show 0.0% instead
        // of dividing by zero.
        if (totalTracked == 0) totalTracked = 1; // Prevent division by zero
        
        // Textures and meshes get a two-tone bar and a second line, because UpdateAssetMetrics
        // splits them by readability into GPU-only and CPU-readable sizes.
        DrawCategoryBarWithSplit("Textures", cachedMetrics.TextureMemoryMB, totalTracked, texturesColor,
            cachedMetrics.TextureGpuMB, cachedMetrics.TextureCpuMB, cachedMetrics.TextureGpuCount, cachedMetrics.TextureCpuCount);
        DrawCategoryBarWithSplit("Meshes", cachedMetrics.MeshMemoryMB, totalTracked, meshesColor,
            cachedMetrics.MeshGpuMB, cachedMetrics.MeshCpuMB, cachedMetrics.MeshGpuCount, cachedMetrics.MeshCpuCount);
        DrawCategoryBar("Mono Heap", cachedMetrics.MonoHeapMB, totalTracked, monoColor, "CPU");
        // The location tag only picks a color: exactly "GPU" is drawn in the GPU color and any
        // other non-empty text, including "CPU+GPU", in the CPU color.
        DrawCategoryBar("RenderTex", cachedMetrics.RenderTextureMemoryMB, totalTracked, 
            new Color(1f, 0.6f, 0.3f), "GPU");
        DrawCategoryBar("Fonts", cachedMetrics.FontMemoryMB, totalTracked, 
            new Color(0.4f, 0.8f, 0.6f), "CPU+GPU");
        DrawCategoryBar("Animations", cachedMetrics.AnimationMemoryMB, totalTracked, animationsColor, "CPU");
        DrawCategoryBar("Audio", cachedMetrics.AudioMemoryMB, totalTracked, audioColor, "CPU");
        DrawCategoryBar("Materials", cachedMetrics.MaterialMemoryMB, totalTracked, 
            new Color(0.6f, 0.8f, 1f), "CPU");
        DrawCategoryBar("Shaders", cachedMetrics.ShaderMemoryMB, totalTracked, 
            new Color(0.9f, 0.7f, 1f), "GPU");
        // An empty location leaves a blank 40 px slot so the percentage column still lines up.
        DrawCategoryBar("Other", cachedMetrics.OtherMemoryMB, totalTracked, otherColor, "");
    }
    
    private void DrawAssetCounts()
    {
        DrawSectionHeader("LOADED ASSETS");
        
        // Five columns share the width left after four 8 px gaps: (450 - 28 - 32) / 5 = 78 px
        // each.
        float colW = (panelWidth - padding * 2 - 32) / 5f;
        
        GUILayout.BeginHorizontal();
        DrawAssetCount("Textures", cachedMetrics.TextureCount, texturesColor, colW);
        GUILayout.Space(8);
        DrawAssetCount("Meshes", cachedMetrics.MeshCount, meshesColor, colW);
        GUILayout.Space(8);
        DrawAssetCount("Materials", cachedMetrics.MaterialCount, new Color(0.6f, 0.8f, 1f), colW);
        GUILayout.Space(8);
        DrawAssetCount("Anims", cachedMetrics.AnimationClipCount, animationsColor, colW);
        GUILayout.Space(8);
        DrawAssetCount("Audio", cachedMetrics.AudioClipCount, audioColor, colW);
        GUILayout.EndHorizontal();
        
        // The second row uses the same column width so its two entries align under the first two
        // of the row above.
        GUILayout.Space(2);
        GUILayout.BeginHorizontal();
        DrawAssetCount("RenderTex", cachedMetrics.RenderTextureCount, new Color(1f, 0.6f, 0.3f), colW);
        GUILayout.Space(8);
        DrawAssetCount("Fonts", cachedMetrics.FontCount, new Color(0.4f, 0.8f, 0.6f), colW);
        GUILayout.EndHorizontal();
        
        GUILayout.Space(10);
    }
    
    private void DrawSectionHeader(string title)
    {
        GUILayout.Space(4);
        // GUI.color tints the style's own text color, so the heading is drawn dimmer than the
        // style alone would give.
        GUI.color = dimTextColor;
        GUILayout.Label("── " + title + " ──", categoryStyle);
        GUI.color = Color.white;
        GUILayout.Space(4);
    }
    
    /// <summary>
    /// Lays out a label, a bar and a "used / total MB" text in one row; percentage drives the fill
    /// and is passed in separately, so the caller decides what the bar measures.
    /// </summary>
    private void DrawMemoryBar(string label, long used, long total, Color barColor, float percentage)
    {
        GUILayout.BeginHorizontal();
        DrawLabel(label, 100);
        
        // The bar takes what is left after the 100 px label and the 150 px value: 450 - 28 - 100 -
        // 150 = 172 px.
        Rect barRect = GUILayoutUtility.GetRect(panelWidth - padding * 2 - 100 - 150, barHeight);
        
        // Background
        GUI.color = new Color(0.15f, 0.15f, 0.2f, 1f);
        GUI.DrawTexture(barRect, whiteTex);
        
        // Filled portion with glow effect
        if (percentage > 0)
        {
            // Clamp01 keeps the fill inside the bar when used exceeds total.
            Rect fillRect = new Rect(barRect.x, barRect.y, barRect.width * Mathf.Clamp01(percentage), barRect.height);
            GUI.color = barColor;
            GUI.DrawTexture(fillRect, whiteTex);
            
            // Inner glow
            if (fillRect.width > 4)
            {
                // An 8 px half-alpha strip centered on the fill's right edge, so it reaches 4 px
                // past the fill; it is skipped for fills 4 px wide or less.
                GUI.color = new Color(barColor.r, barColor.g, barColor.b, 0.5f);
                GUI.DrawTexture(new Rect(fillRect.xMax - 4, fillRect.y, 8, fillRect.height), whiteTex);
            }
        }
        
        // Border
        GUI.color = new Color(barColor.r, barColor.g, barColor.b, 0.4f);
        // The border color is set on GUI.color first and then passed in, and DrawBorder resets
        // GUI.color to white afterwards.
        DrawBorder(barRect, GUI.color, 1);
        GUI.color = Color.white;
        
        // N0 adds group separators, so 2048 and 8192 print as "2,048 / 8,192 MB".
        string text = $"{used:N0} / {total:N0} MB";
        DrawValue(text, 150);
        GUILayout.EndHorizontal();
    }
    
    /// <summary>
    /// Same bar as DrawMemoryBar plus an indented second row for free memory; the two rows are
    /// separate horizontal groups in the layout.
    /// </summary>
    private void DrawMemoryBarWithFree(string label, long used, long free, long total, Color barColor, float percentage)
    {
        GUILayout.BeginHorizontal();
        DrawLabel(label, 100);
        
        Rect barRect = GUILayoutUtility.GetRect(panelWidth - padding * 2 - 100 - 150, barHeight);
        
        // Background
        GUI.color = new Color(0.15f, 0.15f, 0.2f, 1f);
        GUI.DrawTexture(barRect, whiteTex);
        
        // Filled portion with glow effect
        if (percentage > 0)
        {
            Rect fillRect = new Rect(barRect.x, barRect.y, barRect.width * Mathf.Clamp01(percentage), barRect.height);
            GUI.color = barColor;
            GUI.DrawTexture(fillRect, whiteTex);
            
            // Inner glow
            if (fillRect.width > 4)
            {
                GUI.color = new Color(barColor.r, barColor.g, barColor.b, 0.5f);
                GUI.DrawTexture(new Rect(fillRect.xMax - 4, fillRect.y, 8, fillRect.height), whiteTex);
            }
        }
        
        // Border
        GUI.color = new Color(barColor.r, barColor.g, barColor.b, 0.4f);
        DrawBorder(barRect, GUI.color, 1);
        GUI.color = Color.white;
        
        string text = $"{used:N0} / {total:N0} MB";
        DrawValue(text, 150);
        GUILayout.EndHorizontal();
        
        // Second line for GPU free memory display
        GUILayout.BeginHorizontal();
        // Indents the free line by the label width so it starts under the bar.
        GUILayout.Space(100);
        GUI.color = new Color(0.5f, 1f, 0.6f, 1f);
        // Free share is free over total: 6144 free of 8192 shows 75.0%; it shows 0.0% when the
        // total is unknown or zero.
        DrawLabel($"  ↳ Free: {free:N0} MB ({(total > 0 ? (float)free / total * 100 : 0f):F1}%)", panelWidth - 120);
        GUI.color = Color.white;
        GUILayout.EndHorizontal();
    }
    
    /// <summary>
    /// Draws a color swatch, label, mini bar, size, optional location tag and percentage in one
    /// row; the fill uses the raw share with no clamping.
    /// </summary>
    private void DrawCategoryBar(string label, long sizeMB, long totalMB, Color barColor, string location = "")
    {
        // For example 120 MB of a 500 MB total gives 0.24, shown as 24.0%.
        float percentage = totalMB > 0 ? (float)sizeMB / totalMB : 0f;
        
        GUILayout.BeginHorizontal();
        
        // Color indicator
        Rect colorRect = GUILayoutUtility.GetRect(8, 18);
        // The swatch rect is 8 by 18 in the layout, but only a 6 by 14 block is painted, offset 2
        // px down to sit centered.
        GUI.color = barColor;
        GUI.DrawTexture(new Rect(colorRect.x, colorRect.y + 2, 6, 14), whiteTex);
        GUI.color = Color.white;
        
        DrawLabel(label, 80);
        
        // Mini bar
        Rect barRect = GUILayoutUtility.GetRect(panelWidth - padding * 2 - 8 - 80 - 75 - 40 - 60, 18);
        // The mini bar width is what is left after swatch, label, size, tag and percentage: 450 -
        // 28 - 8 - 80 - 75 - 40 - 60 = 159 px.
        GUI.color = new Color(0.1f, 0.1f, 0.15f, 1f);
        GUI.DrawTexture(barRect, whiteTex);
        
        if (percentage > 0)
        {
            // The fill width is the bar width times the share, so 0.24 of 159 px is about 38 px.
            Rect fillRect = new Rect(barRect.x, barRect.y, barRect.width * percentage, barRect.height);
            GUI.color = barColor;
            GUI.DrawTexture(fillRect, whiteTex);
        }
        GUI.color = Color.white;
        
        DrawValue(sizeMB.ToString("N0") + " MB", 75);
        if (!string.IsNullOrEmpty(location))
        {
            // Any location other than exactly "GPU" takes the CPU color.
            GUI.color = location == "GPU" ? gpuMemColor : cpuMemColor;
            DrawLabel(location, 40);
            GUI.color = Color.white;
        }
        else
        {
            GUILayout.Space(40);
        }
        DrawDimValue($"({percentage * 100:F1}%)", 60);
        
        GUILayout.EndHorizontal();
    }
    
    /// <summary>
    /// Like DrawCategoryBar but with no location slot, so the bar is 40 px wider (199 px by
    /// default). The filled part is split between GPU-only and CPU-readable sizes, and a second row
    /// prints each size with its asset count.
    /// </summary>
    private void DrawCategoryBarWithSplit(string label, long totalSizeMB, long grandTotalMB, Color barColor, 
        long gpuMB, long cpuMB, int gpuCount, int cpuCount)
    {
        // The category's share of the grand total sets how much of the bar is filled at all.
        float percentage = grandTotalMB > 0 ? (float)totalSizeMB / grandTotalMB : 0f;
        
        GUILayout.BeginHorizontal();
        
        // Color indicator
        Rect colorRect = GUILayoutUtility.GetRect(8, 18);
        GUI.color = barColor;
        GUI.DrawTexture(new Rect(colorRect.x, colorRect.y + 2, 6, 14), whiteTex);
        GUI.color = Color.white;
        
        DrawLabel(label, 80);
        
        // Mini bar with GPU/CPU split
        Rect barRect = GUILayoutUtility.GetRect(panelWidth - padding * 2 - 8 - 80 - 75 - 60, 18);
        GUI.color = new Color(0.1f, 0.1f, 0.15f, 1f);
        GUI.DrawTexture(barRect, whiteTex);
        
        // The extra totalSizeMB check guards the gpuPct division below.
        if (percentage > 0 && totalSizeMB > 0)
        {
            // The GPU fraction is taken from MB values that were each floored separately, so gpuMB
            // plus cpuMB can differ slightly from totalSizeMB.
            float gpuPct = (float)gpuMB / totalSizeMB;
            // Worked case: 40 MB of a 200 MB total on a 100 px bar gives barWidth 20; with 30 MB
            // on the GPU side, gpuPct is 0.75.
            float barWidth = barRect.width * percentage;
            
            // GPU portion (brighter)
            if (gpuMB > 0)
            {
                // In that case the bright GPU part is 20 * 0.75 = 15 px wide.
                Rect gpuRect = new Rect(barRect.x, barRect.y, barWidth * gpuPct, barRect.height);
                GUI.color = barColor;
                GUI.DrawTexture(gpuRect, whiteTex);
            }
            
            // CPU portion (darker)
            if (cpuMB > 0)
            {
                // The darker CPU part starts where the GPU part ends and fills the rest of
                // barWidth: x + 15, width 5.
                Rect cpuRect = new Rect(barRect.x + barWidth * gpuPct, barRect.y, barWidth * (1 - gpuPct), barRect.height);
                // Halving each channel while keeping full alpha gives a darker shade of the same
                // hue for the CPU side.
                GUI.color = new Color(barColor.r * 0.5f, barColor.g * 0.5f, barColor.b * 0.5f, 1f);
                GUI.DrawTexture(cpuRect, whiteTex);
            }
        }
        GUI.color = Color.white;
        
        DrawValue(totalSizeMB.ToString("N0") + " MB", 75);
        DrawDimValue($"({percentage * 100:F1}%)", 60);
        
        GUILayout.EndHorizontal();
        
        // Second line for GPU/CPU breakdown
        GUILayout.BeginHorizontal();
        // Indents the breakdown line so it starts under the label instead of under the swatch.
        GUILayout.Space(20);
        GUI.color = gpuMemColor;
        DrawLabel($"GPU: {gpuMB:N0} MB ({gpuCount})", 130);
        GUI.color = cpuMemColor;
        DrawLabel($"CPU: {cpuMB:N0} MB ({cpuCount})", 130);
        GUI.color = Color.white;
        // FlexibleSpace pushes the two fixed-width labels to the left of the row.
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
    
    /// <summary>
    /// One fixed-width column with a small centered color bar, the count, and a label under it.
    /// </summary>
    private void DrawAssetCount(string label, int count, Color color, float width)
    {
        GUILayout.BeginVertical(GUILayout.Width(width));
        
        // Color bar at top
        Rect colorRect = GUILayoutUtility.GetRect(width, 6);
        GUI.color = color;
        // The color bar is half the column width but capped at 28 px; for a 78 px column that is
        // 28 px, centered 25 px in.
        float barW = Mathf.Min(width * 0.5f, 28);
        GUI.DrawTexture(new Rect(colorRect.x + (width - barW) / 2, colorRect.y + 1, barW, 4), whiteTex);
        GUI.color = Color.white;
        
        // Count
        GUIStyle centeredValue = new GUIStyle(valueStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 14,
            clipping = TextClipping.Overflow
        };
        // A new style is built on every call, copied from valueStyle with centered text; Overflow
        // lets counts wider than the column draw past it instead of being cut off.
        centeredValue.normal.textColor = textColor;
        GUILayout.Label(count.ToString("N0"), centeredValue, GUILayout.Width(width), GUILayout.Height(22));
        
        // Label below
        GUIStyle centeredLabel = new GUIStyle(labelStyle)
        {
            alignment = TextAnchor.UpperCenter,
            fontSize = 10,
            clipping = TextClipping.Overflow
        };
        centeredLabel.normal.textColor = dimTextColor;
        GUILayout.Label(label, centeredLabel, GUILayout.Width(width), GUILayout.Height(18));
        
        GUILayout.EndVertical();
    }
    
    /// <summary>
    /// Fixed widths on these label helpers are what keep the columns of different rows aligned.
    /// </summary>
    private void DrawLabel(string text, float width)
    {
        GUILayout.Label(text, labelStyle, GUILayout.Width(width));
    }
    
    private void DrawValue(string text, float width)
    {
        GUILayout.Label(text, valueStyle, GUILayout.Width(width));
    }
    
    private void DrawColoredValue(string text, Color color, float width)
    {
        GUI.color = color;
        GUILayout.Label(text, valueStyle, GUILayout.Width(width));
        GUI.color = Color.white;
    }
    
    /// <summary>
    /// Uses labelStyle, not valueStyle, so dim values are left-aligned and not bold.
    /// </summary>
    private void DrawDimValue(string text, float width)
    {
        GUI.color = dimTextColor;
        GUILayout.Label(text, labelStyle, GUILayout.Width(width));
        GUI.color = Color.white;
    }
    
    /// <summary>
    /// Replaces the whole snapshot, so every asset field is zero until UpdateAssetMetrics refills
    /// it. That call must come after this assignment, since it reads TotalAllocatedMB and
    /// MonoHeapMB to work out OtherMemoryMB.
    /// </summary>
    private void UpdateMetrics()
    {
        // The Profiler totals are bytes and are floored to whole MB, while
        // SystemInfo.systemMemorySize is already in MB.
        cachedMetrics = new MemoryMetrics
        {
            // System RAM
            SystemMemoryMB = SystemInfo.systemMemorySize,
            AvailableMemoryMB = SystemInfo.systemMemorySize - (Profiler.GetTotalReservedMemoryLong() / (1024 * 1024)),
            
            // Unity memory
            TotalAllocatedMB = Profiler.GetTotalAllocatedMemoryLong() / (1024 * 1024),
            TotalReservedMB = Profiler.GetTotalReservedMemoryLong() / (1024 * 1024),
            GraphicsMemoryMB = Profiler.GetAllocatedMemoryForGraphicsDriver() / (1024 * 1024),
            MonoHeapMB = Profiler.GetMonoHeapSizeLong() / (1024 * 1024),
            MonoUsedMB = Profiler.GetMonoUsedSizeLong() / (1024 * 1024),
            
            // Performance
            FPS = 1f / Time.unscaledDeltaTime,
            FrameTimeMs = Time.unscaledDeltaTime * 1000f
        };
        
        // Calculate asset memory breakdown
        UpdateAssetMetrics();
    }
    
    /// <summary>
    /// Scans every loaded object of each asset type, including ones not in any scene, and adds up
    /// Profiler.GetRuntimeMemorySizeLong per object; its cost grows with the number of loaded
    /// assets.
    /// </summary>
    private void UpdateAssetMetrics()
    {
        // The texture array includes render textures, so TextureCount counts them while
        // TextureMemoryMB does not.
        var textures = Resources.FindObjectsOfTypeAll<Texture>();
        var meshes = Resources.FindObjectsOfTypeAll<Mesh>();
        var materials = Resources.FindObjectsOfTypeAll<Material>();
        var animationClips = Resources.FindObjectsOfTypeAll<AnimationClip>();
        var audioClips = Resources.FindObjectsOfTypeAll<AudioClip>();
        
        // Counts are taken from the raw array lengths before any entries are skipped by the null
        // checks below.
        cachedMetrics.TextureCount = textures.Length;
        cachedMetrics.MeshCount = meshes.Length;
        cachedMetrics.MaterialCount = materials.Length;
        cachedMetrics.AnimationClipCount = animationClips.Length;
        cachedMetrics.AudioClipCount = audioClips.Length;
        
        // Textures (render textures are tracked separately)
        long textureGpuBytes = 0;
        long textureCpuBytes = 0;
        long renderTextureBytes = 0;
        int gpuTextureCount = 0;
        int cpuTextureCount = 0;
        int renderTextureCount = 0;
        
        foreach (var tex in textures)
        {
            // Unity's overloaded null comparison also skips objects that were destroyed but are
            // still referenced.
            if (tex == null) continue;
            long size = Profiler.GetRuntimeMemorySizeLong(tex);
            
            // Render textures get their own total and count and are left out of the GPU/CPU
            // texture split.
            if (tex is RenderTexture)
            {
                renderTextureBytes += size;
                renderTextureCount++;
                continue;
            }
            
            // Check if texture is readable (CPU copy exists)
            var tex2D = tex as Texture2D;
            // Only a readable Texture2D counts as CPU-side; any other texture type, such as a
            // cubemap, always falls into the GPU bucket.
            bool isReadable = tex2D != null && tex2D.isReadable;
            
            if (isReadable)
            {
                textureCpuBytes += size;
                cpuTextureCount++;
            }
            else
            {
                textureGpuBytes += size;
                gpuTextureCount++;
            }
        }
        
        // The total is floored after adding the bytes, so it can be 1 MB more than the floored GPU
        // and CPU figures added together.
        cachedMetrics.TextureMemoryMB = (textureGpuBytes + textureCpuBytes) / (1024 * 1024);
        cachedMetrics.TextureGpuMB = textureGpuBytes / (1024 * 1024);
        cachedMetrics.TextureCpuMB = textureCpuBytes / (1024 * 1024);
        cachedMetrics.TextureGpuCount = gpuTextureCount;
        cachedMetrics.TextureCpuCount = cpuTextureCount;
        cachedMetrics.RenderTextureMemoryMB = renderTextureBytes / (1024 * 1024);
        cachedMetrics.RenderTextureCount = renderTextureCount;
        
        // Meshes
        long meshGpuBytes = 0;
        long meshCpuBytes = 0;
        int gpuMeshCount = 0;
        int cpuMeshCount = 0;
        
        // Meshes are split the same way as textures: readable meshes go to the CPU bucket, the
        // rest to the GPU bucket.
        foreach (var mesh in meshes)
        {
            // Destroyed meshes are skipped for size but still counted in MeshCount above.
            if (mesh == null) continue;
            long size = Profiler.GetRuntimeMemorySizeLong(mesh);
            
            // Check if mesh is readable (has CPU copy)
            if (mesh.isReadable)
            {
                meshCpuBytes += size;
                cpuMeshCount++;
            }
            else
            {
                meshGpuBytes += size;
                gpuMeshCount++;
            }
        }
        
        cachedMetrics.MeshMemoryMB = (meshGpuBytes + meshCpuBytes) / (1024 * 1024);
        cachedMetrics.MeshGpuMB = meshGpuBytes / (1024 * 1024);
        cachedMetrics.MeshCpuMB = meshCpuBytes / (1024 * 1024);
        cachedMetrics.MeshGpuCount = gpuMeshCount;
        cachedMetrics.MeshCpuCount = cpuMeshCount;
        
        // Animations
        long animationBytes = 0;
        // Animation, audio, material and shader totals are plain sums with no split and no
        // separate count beyond the array lengths.
        foreach (var clip in animationClips)
        {
            if (clip != null) animationBytes += Profiler.GetRuntimeMemorySizeLong(clip);
        }
        cachedMetrics.AnimationMemoryMB = animationBytes / (1024 * 1024);
        
        // Audio
        long audioBytes = 0;
        foreach (var clip in audioClips)
        {
            if (clip != null) audioBytes += Profiler.GetRuntimeMemorySizeLong(clip);
        }
        cachedMetrics.AudioMemoryMB = audioBytes / (1024 * 1024);
        
        // Materials
        long materialBytes = 0;
        foreach (var mat in materials)
        {
            if (mat != null) materialBytes += Profiler.GetRuntimeMemorySizeLong(mat);
        }
        cachedMetrics.MaterialMemoryMB = materialBytes / (1024 * 1024);
        
        // Shaders
        long shaderBytes = 0;
        foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
        {
            if (sh != null) shaderBytes += Profiler.GetRuntimeMemorySizeLong(sh);
        }
        cachedMetrics.ShaderMemoryMB = shaderBytes / (1024 * 1024);
        
        // Fonts (TextMeshPro and built-in)
        long fontMemory = 0;
        int fontCount = 0;
        // TextMeshPro font assets and built-in fonts are added into one size and one count.
        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (font != null)
            {
                fontMemory += Profiler.GetRuntimeMemorySizeLong(font);
                fontCount++;
            }
        }
        foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (font != null)
            {
                fontMemory += Profiler.GetRuntimeMemorySizeLong(font);
                fontCount++;
            }
        }
        cachedMetrics.FontMemoryMB = fontMemory / (1024 * 1024);
        cachedMetrics.FontCount = fontCount;
        
        // Remaining allocated memory not covered by the categories above
        long categorizedMB = cachedMetrics.TextureMemoryMB + cachedMetrics.RenderTextureMemoryMB +
            cachedMetrics.MeshMemoryMB + cachedMetrics.AnimationMemoryMB + cachedMetrics.AudioMemoryMB +
            cachedMetrics.MaterialMemoryMB + cachedMetrics.ShaderMemoryMB + cachedMetrics.FontMemoryMB +
            cachedMetrics.MonoHeapMB;
        
        // Whatever part of Unity's allocated total the categories above do not explain. It is
        // clamped at zero, so when the categories add up to more than allocated, Other shows 0
        // rather than a negative size.
        cachedMetrics.OtherMemoryMB = Math.Max(0, cachedMetrics.TotalAllocatedMB - categorizedMB);
    }
    
    /// <summary>
    /// Shortens large counts to one decimal: 1,234,567 gives "1.2M", 4,500 gives "4.5K", and 999 or
    /// any negative value is printed in full.
    /// </summary>
    private string FormatNumber(int num)
    {
        if (num >= 1000000)
            return $"{num / 1000000f:F1}M";
        if (num >= 1000)
            return $"{num / 1000f:F1}K";
        return num.ToString();
    }
    
    private void InitializeStyles()
    {
        // Runs once per component; styles built here survive until the component is destroyed.
        if (stylesInitialized) return;
        
        // A 1x1 white pixel; Apply uploads it so GUI.DrawTexture can stretch and tint it.
        whiteTex = new Texture2D(1, 1);
        whiteTex.SetPixel(0, 0, Color.white);
        whiteTex.Apply();
        
        // Each style copies the skin's label style and changes only size, weight, alignment and
        // text color.
        headerStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };
        headerStyle.normal.textColor = textColor;
        
        labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            alignment = TextAnchor.MiddleLeft
        };
        labelStyle.normal.textColor = dimTextColor;
        
        valueStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight
        };
        valueStyle.normal.textColor = textColor;
        
        categoryStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        categoryStyle.normal.textColor = dimTextColor;
        
        stylesInitialized = true;
    }
    
    private void CleanupTextures()
    {
        // Only textures that exist are destroyed, so an instance that never drew the panel passes
        // through safely.
        if (whiteTex != null) Destroy(whiteTex);
        if (barBgTex != null) Destroy(barBgTex);
        if (gradientTex != null) Destroy(gradientTex);
    }
    
    /// <summary>
    /// Enable the metrics UI panel (F3 to toggle)
    /// </summary>
    [DevCommand("Show Performance Metrics", "Debug/Performance")]
    public static void ShowMetrics()
    {
        // Logs a warning and returns when no instance exists yet, for example before the first
        // scene load.
        if (Instance == null)
        {
            Debug.LogWarning("PerformanceMetricsUI not initialized");
            return;
        }
        // Sets the flag directly, skipping the DevMode check that the toggle key applies.
        Instance.showUI = true;
        Debug.Log("[PerformanceMetricsUI] Metrics panel enabled (F3 to toggle)");
    }
    
    /// <summary>
    /// Hide the metrics UI panel
    /// </summary>
    [DevCommand("Hide Performance Metrics", "Debug/Performance")]
    public static void HideMetrics()
    {
        // Does nothing when there is no instance.
        if (Instance != null)
            Instance.showUI = false;
    }
    
    /// <summary>
    /// Log memory breakdown by asset type to console
    /// </summary>
    [DevCommand("Log Memory Breakdown", "Debug/Performance")]
    public static void LogMemoryBreakdown()
    {
        // Unlike HideMetrics, a missing instance is reported with a warning.
        if (Instance == null)
        {
            Debug.LogWarning("PerformanceMetricsUI not initialized");
            return;
        }
        
        // Refreshes right away whether or not the panel is shown. This also overwrites the
        // snapshot the panel displays, but it does not move lastUpdateTime.
        Instance.UpdateMetrics();
        // MemoryMetrics is a struct, so m is a copy and later refreshes do not change what this
        // method prints.
        var m = Instance.cachedMetrics;
        
        var sb = new StringBuilder();
        sb.AppendLine("═══════════ MEMORY BREAKDOWN ═══════════");
        sb.AppendLine($"System RAM: {m.SystemMemoryMB:N0} MB (Available: {m.AvailableMemoryMB:N0} MB)");
        sb.AppendLine($"Unity Allocated: {m.TotalAllocatedMB:N0} MB / Reserved: {m.TotalReservedMB:N0} MB");
        // Free GPU memory is worked out the same way as in the panel, from the reported graphics
        // memory size in MB.
        sb.AppendLine($"GPU Memory: {m.GraphicsMemoryMB:N0} MB (Free: {SystemInfo.graphicsMemorySize - m.GraphicsMemoryMB:N0} MB)");
        sb.AppendLine($"Mono Heap: {m.MonoUsedMB:N0} MB / {m.MonoHeapMB:N0} MB");
        sb.AppendLine();
        sb.AppendLine("─── Asset Memory (GPU / CPU) ───");
        // The ,6 alignment right-pads each size to six characters so the MB columns line up in the
        // console.
        sb.AppendLine($"  Textures:   {m.TextureMemoryMB,6:N0} MB total ({m.TextureCount} loaded)");
        sb.AppendLine($"      GPU:    {m.TextureGpuMB,6:N0} MB ({m.TextureGpuCount} textures)");
        sb.AppendLine($"      CPU:    {m.TextureCpuMB,6:N0} MB ({m.TextureCpuCount} readable)");
        sb.AppendLine($"  Meshes:     {m.MeshMemoryMB,6:N0} MB total ({m.MeshCount} loaded)");
        sb.AppendLine($"      GPU:    {m.MeshGpuMB,6:N0} MB ({m.MeshGpuCount} meshes)");
        sb.AppendLine($"      CPU:    {m.MeshCpuMB,6:N0} MB ({m.MeshCpuCount} readable)");
        sb.AppendLine($"  Animations: {m.AnimationMemoryMB,6:N0} MB ({m.AnimationClipCount} clips) [CPU]");
        sb.AppendLine($"  Audio:      {m.AudioMemoryMB,6:N0} MB ({m.AudioClipCount} clips) [CPU]");
        sb.AppendLine($"  Materials:  {m.MaterialMemoryMB,6:N0} MB ({m.MaterialCount} loaded) [CPU]");
        sb.AppendLine($"  RenderTex:  {m.RenderTextureMemoryMB,6:N0} MB ({m.RenderTextureCount} active) [GPU]");
        sb.AppendLine($"  Fonts:      {m.FontMemoryMB,6:N0} MB ({m.FontCount} loaded) [CPU+GPU]");
        sb.AppendLine($"  Shaders:    {m.ShaderMemoryMB,6:N0} MB [GPU]");
        sb.AppendLine($"  Mono Heap:  {m.MonoHeapMB,6:N0} MB (used: {m.MonoUsedMB:N0} MB) [CPU]");
        sb.AppendLine($"  Other:      {m.OtherMemoryMB,6:N0} MB  (native Unity internals)");
        sb.AppendLine("═════════════════════════════════════════");
        
        Debug.Log(sb.ToString());
    }
    
    /// <summary>
    /// Adds a shorter breakdown to a caller's builder, in a different order from LogMemoryBreakdown
    /// and without the system, Unity and GPU totals.
    /// </summary>
    public static void AppendBreakdownTo(StringBuilder sb)
    {
        // With no instance the builder is left unchanged and nothing is logged.
        if (Instance == null) return;
        // Same synchronous refresh as LogMemoryBreakdown, so each call pays for a full scan of
        // loaded assets.
        Instance.UpdateMetrics();
        var m = Instance.cachedMetrics;
        
        sb.AppendLine("─── Memory Breakdown ───");
        sb.AppendLine($"  Textures:   {m.TextureMemoryMB,6:N0} MB ({m.TextureCount} loaded)  [GPU:{m.TextureGpuMB:N0} CPU:{m.TextureCpuMB:N0}]");
        sb.AppendLine($"  Meshes:     {m.MeshMemoryMB,6:N0} MB ({m.MeshCount} loaded)  [GPU:{m.MeshGpuMB:N0} CPU:{m.MeshCpuMB:N0}]");
        sb.AppendLine($"  RenderTex:  {m.RenderTextureMemoryMB,6:N0} MB ({m.RenderTextureCount} active) [GPU]");
        sb.AppendLine($"  Fonts:      {m.FontMemoryMB,6:N0} MB ({m.FontCount} loaded) [CPU+GPU]");
        sb.AppendLine($"  Animations: {m.AnimationMemoryMB,6:N0} MB ({m.AnimationClipCount} clips) [CPU]");
        sb.AppendLine($"  Audio:      {m.AudioMemoryMB,6:N0} MB ({m.AudioClipCount} clips) [CPU]");
        sb.AppendLine($"  Materials:  {m.MaterialMemoryMB,6:N0} MB ({m.MaterialCount} loaded) [CPU]");
        sb.AppendLine($"  Shaders:    {m.ShaderMemoryMB,6:N0} MB [GPU]");
        sb.AppendLine($"  Mono Heap:  {m.MonoHeapMB,6:N0} MB (used: {m.MonoUsedMB:N0} MB) [CPU]");
        sb.AppendLine($"  Other:      {m.OtherMemoryMB,6:N0} MB (native internals)");
        sb.AppendLine();
    }
    
    /// <summary>
    /// Auto-initialize after the first scene load
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoInitialize()
    {
        // Runs once after the first scene has loaded. It does nothing if an instance was already
        // placed in that scene.
        if (Instance != null) return;
        
        // Piggyback on PerformanceMonitor's persistence
        var perfMonitor = PerformanceMonitor.Instance;
        // When PerformanceMonitor.Instance exists, the component is added to that monitor's
        // GameObject and no new object is created.
        if (perfMonitor != null)
        {
            perfMonitor.gameObject.AddComponent<PerformanceMetricsUI>();
        }
        else
        {
            // Otherwise a dedicated GameObject is created for the component.
            var go = new GameObject("PerformanceMetricsUI");
            go.AddComponent<PerformanceMetricsUI>();
            // Keeps that GameObject, and with it the panel, alive across scene loads.
            DontDestroyOnLoad(go);
        }
    }
}

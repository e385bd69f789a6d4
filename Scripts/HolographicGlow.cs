/*
 * Adds a blurred outline to a UI graphic by drawing tinted, offset copies of its mesh behind the
 * original. ModifyMesh reads the triangle stream, and ApplyGlowEffect runs one pass per sample
 * around a circle. Each ApplyShadowZeroAlloc pass appends the current originals to the end of the
 * list and turns their old slots into one glow copy. Every property setter marks the graphic's
 * vertices dirty, so the mesh is rebuilt with the new value.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

/// <summary>
/// Basic version of the HolographicGlow component that creates a multi-layered outline effect with blur.
/// </summary>
[AddComponentMenu("UI/Effects/Holographic Glow")]
[RequireComponent(typeof(Graphic))]
public class HolographicGlow : BaseMeshEffect
{
    // Serialized fields with properties
    [SerializeField]
    private Color m_EffectColor = new Color(0f, 1f, 1f, 1f);
    public Color effectColor
    {
        get { return m_EffectColor; }
        set
        {
            m_EffectColor = value;
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    [SerializeField]
    private Vector2 m_EffectDistance = new Vector2(2f, 2f);
    public Vector2 effectDistance
    {
        get { return m_EffectDistance; }
        set
        {
            m_EffectDistance = value;
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    [SerializeField]
    private int m_Samples = 8;
    public int samples
    {
        get { return m_Samples; }
        set
        {
            // Clamped to 1..32, so a mesh of n vertices grows to at most 33n.
            m_Samples = Mathf.Clamp(value, 1, 32);
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    [SerializeField, Range(0f, 1f)]
    private float m_BlurSpread = 0.5f;
    public float blurSpread
    {
        get { return m_BlurSpread; }
        set
        {
            m_BlurSpread = Mathf.Clamp01(value);
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    [SerializeField]
    private bool m_UseGraphicAlpha = true;
    public bool useGraphicAlpha
    {
        get { return m_UseGraphicAlpha; }
        set
        {
            m_UseGraphicAlpha = value;
            if (graphic != null) graphic.SetVerticesDirty();
        }
    }

    protected HolographicGlow()
    {
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive())
            return;

        List<UIVertex> verts = new List<UIVertex>();
        vh.GetUIVertexStream(verts);

        int start = 0;
        int count = verts.Count;

        ApplyGlowEffect(verts, effectColor, start, count);

        // The stream holds three vertices per triangle, so the modified list is fed back as a
        // triangle stream after the old mesh is cleared.
        vh.Clear();
        vh.AddUIVertexTriangleStream(verts);
    }

    protected void ApplyGlowEffect(List<UIVertex> verts, Color32 color, int start, int count)
    {
        // Pre-reserve capacity
        int expectedCount = verts.Count + (count * m_Samples);
        // After all passes the list holds samples + 1 copies of the mesh; for example, a 6-vertex
        // quad with 8 samples ends at 54 vertices.
        if (verts.Capacity < expectedCount)
            verts.Capacity = expectedCount;

        float angleStep = 360f / m_Samples;
        for (int i = 0; i < m_Samples; i++)
        {
            float angle = i * angleStep * Mathf.Deg2Rad;
            // Later samples sit farther out: with 8 samples at 45° steps and a spread of 0.5,
            // sample 7 at 315° uses 1 + 7·0.5/8 = 1.4375 times the distance.
            float distanceMultiplier = 1f + (i * m_BlurSpread / m_Samples);

            Vector2 offset = new Vector2(
                Mathf.Cos(angle) * m_EffectDistance.x * distanceMultiplier,
                Mathf.Sin(angle) * m_EffectDistance.y * distanceMultiplier
            );

            ApplyShadowZeroAlloc(verts, color, start, start + count, offset.x, offset.y);
            // The originals now sit after this sample's copy, so the next sample starts there.
            start += count;
        }
    }

    protected void ApplyShadowZeroAlloc(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
    {
        // Cache the current vertex count before adding new ones
        int count = verts.Count + end - start;
        // Here count is the list size this pass will reach, covering the end - start copies it
        // appends.
        if (verts.Capacity < count)
            verts.Capacity = count;

        // Each original is copied to the end, where it draws over the glow, and its old place
        // becomes the offset glow copy.
        for (int i = start; i < end; ++i)
        {
            UIVertex vt = verts[i];
            verts.Add(vt);

            // Apply position offset
            Vector3 pos = vt.position;
            pos.x += x;
            pos.y += y;
            vt.position = pos;

            // Apply color with alpha handling
            Color32 resultColor = color;
            if (m_UseGraphicAlpha)
                resultColor.a = (byte)((resultColor.a * verts[i].color.a) / 255);
            vt.color = resultColor;

            verts[i] = vt;
        }
    }
}

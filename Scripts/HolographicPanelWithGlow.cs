using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Helper component to add a holographic glow effect behind UI panels.
/// Attach this to any UI Panel to give it a holographic border glow.
/// Place this Panel BEHIND your main content panel in the hierarchy.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
public class HolographicPanelWithGlow : MonoBehaviour
{
    [Header("Glow Settings")]
    [Tooltip("Enable the outer glow effect")]
    [SerializeField] private bool enableGlow = true;

    [Tooltip("How much larger the glow should be (1.0 = no increase, 1.2 = 20% larger)")]
    [Range(1f, 2f)]
    [SerializeField] private float glowScale = 1.15f;

    [Tooltip("Glow color")]
    [SerializeField] private Color glowColor = new Color(0, 1, 1, 1); // Cyan

    [Tooltip("Glow intensity")]
    [Range(0f, 10f)]
    [SerializeField] private float glowIntensity = 3f;

    [Tooltip("Width of the glow band")]
    [Range(0f, 1f)]
    [SerializeField] private float glowWidth = 0.3f;

    [Tooltip("Softness of the glow fade")]
    [Range(0.01f, 1f)]
    [SerializeField] private float glowSoftness = 0.5f;

    [Tooltip("Pulse animation speed")]
    [SerializeField] private float pulseSpeed = 2f;

    [Tooltip("Pulse intensity")]
    [Range(0f, 1f)]
    [SerializeField] private float pulseAmount = 0.3f;

    [Header("Auto Setup")]
    [Tooltip("Automatically create glow on start")]
    [SerializeField] private bool autoSetup = true;

    private GameObject glowObject;
    private Image glowImage;
    private RectTransform glowRect;
    private Material glowMaterial;

    private void Start()
    {
        // Automatic setup runs only in play mode. In the editor the glow is built through the
        // context menu, despite ExecuteInEditMode.
        if (autoSetup && Application.isPlaying)
        {
            SetupGlow();
        }
    }

    private void OnEnable()
    {
        if (glowObject != null && !Application.isPlaying)
        {
            UpdateGlowSettings();
        }
    }

    private void OnValidate()
    {
        if (glowObject != null)
        {
            UpdateGlowSettings();
        }
    }

    [ContextMenu("Setup Glow")]
    public void SetupGlow()
    {
        // Clean up existing glow
        if (glowObject == null)
        {
            Transform existingGlow = transform.Find("Glow");
            if (existingGlow != null)
                glowObject = existingGlow.gameObject;
        }
        if (glowObject != null)
        {
            if (Application.isPlaying)
                Destroy(glowObject);
            else
                DestroyImmediate(glowObject);
        }

        if (!enableGlow)
            return;

        // Create glow GameObject
        glowObject = new GameObject("Glow");
        glowObject.transform.SetParent(transform, false);
        // Sibling index 0 draws the glow first, so the panel's other children render over it.
        glowObject.transform.SetSiblingIndex(0); // Put it BEHIND the panel

        // Add Image component
        glowImage = glowObject.AddComponent<Image>();
        glowImage.raycastTarget = false;

        // Setup RectTransform to fill parent and apply scaling
        glowRect = glowObject.GetComponent<RectTransform>();
        glowRect.anchorMin = Vector2.zero;
        glowRect.anchorMax = Vector2.one;
        // The anchors stretch it to the parent's rect, and glowScale then enlarges it about the
        // pivot, e.g. 1.15 gives 15% larger.
        glowRect.sizeDelta = Vector2.zero;
        glowRect.anchoredPosition = Vector2.zero;
        glowRect.localScale = Vector3.one * glowScale;

        // Load and assign shader
        Shader shader = Shader.Find("UI/HolographicBorderGlow");
        if (shader != null)
        {
            glowMaterial = new Material(shader);
            glowImage.material = glowMaterial;
        }
        else
        {
            Debug.LogError("HolographicPanelWithGlow: Could not find 'UI/HolographicBorderGlow' shader!");
            RemoveGlow();
            return;
        }

        // Create a simple white sprite
        glowImage.sprite = CreateWhiteSprite();

        // Apply settings
        UpdateGlowSettings();
    }

    private void UpdateGlowSettings()
    {
        if (glowMaterial == null)
            return;

        // These property names are set without HasProperty checks; a shader lacking one is
        // expected to ignore the call.
        glowMaterial.SetColor("_Color", glowColor);
        glowMaterial.SetFloat("_GlowIntensity", glowIntensity);
        glowMaterial.SetFloat("_GlowWidth", glowWidth);
        glowMaterial.SetFloat("_GlowSoftness", glowSoftness);
        glowMaterial.SetFloat("_PulseSpeed", pulseSpeed);
        glowMaterial.SetFloat("_PulseAmount", pulseAmount);

        // Update scale if glow already exists
        if (glowRect != null)
        {
            glowRect.localScale = Vector3.one * glowScale;
        }

        if (glowObject != null)
        {
            glowObject.SetActive(enableGlow);
        }
    }

    private Sprite CreateWhiteSprite()
    {
        // Create a simple white texture
        Texture2D texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();

        // Each call creates a new 1x1 texture and sprite, and nothing here destroys either.
        return Sprite.Create(texture, new Rect(0, 0, 1, 1), Vector2.one * 0.5f);
    }

    /// <summary>
    /// Enable or disable the glow effect at runtime.
    /// </summary>
    public void SetGlowEnabled(bool enabled)
    {
        enableGlow = enabled;
        if (glowObject != null)
        {
            glowObject.SetActive(enabled);
        }
        else if (enabled && autoSetup)
        {
            SetupGlow();
        }
    }

    /// <summary>
    /// Change the glow color at runtime.
    /// </summary>
    public void SetGlowColor(Color color)
    {
        glowColor = color;
        UpdateGlowSettings();
    }

    /// <summary>
    /// Change the glow intensity at runtime.
    /// </summary>
    public void SetGlowIntensity(float intensity)
    {
        glowIntensity = Mathf.Max(0f, intensity);
        UpdateGlowSettings();
    }

    /// <summary>
    /// Change the glow scale at runtime.
    /// </summary>
    public void SetGlowScale(float scale)
    {
        glowScale = Mathf.Clamp(scale, 1f, 2f);
        UpdateGlowSettings();
    }

    [ContextMenu("Remove Glow")]
    public void RemoveGlow()
    {
        if (glowObject != null)
        {
            if (Application.isPlaying)
                Destroy(glowObject);
            else
                DestroyImmediate(glowObject);
            glowObject = null;
        }
    }

    private void OnDestroy()
    {
        if (glowMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(glowMaterial);
            else
                DestroyImmediate(glowMaterial);
        }
    }
}

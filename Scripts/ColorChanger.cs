using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class ColorChanger : MonoBehaviour
{
    /// <summary>
    /// Colours are visited in list order and wrap back to the first.
    /// </summary>
    [SerializeField] private List<Color> colors = new List<Color>
    {
        new Color(1f, 0f, 1f, 1f),    // Magenta
        new Color(0f, 1f, 1f, 1f),    // Cyan
        new Color(1f, 1f, 0f, 1f),    // Yellow
        new Color(0f, 1f, 0f, 1f),    // Green
        new Color(1f, 0.5f, 0f, 1f),  // Orange
        new Color(1f, 0f, 0.5f, 1f)   // Magenta-Pink
    };
    
    /// <summary>
    /// Seconds per blend between two neighbouring colours; zero would make every lerp factor
    /// infinite or undefined.
    /// </summary>
    [SerializeField] private float changeSpeed = 0.5f;
    
    private List<Text> textComponents = new List<Text>();
    private List<TextMeshProUGUI> tmpComponents = new List<TextMeshProUGUI>();
    private List<TextMeshPro> tmp3DComponents = new List<TextMeshPro>();
    private float timer;
    private int currentColorIndex = 0;
    private int nextColorIndex = 1;
    
    private void Start()
    {
        // Find all OLD UnityEngine.UI.Text components (including inactive ones)
        GetComponentsInChildren(true, textComponents);
        
        // Find all TextMeshProUGUI components (UI version, including inactive ones)
        GetComponentsInChildren(true, tmpComponents);
        
        // Find all TextMeshPro components (3D text - MeshRenderer based, including inactive ones)
        GetComponentsInChildren(true, tmp3DComponents);
        
        // Ensure we have at least 2 colors
        if (colors.Count < 2)
        {
            // Padding to two keeps nextColorIndex 1 valid; a list with one colour ends up with
            // three.
            colors.Add(Color.white);
            colors.Add(Color.red);
        }
    }
    
    private void Update()
    {
        if (colors.Count < 2) return;
        
        // Update timer
        timer += Time.deltaTime;
        
        // Calculate lerp factor based on time
        float lerpFactor = timer / changeSpeed;
        
        // Interpolate between current color and next color
        Color currentColor = Color.Lerp(
            colors[currentColorIndex],
            colors[nextColorIndex],
            lerpFactor
        );
        
        // Apply to ALL text components
        ApplyColorToAllText(currentColor);
        
        // Reset timer and rotate colors after a full cycle
        if (lerpFactor >= 1f)
        {
            // Resetting to zero drops any leftover time past the boundary, so each blend starts
            // fresh.
            timer = 0f;
            currentColorIndex = nextColorIndex;
            // The modulo wraps the index, e.g. with six colours index 5 is followed by 0.
            nextColorIndex = (nextColorIndex + 1) % colors.Count;
        }
    }
    
    private void ApplyColorToAllText(Color color)
    {
        // Apply to all OLD Text components
        foreach (Text text in textComponents)
        {
            if (text != null)
            {
                text.color = color;
            }
        }
        
        // Apply to all TextMeshProUGUI components
        foreach (TextMeshProUGUI tmp in tmpComponents)
        {
            if (tmp != null)
            {
                tmp.color = color;
            }
        }
        
        // Apply to all TextMeshPro 3D components
        foreach (TextMeshPro tmp3D in tmp3DComponents)
        {
            if (tmp3D != null)
            {
                tmp3D.color = color;
            }
        }
    }
}

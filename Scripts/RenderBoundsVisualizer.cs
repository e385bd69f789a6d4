/*
 * Holds serialized Inspector settings for a component with no methods of its own: one color per
 * bounds kind, plus toggles for which kinds and extras to show.
 */
using UnityEngine;

public class RenderBoundsVisualizer : MonoBehaviour
{
    /// <summary>
    /// Off by default, unlike every other display toggle here, which all default to true.
    /// </summary>
    [SerializeField] private bool showTightBounds = false;
    [SerializeField] private Color boundsColor = Color.cyan;
    [SerializeField] private Color localBoundsColor = Color.yellow;
    [SerializeField] private Color meshBoundsColor = Color.green;
    [SerializeField] private Color tightBoundsColor = Color.magenta;
    [SerializeField] private bool showAllRenderers = true;
    [SerializeField] private bool showWireframeCube = true;
    [SerializeField] private bool showBoundsCenter = true;
    [SerializeField] private bool showLocalBounds = true;
    [SerializeField] private bool showMeshBounds = true;
    [SerializeField] private bool showColorKey = true;
}

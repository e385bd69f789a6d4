/*
 * Drives an item's emissive glow: a steady cyan glow while it is selected and a yellow pulse when
 * it is picked up, both through an EmissiveController on the same object. The isSelected flag
 * makes repeated show and clear calls harmless, and SuppressEmissive blocks new glows while still
 * letting the flag reset. The pickup effect drops any selection glow, waits frame by frame for the
 * pulse to end, then restores the earlier color and selection. Separate private helpers set
 * emission directly on renderer materials, saving each material's starting emission under an extra
 * property so it can be restored.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

/// <summary>
/// Handles visual effects for selecting and picking up items.
/// </summary>
public class ItemSelectionVisualController : MonoBehaviour
{
    private Utils.EmissiveController emissiveController;
    /// <summary>
    /// True only while the selection glow is applied; both show and clear check it first.
    /// </summary>
    private bool isSelected;

    private Color selectionColor = new Color(0.4f, 0.8f, 1f, 1f); // bright cyan

    void Awake()
    {
        // Awake ensures the controller exists, reusing one already on the object or adding a new
        // one, so later calls never see null.
        emissiveController = GetComponent<Utils.EmissiveController>();
        if (emissiveController == null)
        {
            emissiveController = gameObject.AddComponent<Utils.EmissiveController>();
        }
    }

    /// <summary>
    /// When true, selection/pickup glows won't be applied (used when the item is in the player's inventory).
    /// </summary>
    public bool SuppressEmissive { get; set; }

    public void ShowSelectionEffect()
    {
        // Returning early when already selected avoids reapplying the glow. Under suppression the
        // flag stays false.
        if (isSelected || SuppressEmissive) return;

        isSelected = true;
        emissiveController.SetPulsing(false);
        emissiveController.SetIntensity(0.5f);
        emissiveController.SetEmissionColor(selectionColor);
    }

    public void ClearSelectionEffect()
    {
        if (!isSelected) return;

        isSelected = false;

        // The flag is reset before this check, so a suppressed item can still be selected again
        // once suppression ends.
        if (SuppressEmissive) return;

        emissiveController.SetPulsing(false);
        emissiveController.SetIntensity(0f);
        emissiveController.SetEmissionColor(Color.white);
    }

    public enum VisualEffectType
    {
        Selection,
        Pickup
    }

    public void TriggerEffect(VisualEffectType effectType)
    {
        switch (effectType)
        {
            case VisualEffectType.Selection:
                ShowSelectionEffect();
                break;
            case VisualEffectType.Pickup:
                ShowPickupEffect();
                break;
        }
    }

    public async void ShowPickupEffect()
    {
        // The selection state is captured first, because ClearSelectionEffect resets isSelected.
        bool wasSelected = isSelected;
        if (wasSelected)
            ClearSelectionEffect();

        // Read after clearing, so a selected item records white here, because the clear set the
        // color to white and intensity to zero.
        Color originalColor = emissiveController.GetEmissionColor();
        emissiveController.SetEmissionColor(Color.yellow);
        emissiveController.StartPulsing(2, 0f, 0.5f, 1f);

        // Polls once per frame until the controller reports the pulse has ended.
        while (emissiveController.IsPulsing)
        {
            await UniTask.Yield();
        }

        // If suppression was switched on during the pulse, neither the color nor the selection
        // glow is restored.
        if (SuppressEmissive) return;

        emissiveController.SetEmissionColor(originalColor);
        if (wasSelected)
        {
            // isSelected is false after the earlier clear, so ShowSelectionEffect passes its guard
            // and reapplies the cyan glow.
            ShowSelectionEffect();
        }
    }

    private void OverrideEmissionColor(Color color)
    {
        // Passing true includes inactive child renderers, so hidden parts are recolored as well.
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            Material[] materials = renderer.materials;
            foreach (Material material in materials)
            {
                try
                {
                    // Materials whose shader exposes none of the three emission properties are
                    // logged and left unchanged.
                    if (!HasAnyEmissionProperty(material))
                    {
                        Debug.LogWarning($"Material '{material.name}' on '{gameObject.name}' doesn't support emission properties. Skipping selection effect.");
                        continue;
                    }

                    if (!material.HasProperty("_OriginalEmissionColor"))
                    {
                        Color currentEmission = GetCurrentEmissionColor(material);
                        material.SetColor("_OriginalEmissionColor", currentEmission);
                    }

                    SetEmissionColor(material, color);
                }
                catch (System.Exception e)
                {
                    // Each material is handled in its own try, so one failing material does not
                    // stop the rest.
                    Debug.LogError($"Failed to apply selection effect to material '{material.name}' on '{gameObject.name}': {e.Message}");
                }
            }
        }
    }

    private bool HasAnyEmissionProperty(Material material)
    {
        // Accepts any of three emission property names, since different shaders name the emission
        // color differently.
        return material.HasProperty("_EmissionColor") ||
               material.HasProperty("_EmissiveColor") ||
               material.HasProperty("emissiveFactor");
    }

    private Color GetCurrentEmissionColor(Material material)
    {
        // Checks in the same order as SetEmissionColor, so a value is read from the same property
        // it would be written to. Black is returned when none exists.
        if (material.HasProperty("_EmissionColor"))
            return material.GetColor("_EmissionColor");
        if (material.HasProperty("_EmissiveColor"))
            return material.GetColor("_EmissiveColor");
        if (material.HasProperty("emissiveFactor"))
            return material.GetColor("emissiveFactor");
        return Color.black;
    }

    private void SetEmissionColor(Material material, Color color)
    {
        // Only the first matching property is set, and only _EmissionColor also needs the
        // _EMISSION keyword enabled.
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", color);
            material.EnableKeyword("_EMISSION");
        }
        else if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor("_EmissiveColor", color);
        }
        else if (material.HasProperty("emissiveFactor"))
        {
            material.SetColor("emissiveFactor", color);
        }
    }

    private void RestoreEmissionColor()
    {
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            Material[] materials = renderer.materials;
            foreach (Material material in materials)
            {
                try
                {
                    // Only materials that have a saved original color are restored; all others are
                    // left as they are.
                    if (material.HasProperty("_OriginalEmissionColor"))
                    {
                        Color originalColor = material.GetColor("_OriginalEmissionColor");
                        SetEmissionColor(material, originalColor);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"Failed to restore emission color on material '{material.name}' on '{gameObject.name}': {e.Message}");
                }
            }
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using Utils;

/// <summary>
/// Single process-wide blur layer.
///
/// Owners acquire/release the backdrop; the controller activates it when
/// the first owner acquires and deactivates it on the frame after the last
/// one releases.
///
/// Theme changes (tint, brightness, vibrancy) are applied to the one
/// backdrop's TranslucentImage components.
/// </summary>
public class BlurBackdropController : Singleton<BlurBackdropController>
{
    [Tooltip("The uGUI Canvas + TranslucentImage children that draw the blur. Activated/deactivated by refcount.")]
    [SerializeField] private GameObject backdrop;

    /// <summary>
    /// Each owner counts once; acquiring twice with the same owner needs only one release.
    /// </summary>
    HashSet<object> owners = new HashSet<object>();
    Coroutine pendingHide;

    public void Acquire(object owner)
    {
        // A repeat Acquire does nothing, including not cancelling a pending hide.
        if (!owners.Add(owner)) return;
        // A new owner within the grace frame cancels the hide, so handing the backdrop between
        // screens does not flicker.
        if (pendingHide != null)
        {
            StopCoroutine(pendingHide);
            pendingHide = null;
        }
        // Rewires the camera source only on the first owner; later owners reuse it.
        if (owners.Count == 1)
            ShowImmediate();
    }

    public void Release(object owner)
    {
        if (!owners.Remove(owner)) return;
        if (owners.Count == 0 && pendingHide == null)
            pendingHide = StartCoroutine(HideAfterFrame());
    }

    void ShowImmediate()
    {
        backdrop.SetActive(true);
        WireCameraSource();
    }

    IEnumerator HideAfterFrame()
    {
        yield return null;
        pendingHide = null;
        // Re-checked because an owner may have acquired during the waited frame.
        if (owners.Count == 0)
            backdrop.SetActive(false);
    }

    /// <summary>
    /// Wire each TranslucentImage to the main camera's blur source and
    /// apply the shared tint and blur settings.
    /// </summary>
    void WireCameraSource()
    {
        var source = Camera.main != null
            ? Camera.main.GetComponent<TranslucentImageSource>()
            : null;
        // Without a blur source on the main camera the images keep their previous source and tint.
        if (source == null) return;

        // The true argument includes inactive children, so hidden panels are themed as well.
        foreach (var blur in backdrop.GetComponentsInChildren<TranslucentImage>(true))
        {
            blur.source = source;
            blur.color = new Color(0.020f, 0.050f, 0.220f, 0.82f);
            blur.foregroundOpacity = 0.62f;
            blur.brightness = -0.14f;
            blur.flatten = 0.30f;
            blur.vibrancy = 1.1f;
        }
    }
}

/*
 * Keeps the sibling TranslucentImage registered with TranslucentImageManager while this component
 * is enabled, so the manager can assign it the current blur source.
 */
using LeTai.Asset.TranslucentImage;
using UnityEngine;

[RequireComponent(typeof(TranslucentImage))]
public class TranslucentImageAutoSource : MonoBehaviour
{
    private TranslucentImage translucentImage;

    private void Awake()
    {
        translucentImage = GetComponent<TranslucentImage>();
    }

    private void OnEnable()
    {
        TranslucentImageManager.Register(translucentImage);
    }

    private void OnDisable()
    {
        TranslucentImageManager.Unregister(translucentImage);
    }
}

/*
 * Decides which TranslucentImageSource the translucent UI images sample from by taking it from the
 * main camera, and adds one to that camera if none exists. The source is re-resolved at Start, on
 * each game mode change, and when the room is initialized. SetSource raises SourceChanged and
 * pushes the source to every registered image. Registration is static, so images can register
 * whether or not the instance has started. A new image gets the current source at once when one is
 * set.
 */
using System;
using System.Collections.Generic;
using LeTai.Asset.TranslucentImage;
using UnityEngine;

public class TranslucentImageManager : Singleton<TranslucentImageManager>, ISubscriber
{
    /// <summary>
    /// This list is static and shared by all callers. Register rejects duplicates and nulls.
    /// </summary>
    private static readonly List<TranslucentImage> registeredImages = new List<TranslucentImage>();
    
    [Header("Blur Configuration")]
    [SerializeField] [Tooltip("Blur config to use when adding TranslucentImageSource to cameras")]
    private BlurConfig defaultBlurConfig;
    
    public static TranslucentImageSource CurrentSource { get; private set; }
    
    public static event Action<TranslucentImageSource> SourceChanged;
    
    List<Action> ISubscriber.UnsubscribeActions { get; set; }
    
    private void Start()
    {
        // Monitor for mode changes
        SubscriptionTracker.Subscribe<GameModeType>(this, GameFlow.ModeChangedEvent, (_) =>
        {
            UpdateSourceFromCurrentCamera();
        });

        // Monitor for room changes
        RoomManager.RoomInitialized.RunIfOrWhenInitialized(this, () =>
        {
            UpdateSourceFromCurrentCamera();
        });

        UpdateSourceFromCurrentCamera();
    }
    
    private void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    private void UpdateSourceFromCurrentCamera()
    {
        var camera = Camera.main;
        // With no main camera nothing changes, and CurrentSource keeps its previous value.
        if (camera == null)
            return;

        // Check if the camera has a TranslucentImageSource component
        var source = camera.GetComponent<TranslucentImageSource>();
        
        // If no source exists, add one
        if (source == null)
        {
            source = camera.gameObject.AddComponent<TranslucentImageSource>();
            
            // Configure the new source
            if (defaultBlurConfig != null)
            {
                source.BlurConfig = defaultBlurConfig;
            }
            
            Debug.Log($"[TranslucentImageManager] Added TranslucentImageSource to {camera.name}");
        }

        SetSource(source);
    }

    public static void SetSource(TranslucentImageSource source)
    {
        // This is a reference comparison. Passing the current source again raises no event and
        // updates no images.
        if (CurrentSource == source)
            return;

        CurrentSource = source;
        SourceChanged?.Invoke(source);
        UpdateAllRegisteredImages();
    }

    public static void Register(TranslucentImage image)
    {
        if (image == null || registeredImages.Contains(image))
            return;

        registeredImages.Add(image);
        
        // Apply current source immediately
        if (CurrentSource != null)
        {
            image.source = CurrentSource;
        }
    }

    public static void Unregister(TranslucentImage image)
    {
        registeredImages.Remove(image);
    }

    private static void UpdateAllRegisteredImages()
    {
        // Destroyed images compare equal to null under Unity's overloaded equality. They are
        // dropped here before the loop writes to them.
        registeredImages.RemoveAll(img => img == null);
        
        foreach (var image in registeredImages)
        {
            image.source = CurrentSource;
        }
    }

    public static TranslucentImageSource GetCurrentSource()
    {
        // The source is resolved lazily on first request. The result can still be null when there
        // is no main camera or no instance.
        if (CurrentSource == null && Obj != null)
        {
            Obj.UpdateSourceFromCurrentCamera();
        }
        
        return CurrentSource;
    }

    public static void Refresh()
    {
        if (Obj != null)
        {
            Obj.UpdateSourceFromCurrentCamera();
        }
    }
}

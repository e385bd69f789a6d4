using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class ObjectPreview
{
    private static readonly Vector2 DEFAULT_SIZE = new Vector2(256f, 256f);
    private static readonly float DEFAULT_SPACING = 50f;

    private static float LastOffset;

    private static readonly List<PreviewComponent> activeComponents = new List<PreviewComponent>();

    public static void DestroyPreview(GameObject previewObject)
    {
        if (previewObject == null) return;

        // Find all PreviewComponents that are parents of this object
        foreach (var component in activeComponents.ToList())
        {
            if (TransformUtils.HasParentOrSelf(previewObject, component.WorldSpaceContainer))
            {
                activeComponents.Remove(component);
                component.Cleanup();
            }
        }
    }

    public static RawImage CreatePreviewImage(GameObject previewObject, RawImage image, Transform parent, float margins = 0f)
    {
        var container = new GameObject("Rendered Object Preview");
        container.transform.SetParent(parent, false);
        // Each preview is shifted 50 units along x so their cameras do not see each other's
        // objects; the offset resets only in CleanupAll.
        container.transform.localPosition = new Vector3(LastOffset, 0, 0);
        LastOffset += DEFAULT_SPACING;

        // Create rotator as child of container
        var rotator = new GameObject("Rotator").AddComponent<Rotator>();
        rotator.transform.SetParent(container.transform, false);

        // Create camera as separate object (initially at container origin)
        var cameraObj = new GameObject("PreviewCamera");
        var cam = cameraObj.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0, 0, 0, 0);
        cam.orthographic = true;

        // Calculate bounds before setting parent
        cam.orthographicSize = previewObject.GetComponentInChildren<Renderer>().bounds.extents.magnitude;
        // margins is a fraction: 0.2 gives 20% more room around the object.
        cam.orthographicSize *= 1 + margins;
        cam.nearClipPlane = 0.001f;
        cam.farClipPlane = 2000f;
        cam.enabled = true;
        cam.cullingMask = -1;

        // Parent the camera GameObject to container so it moves together, but keeps its own transform/alpha
        cameraObj.transform.SetParent(container.transform, false);

        var renderTexture = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32);
        renderTexture.name = "PreviewRT_" + previewObject.name;
        renderTexture.Create();
        cam.targetTexture = renderTexture;

        previewObject.SetActive(true);

        previewObject.transform.SetParent(rotator.transform, false);
        rotator.targetObject = previewObject;

        // Calculate camera position using bounds
        var bounds = previewObject.GetComponentInChildren<Renderer>().bounds;
        var targetPos = bounds.center;

        // Set camera position AFTER parenting (camera is still world-space object, just child of container)
        cam.transform.position = targetPos + new Vector3(0, 0, -500);
        cam.transform.LookAt(targetPos);

        // When no image is passed one is created and parented; a caller-supplied image keeps its
        // own place.
        var preview = image == null;
        if (image is null)
            image = new GameObject("PreviewImage").AddComponent<RawImage>();
        if (preview)
            image.transform.SetParent(parent, false);

        image.texture = renderTexture;

        var component = container.AddComponent<PreviewComponent>();
        component.Initialize(renderTexture, cameraObj, container, image);

        activeComponents.Add(component);
        // Destroying the image releases the camera, texture and container, so the caller need not
        // call cleanup itself.
        image.gameObject.AddComponent<OnDestroyCallback>().OnDestroyed = () =>
        {
            if (component != null)
            {
                activeComponents.Remove(component);
                component.Cleanup();
            }
        };

        return image;
    }

    // Forces cleanup of any previews within the given transform
    public static void CleanupWithinTransform(Transform parent)
    {
        var components = parent.GetComponentsInChildren<PreviewComponent>();
        // Finds only components inside the given transform, which are on containers, not images
        // placed elsewhere.
        foreach (var component in components)
        {
            if (component != null)
            {
                // Remove from tracking list first
                activeComponents.Remove(component);
                component.Cleanup();
            }
        }
    }

    public static void CleanupAll()
    {
        // Operate on a copy of the list
        foreach (var component in activeComponents.ToArray())
        {
            if (component != null)
            {
                component.Cleanup();
            }
        }
        activeComponents.Clear();
        LastOffset = 0f; // Reset positioning
    }

    // Dedicated component to store cleanup info and handle its own lifecycle
    private class PreviewComponent : MonoBehaviour
    {
        private RenderTexture renderTexture;
        private GameObject cameraObject;
        public GameObject WorldSpaceContainer;
        private RawImage targetImage;

        public void Initialize(RenderTexture rt, GameObject camera, GameObject container, RawImage image)
        {
            renderTexture = rt;
            cameraObject = camera;
            WorldSpaceContainer = container;
            targetImage = image;
        }

        private void Update()
        {
            // Re-enable the camera while the target image is active in the UI hierarchy.
            if (cameraObject != null && targetImage != null && targetImage.gameObject.activeInHierarchy)
            {
                var cam = cameraObject.GetComponent<Camera>();
                if (cam != null && !cam.enabled)
                {
                    cam.enabled = true; // Ensure it's on
                }
            }
        }

        public void Cleanup()
        {
            if (cameraObject != null)
            {
                Destroy(cameraObject);
            }
            if (renderTexture != null)
            {
                // The GPU memory is released before the texture object is destroyed.
                renderTexture.Release();
                Destroy(renderTexture);
            }
            if (WorldSpaceContainer != null)
            {
                Destroy(WorldSpaceContainer);
            }
        }

        private void OnDestroy()
        {
            // Cleanup tolerates repeated calls because each resource is checked for null first.
            Cleanup();
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class UnityUtils
{
    /// <summary>
    /// A fixed far-away point used by MoveOffWorld to park objects out of view without deactivating
    /// them.
    /// </summary>
    public static readonly Vector3 OffWorld = new(-1000, -1000, -1000);
    
    /// <summary>
    /// Extension mathod to get a component by type safely or add it if it doesn't exist.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static T GetOrAddComponent<T>(this GameObject obj) where T : Component
    {
        var component = obj.GetComponent<T>();
        // Unity's overloaded equality is used, so a destroyed component also counts as missing and
        // gets replaced.
        if (component == null)
        {
            component = obj.AddComponent<T>();
        }
        return component;
    }
    
    /// <summary>
    /// Extension method to get a component by type or add it if it doesn't exist (non-generic version).
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="componentType"></param>
    /// <returns></returns>
    public static Component GetOrAddComponent(this GameObject obj, Type componentType)
    {
        var component = obj.GetComponent(componentType);
        if (component == null)
        {
            component = obj.AddComponent(componentType);
        }
        return component;
    }
    
    /// <summary>
    /// Extension method to get an object in hierarchy of itself or its parents.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static T GetComponentInSelfOrParent<T>(this GameObject obj) where T : Component
    {
        // Check if the GameObject itself has the component
        var component = obj.GetComponent<T>();
        if (component != null)
            return component;

        // Check the parents recursively
        var parentTransform = obj.transform.parent;
        while (parentTransform != null)
        {
            component = parentTransform.GetComponent<T>();
            if (component != null)
                return component;
            parentTransform = parentTransform.parent;
        }

        // Return null if no component is found
        return null;
    }
    
    /// <summary>
    /// Extension method to get an object in hierarchy of itself or its parents, then children.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static T GetComponentInParentOrChildren<T>(this GameObject obj) where T : Component
    {
        var component = obj.GetComponentInParent<T>();
        // GetComponentInParent already checks the object itself, so children are searched only
        // when neither self nor any ancestor has T.
        return component != null ? component : obj.GetComponentInChildren<T>();
    }

    /// <summary>
    /// Destroys children of a transform based on an optional predicate.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="shouldDelete">If null, then all children are deleted.</param>
    public static void ClearChildren(this Transform parent, Func<Transform, bool> shouldDelete = null)
    {
        foreach (Transform child in parent)
        {
            if (shouldDelete == null || shouldDelete(child))
            {
                // Destroy is deferred to the end of the frame, so the child stays in the hierarchy
                // during this loop and enumeration is not disturbed.
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    public static void DestroyAllChildren(this GameObject parent)
    {
        ClearChildren(parent.transform);
    }

    public static void DestroyChildrenExcept(this Transform parent, Transform except)
    {
        foreach (Transform child in parent)
        {
            if (child != except)
            {
                // Children are removed only at frame end, so childCount still includes them for
                // the rest of this frame.
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    public static Vector3 XZ(this Vector2 vector)
    {
        return new Vector3(vector.x, 0, vector.y);
    }
    
    /// <summary>
    /// Checks if the GameObject or any of its parent objects has the specified tag.
    /// </summary>
    /// <param name="obj">The GameObject to check.</param>
    /// <param name="tag">The tag to look for.</param>
    /// <returns>True if the tag is found on the GameObject or any of its parents; otherwise, false.</returns>
    public static bool HasTagInHierarchy(this GameObject obj, string tag)
    {
        if (obj == null)
            return false;

        for (var current = obj.transform; current != null; current = current.parent)
        {
            if (current.CompareTag(tag))
                return true;
        }

        return false;
    }
    
    public static void RemoveTagInHierarchy(this GameObject obj, string tag)
    {
        if (obj == null)
            return;
        
        // Remove the tag from the current GameObject if it matches
        if (obj.CompareTag(tag))
            obj.tag = "Untagged"; // Set to default tag to "remove" the tag

        // Recursively process all children
        foreach (Transform child in obj.transform)
        {
            RemoveTagInHierarchy(child.gameObject, tag);
        }
    }
    
    /// <summary>
    /// Returns a string representing the full path of a GameObject
    /// </summary>
    public static string Path(this GameObject obj)
    {
        if (obj == null)
            return "null";
            
        // Scene path
        var scene = obj.scene;
        var scenePath = scene.IsValid() ? scene.name : "Unknown Scene";
        
        // GameObject hierarchy path
        var objPath = obj.name;
        var parent = obj.transform.parent;
        while (parent != null)
        {
            // Names are prepended while walking up, e.g. Root/Arm/Hand for an object named Hand.
            objPath = parent.name + "/" + objPath;
            parent = parent.parent;
        }
        
        return $"{scenePath}::{objPath}";
    }
    
    /// <summary>
    /// Performs an action after an optional delay. Wait one frame if no delay is provided.
    /// </summary>
    /// <param name="monoBehaviour"></param>
    /// <param name="action"></param>
    /// <param name="delay"></param>
    public static void Defer(this MonoBehaviour monoBehaviour, System.Action action, float delay = 0f)
    {
        monoBehaviour.StartCoroutine(DelayCoroutine());
        return;

        IEnumerator DelayCoroutine()
        {
            // A zero delay still waits one frame rather than running at once.
            if (Mathf.Approximately(delay, 0f))
            {
                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(delay);
            }

            // If the MonoBehaviour is destroyed or disabled before the wait ends, the coroutine
            // stops and the action never runs.
            action?.Invoke();
        }
    }
    
    public static string FormatSize(float sizeInMeters)
    {
        // Examples: 0.005 gives "5mm", 0.25 gives "25.0cm", 2 gives "2.0m"; negative values fall
        // into the mm branch.
        return sizeInMeters switch
        {
            < 0.01f => $"{sizeInMeters * 1000:F0}mm",
            < 1f => $"{sizeInMeters * 100:F1}cm",
            _ => $"{sizeInMeters:F1}m"
        };
    }

    public static void SetLayerRecursively(this GameObject obj, int layer)
    {
        obj.layer = layer;
        foreach (Transform child in obj.transform)
        {
            SetLayerRecursively(child.gameObject, layer);
        }
    }
    
    /// <summary>
    /// Get the layers of all children recursively.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static IEnumerable<int> GetLayersRecursively(this GameObject obj)
    {
        // Includes inactive objects and the root itself, in the same depth-first order that
        // SetLayersRecursively relies on.
        var allTransforms = obj.GetComponentsInChildren<Transform>(true);
        foreach (var objTransform in allTransforms)
        {
            yield return objTransform.gameObject.layer;
        }
    }
    
    /// <summary>
    /// Copy the layers recursively to another object
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="layers"></param>
    public static void SetLayersRecursively(this GameObject obj, IList<int> layers)
    {
        var allTransforms = obj.GetComponentsInChildren<Transform>(true);
        // Layers are matched by index, so the hierarchy must have the same shape as the one they
        // were read from; extra entries on either side are ignored.
        for(var i = 0; i < allTransforms.Length && i < layers.Count; i++)
        {
            allTransforms[i].gameObject.layer = layers[i];
        }
    }
    
    /// <summary>
    /// If in play mode, use Destroy. Else use DestroyImmediate, allowing assets to be destroyed.
    /// </summary>
    /// <param name="obj"></param>
    public static void SmartDestroy(this UnityEngine.Object obj)
    {
        if (obj == null)
            return;

        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(obj);
        }
        else
        {
            // The true argument allows assets to be destroyed as well, which permanently deletes
            // them outside play mode.
            UnityEngine.Object.DestroyImmediate(obj, true);
        }
    }
    
    /// <summary>
    /// Copies the values of all fields and properties from Component A to Component B, then removes Component A.
    /// Component B is added to the target if it doesn't exist yet.
    /// </summary>
    /// <typeparam name="T">The type of component to move, must be the same in both GameObjects.</typeparam>
    /// <param name="fromGameObject">The source GameObject containing Component A.</param>
    /// <param name="toGameObject">The target GameObject to receive Component B.</param>
    /// <returns>The updated Component B on the target GameObject, or null if the operation fails.</returns>
    public static T MoveComponent<T>(GameObject fromGameObject, GameObject toGameObject) where T : Component
    {
        if (fromGameObject == null || toGameObject == null)
            return null;

        // Get Component A and add Component B
        var componentA = fromGameObject.GetComponent<T>();
        if (componentA == null)
            return null;
        var componentB = toGameObject.GetOrAddComponent<T>();

        var type = typeof(T);

        // Copy fields
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // Readonly fields would throw on SetValue, so they are skipped.
            if (!field.IsInitOnly) // Skip readonly fields
            {
                field.SetValue(componentB, field.GetValue(componentA));
            }
        }

        // Copy properties
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanWrite && property.CanRead) // Only copy readable/writable properties
            {
                // Properties such as name or transform may be copied too, since every public
                // read-write property of T is included.
                property.SetValue(componentB, property.GetValue(componentA));
            }
        }

        // Remove Component A
        componentA.SmartDestroy();

        return componentB;
    }
    
    public static void QuitApplication()
    {
        Application.Quit();
    }

    public static void ExtendColliderDepth(this GameObject obj, float minDepth = 0.3f)
    {
        // if it already has a box collider, then quit
        if (obj.GetComponent<BoxCollider>() != null)
        {
            return;
        }
        
        // save the rotation
        var transform = obj.transform;
        var originalWorldRotation = transform.rotation;
        // Bounds are measured with rotation reset so the axis-aligned world bounds match the
        // object's local axes.
        transform.rotation =  Quaternion.identity;

        // Compute bounds of all renderers
        var combinedBounds = obj.Bounds();
        // Abs removes sign flips caused by negative scale.
        var localSize = transform.InverseTransformVector(combinedBounds.size).Abs(); // Convert bounds size to local space
        var localCenter = transform.InverseTransformPoint(combinedBounds.center); // Convert bounds center to local space

        // Restore the original rotation
        transform.rotation = originalWorldRotation;

        // Find the smallest dimension and increase it
        if (localSize.x <= localSize.y && localSize.x <= localSize.z)
        {
            localSize.x = Mathf.Max(localSize.x, minDepth); // Make depth (smallest dimension) at least minDepth
        }
        else if (localSize.y <= localSize.x && localSize.y <= localSize.z)
        {
            localSize.y = Mathf.Max(localSize.y, minDepth);
        }
        else
        {
            localSize.z = Mathf.Max(localSize.z, minDepth);
        }

        // Create a new BoxCollider
        var boxCollider = obj.AddComponent<BoxCollider>();
        boxCollider.size = localSize;
        boxCollider.center = localCenter;
    }

    public static void MoveOffWorld(this GameObject obj)
    {
        obj.transform.position = OffWorld;
    }
    
    /// <summary>
    /// Decay a float value to a target value at a given speed. returns true if the value is close to the target.
    /// </summary>
    /// <param name="animator"></param>
    /// <param name="param"></param>
    /// <param name="target"></param>
    /// <param name="speed"></param>
    /// <param name="threshold"></param>
    /// <returns></returns>
    public static bool DecayFloat(this Animator animator, int param, float target, float speed, float threshold = 0.01f)
    {
        var value = animator.GetFloat(param);
        // Once within threshold the value snaps exactly to target and true is returned.
        if (Mathf.Abs(value - target) < threshold)
        {
            animator.SetFloat(param, target);
            return true;
        }
        
        // Frame-rate independent: the value moves at most speed units per second.
        animator.SetFloat(param, Mathf.MoveTowards(value, target, speed * Time.deltaTime));
        return false;
    }
}

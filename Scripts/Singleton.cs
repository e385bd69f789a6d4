using UnityEngine;

/// <summary>
/// Base for one-per-scene components. Obj is the live instance: the one whose Awake ran last, or,
/// before any Awake, the first one found in the scene (inactive objects included). It reads null
/// when no instance exists; nothing is created on read.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T obj;

    /// <summary>
    /// Fires when an instance has registered itself as Obj, before its Initialize runs.
    /// </summary>
    public static readonly Initializer SingletonInit = new Initializer();

    /// <summary>
    /// Fires when an instance's Awake (including Initialize) has finished.
    /// </summary>
    public static readonly Initializer AwakeInit = new Initializer();

    public static T Obj
    {
        get
        {
            // Destroyed instances compare equal to null, so a destroyed Obj is looked up again.
            if (obj == null)
                obj = FindFirstObjectByType<T>(FindObjectsInactive.Include);
            return obj;
        }
        set { obj = value; }
    }

    protected virtual void Awake()
    {
        obj = this as T;
        SingletonInit.Initialize();
        Initialize();
        AwakeInit.Initialize();
    }

    /// <summary>
    /// Per-instance setup run from Awake, after Obj is set.
    /// </summary>
    protected virtual void Initialize()
    {
    }
}

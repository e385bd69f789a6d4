/*
 * Finds a dialog prefab by exact object name, or null if none matches.
 */
using System.Collections.Generic;
using UnityEngine;

public class DialogPrefabs : Singleton<DialogPrefabs>
{
    public List<GameObject> Prefabs;

    public GameObject GetDialogPrefab(string name)
    {
        return Prefabs.Find(prefab => prefab.name == name);
    }
}

/*
 * Logs each enable and disable of this object together with its name and the text from
 * SimpleCallStack.Get(1).
 */
using Utils;
using UnityEngine;

public class DebugTracking : MonoBehaviour
{
    private void OnEnable()
    {
        Debug.Log("OnEnable called on " + gameObject.name + "\n" + SimpleCallStack.Get(1));
    }
    private void OnDisable()
    {
        Debug.Log("OnDisable called on " + gameObject.name + "\n" + SimpleCallStack.Get(1));
    }
}

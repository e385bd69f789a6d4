/*
 * Shows a small marker at the player's movement destination. The marker is built from the assigned
 * prefab, or from a sphere if none is assigned, and scaled to a tenth. It stays hidden until
 * SetDestination moves it and shows it, and ClearDestination hides it again.
 */
using UnityEngine;

public class DestinationMarker : MonoBehaviour
{
    [Tooltip("Prefab used to visualize the player's current movement destination. Can be left null to use a primitive sphere.")]
    [SerializeField]
    GameObject markerPrefab;
    GameObject destinationMarker;

    void Start()
    {
        // create the destination marker, we'll use this to show the user's current move destination
        destinationMarker = markerPrefab ?
            Instantiate(markerPrefab) :
            GameObject.CreatePrimitive(PrimitiveType.Sphere);
        destinationMarker.transform.localScale = Vector3.one * 0.1f;

        destinationMarker.SetActive(false);
    }

    public void SetDestination(Vector3 position)
    {
        destinationMarker.transform.position = position;
        destinationMarker.SetActive(true);
    }

    public void ClearDestination()
    {
        // Allows ClearDestination to be called before Start has created the marker.
        if (destinationMarker)
            destinationMarker.SetActive(false);
    }
}

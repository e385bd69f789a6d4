using UnityEngine;

/// <summary>
/// Turns targetObject with the pointer: dragging sideways spins it about the vertical axis and
/// dragging up or down tilts it about the camera's right axis. Without dragAnywhere a drag only
/// starts on the target itself.
/// </summary>
public class Rotator : MonoBehaviour
{
    public GameObject targetObject;
    public Camera targetCamera;
    public bool dragAnywhere;
    public float degreesPerPixel = 0.4f;

    private bool dragging;
    private Vector3 lastPointer;
    private Quaternion initialRotation = Quaternion.identity;
    private GameObject initialTarget;

    /// <summary>
    /// Puts the target back to the rotation it had when it was assigned, and ends any drag.
    /// </summary>
    public void Reset()
    {
        dragging = false;
        if (targetObject == null) return;
        if (initialTarget != targetObject)
        {
            initialTarget = targetObject;
            initialRotation = targetObject.transform.localRotation;
        }
        targetObject.transform.localRotation = initialRotation;
    }

    private void Update()
    {
        if (targetObject == null) return;
        if (initialTarget != targetObject)
        {
            initialTarget = targetObject;
            initialRotation = targetObject.transform.localRotation;
        }

        if (Input.GetMouseButtonDown(0) && (dragAnywhere || PointerOnTarget()))
        {
            dragging = true;
            lastPointer = Input.mousePosition;
        }
        if (!Input.GetMouseButton(0))
        {
            dragging = false;
            return;
        }
        if (!dragging) return;

        var delta = Input.mousePosition - lastPointer;
        lastPointer = Input.mousePosition;
        var cam = targetCamera != null ? targetCamera : Camera.main;
        var right = cam != null ? cam.transform.right : Vector3.right;
        var t = targetObject.transform;
        t.Rotate(Vector3.up, -delta.x * degreesPerPixel, Space.World);
        t.Rotate(right, delta.y * degreesPerPixel, Space.World);
    }

    private bool PointerOnTarget()
    {
        var cam = targetCamera != null ? targetCamera : Camera.main;
        if (cam == null) return false;
        var ray = cam.ScreenPointToRay(Input.mousePosition);
        return Physics.Raycast(ray, out var hit) && hit.transform.IsChildOf(targetObject.transform);
    }
}

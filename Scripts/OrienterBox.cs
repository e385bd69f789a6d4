/*
 * Places a set of three dimension arrows at the lowest corner of an object's world-space bounds
 * and labels each arrow with its measured size. Setup scales the height, width and depth arrows
 * uniformly by the bounds' y, x and z sizes, then rescales each label against its arrow so every
 * label ends up at the same world size.
 */
using UnityEngine;

public class OrienterBox : MonoBehaviour
{
    public Transform ForwardArrow;
    public TMPro.TextMeshPro ForwardText;

    public Transform HeightParent;
    public TMPro.TextMeshPro HeightText;

    public Transform WidthParent;
    public TMPro.TextMeshPro WidthText;
    public void Setup(Transform obj, Bounds globalBounds, Bounds localBounds)
    {
        transform.position = globalBounds.min;
        // Floors each size at 0.01 so the divisions below never divide by zero; a flat object with
        // y = 0 gets a height of 0.01. The position above was already taken from the unclamped
        // minimum.
        globalBounds.size = VectorUtils.Clamp(globalBounds.size, 0.01f, float.MaxValue);

        // color arrow
        foreach (Renderer r in ForwardArrow.GetComponentsInChildren<Renderer>())
        {
            r.material.color = Color.green;
        }

        //  up arrow is height
        HeightParent.localScale = new Vector3(globalBounds.size.y, globalBounds.size.y, globalBounds.size.y);

        //  right arrow is width
        WidthParent.localScale = new Vector3(globalBounds.size.x, globalBounds.size.x, globalBounds.size.x);

        //  forward arrow is depth
        ForwardArrow.localScale = new Vector3(globalBounds.size.z, globalBounds.size.z, globalBounds.size.z);

        float maxScale = Mathf.Max(globalBounds.size.x, globalBounds.size.y, globalBounds.size.z);


        // invert scale so text is correct size
        HeightText.transform.localScale = Vector3.one * maxScale / HeightParent.localScale.x;
        WidthText.transform.localScale = Vector3.one * maxScale / WidthParent.localScale.x;
        ForwardText.transform.localScale = Vector3.one * maxScale / ForwardArrow.localScale.x;

        HeightText.text = UnityUtils.FormatSize(globalBounds.size.y);
        WidthText.text = UnityUtils.FormatSize(globalBounds.size.x);
        ForwardText.text = "Forward " + UnityUtils.FormatSize(globalBounds.size.z);
    }
}

using UnityEngine;

public class Comment : MonoBehaviour
{
    /// <summary>
    /// Inspector-only note; nothing reads the field at runtime.
    /// </summary>
    [TextArea(3, 10)] // Min 3 lines, max 10 lines in Inspector
    [SerializeField] string comment = "Enter your comment here...";
}

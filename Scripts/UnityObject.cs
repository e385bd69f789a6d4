/// <summary>
/// Attached to the gameobject of objects to add qualities like highlighting on hover
/// </summary>
public class UnityObject : UnityBaseObject {
}

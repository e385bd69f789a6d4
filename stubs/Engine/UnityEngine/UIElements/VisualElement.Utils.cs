// Stand-in for VisualElement's transform (position, rotation, scale) and ancestor lookup.
namespace UnityEngine.UIElements
{
    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
        Matrix4x4 matrix { get; }
    }

    public partial class VisualElement
    {
        private sealed class ElementTransform : ITransform
        {
            public Vector3 position { get; set; }
            public Quaternion rotation { get; set; } = Quaternion.identity;
            public Vector3 scale { get; set; } = Vector3.one;
            public Matrix4x4 matrix => Matrix4x4.TRS(position, rotation, scale);
        }

        private ElementTransform m_Transform;

        /// <summary>
        /// Values set here never move the element or change layout or worldBound in this stub,
        /// unlike Unity.
        /// </summary>
        public ITransform transform => m_Transform ??= new ElementTransform();

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var p = parent; p != null; p = p.parent)
                if (p is T t) return t;
            return null;
        }
    }
}

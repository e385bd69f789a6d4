using UnityEngine;

namespace Utils
{
    /// <summary>
    /// The project's physics layers and the masks built from them.
    /// </summary>
    public static class LayerUtils
    {
        public static int WallLayer => LayerMask.NameToLayer("Wall");

        public static int PreviewLayer => LayerMask.NameToLayer("Preview");

        /// <summary>
        /// Only the preview layer, for cameras and lights that render object previews.
        /// </summary>
        public static int PreviewMask => 1 << PreviewLayer;

        /// <summary>
        /// What scene queries hit by default: everything but Ignore Raycast and the preview layer.
        /// </summary>
        public static LayerMask DefaultQueryLayers => Physics.DefaultRaycastLayers & ~PreviewMask;

        /// <summary>
        /// Scene queries with the walls left out, so probes only meet furniture and floors.
        /// </summary>
        public static LayerMask ExcludeAllExceptWall => DefaultQueryLayers & ~(1 << WallLayer);
    }
}

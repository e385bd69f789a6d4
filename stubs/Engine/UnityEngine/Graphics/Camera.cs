// Stand-in for UnityEngine.Camera and QualitySettings: camera maths (projection, screen/world/viewport conversions, rays)
// for a camera that renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public partial class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }
        public enum GateFitMode { None = 0, Vertical = 1, Horizontal = 2, Fill = 3, Overscan = 4 }

        private static readonly List<Camera> s_All = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public int targetDisplay { get; set; }
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        private float? m_Aspect;
        public Rect pixelRect
        {
            get => new Rect(rect.x * FullWidth, rect.y * FullHeight, rect.width * FullWidth, rect.height * FullHeight);
            set => rect = new Rect(value.x / FullWidth, value.y / FullHeight, value.width / FullWidth, value.height / FullHeight);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        private float FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float FullHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public static Camera main => s_All.Where(c => c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")).OrderBy(c => c.depth).FirstOrDefault();
        /// <summary>
        /// This is always the main camera here, whereas in Unity it is the camera now rendering and
        /// null outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => s_All.Where(c => c != null && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public Camera() { lock (s_All) s_All.Add(this); }

        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        private Matrix4x4? m_Projection;
        public void ResetProjectionMatrix() => m_Projection = null;
        public void ResetAspect() => m_Aspect = null;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var clip = projectionMatrix * worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            var view = worldToCameraMatrix.MultiplyPoint(position);
            float w = clip.w == 0 ? 1e-5f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => WorldToScreenPoint(position);
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float ndcX = position.x * 2f - 1f, ndcY = position.y * 2f - 1f;
            var near = inv.MultiplyPoint(new Vector3(ndcX, ndcY, -1f));
            var far = inv.MultiplyPoint(new Vector3(ndcX, ndcY, 1f));
            var dir = (far - near).normalized;
            var forward = transform.forward;
            float along = Vector3.Dot(dir, forward);
            float t = along == 0 ? 0 : (position.z - Vector3.Dot(near - transform.position, forward)) / along;
            return near + dir * t;
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            var a = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var b = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(a, (b - a).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay((Vector3)position);

        /// <summary>
        /// Nothing is drawn, unlike Unity's Camera.Render.
        /// </summary>
        public void Render() { }
        /// <summary>
        /// Only these nine settings are copied, whereas Unity's CopyFrom copies all camera settings
        /// and also matches this camera's transform and layer to the other's.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; depth = other.depth;
        }
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras;
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static int globalTextureMipmapLimit { get; set; }
        /// <summary>
        /// Quality levels are fixed: GetQualityLevel always returns 0, SetQualityLevel ignores its
        /// arguments and names has one entry, whereas Unity reads and switches the levels set up
        /// for the project.
        /// </summary>
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index) { }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
        public static string[] names => new[] { "Default" };
    }
}

/*
 * Builds a small capsule-and-sphere figure with an orange box pointing along its local +Z, and
 * records its pose relative to a splat transform in a JSON sidecar file. Create builds the visuals
 * and adds the component. BindWorld must run first, because Update and ForceSave do nothing while
 * the sidecar path or splat is null. After a move, Update writes the pose once the transform has
 * stayed still for SettleSeconds; ForceSave writes it at once.
 */
using UnityEngine;

namespace Splats.Internal
{
    internal class SplatCharacterMarker : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so the countdown still runs when Time.timeScale is zero.
        /// </summary>
        private const float SettleSeconds = 0.3f;
        private static readonly Color BodyColor = new Color(0.25f, 0.7f, 1f, 1f);
        private static readonly Color ForwardColor = new Color(1f, 0.45f, 0.1f, 1f);

        private Transform splat;
        private string sidecarPath;
        private Vector3 lastPos;
        private Vector3 lastScale;
        private Quaternion lastRot;
        private float stableTimer;
        private bool dirty;

        public static SplatCharacterMarker Create(Transform parent)
        {
            var go = new GameObject("SplatCharacter");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            AddPart(go.transform, PrimitiveType.Capsule, new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 0.75f, 0.5f), BodyColor);
            AddPart(go.transform, PrimitiveType.Sphere, new Vector3(0f, 1.65f, 0f), Vector3.one * 0.3f, BodyColor);
            AddPart(go.transform, PrimitiveType.Cube, new Vector3(0f, 1.6f, 0.28f), new Vector3(0.12f, 0.12f, 0.4f), ForwardColor);

            return go.AddComponent<SplatCharacterMarker>();
        }

        private static void AddPart(Transform root, PrimitiveType shape, Vector3 localPos, Vector3 localScale, Color color)
        {
            var part = GameObject.CreatePrimitive(shape);
            // Object.Destroy takes effect at the end of the frame, not immediately.
            Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(root, false);
            part.transform.localPosition = localPos;
            part.transform.localScale = localScale;

            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            // _BaseColor is the colour property of the URP Unlit shader.
            mat.SetColor("_BaseColor", color);
            part.GetComponent<Renderer>().material = mat;
        }

        public void BindWorld(string spzPath, Transform splatTransform)
        {
            splat = splatTransform;
            sidecarPath = SplatCalibration.SidecarPath(spzPath);
            // The reset pose is copied into the last* fields and dirty is cleared, so binding is
            // not treated as a move and nothing is written until the marker is moved.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            lastPos = transform.position;
            lastRot = transform.rotation;
            lastScale = transform.localScale;
            dirty = false;
            stableTimer = 0f;
        }

        private void Update()
        {
            if (sidecarPath == null || splat == null) return;

            // Unity's == and != on Vector3 and Quaternion use a small tolerance, so drift below it
            // is not treated as a change.
            bool changed = transform.position != lastPos || transform.rotation != lastRot || transform.localScale != lastScale;
            if (changed)
            {
                lastPos = transform.position;
                lastRot = transform.rotation;
                lastScale = transform.localScale;
                stableTimer = 0f;
                dirty = true;
                return;
            }

            // While the marker is still and already saved, no timer runs and the file is not
            // rewritten.
            if (!dirty) return;

            stableTimer += Time.unscaledDeltaTime;
            if (stableTimer >= SettleSeconds) Save();
        }

        public void ForceSave()
        {
            if (sidecarPath != null && splat != null) Save();
        }

        private void Save()
        {
            // Cleared before writing, so if the write throws, nothing retries until the next
            // change.
            dirty = false;

            // The pose is in the splat's local space. For example, a splat at (10,0,0) with no
            // rotation and unit scale and a marker at (12,0,0) give position (2,0,0). Rotation is
            // the inverse splat rotation times the marker rotation.
            var pose = new SplatCalibration.Pose
            {
                position = splat.InverseTransformPoint(transform.position),
                rotation = Quaternion.Inverse(splat.rotation) * transform.rotation,
                scale = SplatCalibration.Div(transform.lossyScale, splat.lossyScale)
            };

            System.IO.File.WriteAllText(sidecarPath, JsonUtility.ToJson(pose, true));
        }
    }
}

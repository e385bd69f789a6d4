/*
 * Builds an offscreen preview of a visual by placing a hidden pivot beside the parent, obtaining a
 * mesh for it and rendering one frame through a disabled camera into a square texture. Build gets
 * the mesh from AcquireMesh, which clones the visual's generated object or loads it from its mesh
 * path, then centres it on the pivot and frames the camera from its bounds. StartRotation then
 * turns the pivot and re-renders on a UI element's schedule. Dispose pauses that loop and destroys
 * the texture, mesh, camera object and pivot, and Build calls Dispose itself when no mesh is
 * found.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using AILib;
using FileUtils = PelnoRo.FileUtils;

namespace GameEditor.Internal
{
    /// <summary>
    /// Thin preview rig: builds the display asset of a visual under its own pivot,
    /// offset per index, frames it with a camera that renders into a RenderTexture,
    /// and spins it on a UI Toolkit schedule.
    /// </summary>
    internal class MeshPreviewRig : System.IDisposable
    {
        /// <summary>
        /// Side length in pixels of the square RenderTexture created at the end of Build.
        /// </summary>
        const int RTSize = 256;
        /// <summary>
        /// One degree every 33 ms is about 30 ticks a second, so a full turn takes roughly 12
        /// seconds.
        /// </summary>
        const float RotateDegPerTick = 1f;
        const int TickIntervalMs = 33;

        /// <summary>
        /// Null until Build succeeds, and null again after Dispose.
        /// </summary>
        public RenderTexture RT { get; private set; }

        /// <summary>
        /// Both objects are created with HideAndDontSave, so they are not saved with the scene and
        /// are removed only by Dispose.
        /// </summary>
        GameObject pivot, camGo;
        Camera cam;
        GameObject mesh;
        // Held so Dispose can pause the schedule before the RT/mesh go away.
        IVisualElementScheduledItem rotationLoop;

        /// <summary>
        /// Returns false after disposing the partly built rig when no mesh can be obtained.
        /// </summary>
        public async UniTask<bool> Build(AIVisualBase visual, Transform parent, int index, bool isCharacter)
        {
            // Index spaces rigs along X, so index 2 puts the pivot 160 units to the right of the
            // parent.
            var origin = parent.position + new Vector3(index * 80, 0f, 0f);
            pivot = new GameObject($"_PreviewPivot_{visual.Name}_{index}");
            pivot.hideFlags = HideFlags.HideAndDontSave;
            pivot.transform.SetParent(parent, false);
            pivot.transform.position = origin;

            mesh = await AcquireMesh(visual, isCharacter);
            if (mesh == null)
            {
                // Destroys the pivot created above; the camera and texture do not exist yet at
                // this point.
                Dispose();
                return false;
            }
            mesh.transform.SetParent(pivot.transform, false);
            mesh.transform.localPosition = Vector3.zero;
            mesh.transform.localRotation = Quaternion.identity;
            mesh.SetActive(true);
            // The camera's culling mask is set to the preview mask below, so the mesh must be on
            // the preview layer to be drawn.
            UnityUtils.SetLayerRecursively(mesh, Utils.LayerUtils.PreviewLayer);

            // Center the mesh on the pivot so it spins in place.
            var meshBounds = CalculateBounds(mesh);
            // If the bounds centre sits 1 unit above the pivot, this moves the mesh down by 1, so
            // rotating the pivot spins it in place.
            mesh.transform.position += pivot.transform.position - meshBounds.center;

            var animator = mesh.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Keeps the animator updating even when Unity treats it as off-screen, because the
                // camera stays disabled and renders only on demand.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Bounds are measured again after centring, so the framing uses the recentred
            // position.
            var bounds = CalculateBounds(mesh);

            camGo = new GameObject($"_PreviewCam_{visual.Name}_{index}");
            camGo.hideFlags = HideFlags.HideAndDontSave;
            camGo.transform.SetParent(parent, false);
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.1f, 0.1f, 0.16f);
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 1000f;
            cam.cullingMask = Utils.LayerUtils.PreviewMask;
            // A disabled camera draws only through the explicit Render calls in Build and in each
            // rotation tick.
            cam.enabled = false;

            // Uses the largest bounds dimension, floored at 0.1 so an empty or flat mesh still
            // gets a positive distance.
            float extent = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z, 0.1f);
            // Distance at which the extent fills the 30° vertical view, times 1.7 for margin; an
            // extent of 2 gives 2 / (2 × tan 15°) ≈ 3.73, then ≈ 6.34.
            float distance = extent / (2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * 1.7f;
            float pitch = 8f * Mathf.Deg2Rad;
            var target = pivot.transform.position;
            // Sets the camera behind the target on −Z and tilted 8° upward; at 6.34 that is about
            // 0.88 up and 6.28 back.
            camGo.transform.position = target + new Vector3(0f, distance * Mathf.Sin(pitch), -distance * Mathf.Cos(pitch));
            camGo.transform.LookAt(target);

            RT = new RenderTexture(RTSize, RTSize, 16);
            cam.targetTexture = RT;
            // Renders one frame so the texture has content before any rotation starts.
            cam.Render();
            return true;
        }

        /// <summary>
        /// Prefers an inert clone of the already generated object. It returns null when the visual
        /// has neither that object nor a set mesh path.
        /// </summary>
        static async UniTask<GameObject> AcquireMesh(AIVisualBase visual, bool isCharacter)
        {
            if (visual.GeneratedObject != null)
            {
                var clone = Object.Instantiate((GameObject)visual.GeneratedObject);
                clone.name = "PreviewClone_" + visual.Name;
                clone.hideFlags = HideFlags.HideAndDontSave;
                StripNonVisualComponents(clone);
                return clone;
            }
            if (!TextUtils.IsSet(visual.MeshPath))
            {
                return null;
            }
            string localPath = FileUtils.GetLocalPathFromAssetPath(visual.MeshPath);
            return await AILib.MeshLoader.Do(isCharacter ? "Character" : "Object", visual.Name, visual.Description, localPath, isCharacter, PelnoRo.MeshAlphaMode.Gltf);
        }

        /// <summary>
        /// Disables every behaviour and collider on the preview clone so it stays inert;
        /// the clone is a throwaway instance independent of the scene asset.
        /// </summary>
        static void StripNonVisualComponents(GameObject root)
        {
            foreach (var mono in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                mono.enabled = false;
            }
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }
        }

        public void StartRotation(VisualElement host)
        {
            if (pivot == null || cam == null)
            {
                return;
            }
            // Stopping first means a repeated call replaces the loop rather than running two at
            // once.
            StopRotation();
            rotationLoop = host.schedule.Execute(() =>
            {
                // Skips the tick if the pivot is already gone.
                if (pivot == null)
                {
                    return;
                }
                pivot.transform.Rotate(0f, RotateDegPerTick, 0f);
                cam.Render();
            }).Every(TickIntervalMs);
        }

        public void StopRotation()
        {
            rotationLoop?.Pause();
            rotationLoop = null;
        }

        static Bounds CalculateBounds(GameObject root)
        {
            // Inactive renderers are not included; a mesh without renderers gets a unit box at its
            // root position.
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return new Bounds(root.transform.position, Vector3.one);
            }
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        public void Dispose()
        {
            // Pausing the schedule first stops any further tick from rendering into the texture
            // released below.
            StopRotation();
            if (RT != null)
            {
                RT.Release();
                Object.Destroy(RT);
                RT = null;
            }
            if (mesh != null)
            {
                Object.Destroy(mesh);
                mesh = null;
            }
            if (camGo != null)
            {
                Object.Destroy(camGo);
                camGo = null;
            }
            if (pivot != null)
            {
                Object.Destroy(pivot);
                pivot = null;
            }
            // Every field is cleared, so a second Dispose call does nothing.
            cam = null;
        }
    }
}

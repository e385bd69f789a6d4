using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace GameEditor.Internal
{
    /// <summary>
    /// Spawns mesh-preview rigs in a hidden shared Preview parent, one rig per visual name.
    /// Multiple previews can coexist (it's a pool); the parent lives at (10000, 10000, 10000)
    /// with a single shared directional light.
    /// </summary>
    internal class MeshPreviewPool
    {
        // Far-away origin for the preview parent; child rigs are placed relative to it.
        private static readonly Vector3 ParentOrigin = new Vector3(10000f, 10000f, 10000f);

        private static MeshPreviewPool _obj;
        /// <summary>
        /// Lazily created singleton; not thread-safe, expected to be used from the main thread.
        /// </summary>
        public static MeshPreviewPool Obj => _obj ?? (_obj = new MeshPreviewPool());

        private readonly System.Collections.Generic.Dictionary<string, MeshPreviewRig> rigsByName =
            new System.Collections.Generic.Dictionary<string, MeshPreviewRig>();
        private GameObject parent;
        private int nextIndex;

        /// <summary>
        /// Acquire (or lazily create) a rig for the given visual. Returns null if load failed.
        /// Caller MUST keep the rig referenced for as long as the texture is displayed,
        /// or call <see cref="ReleaseRig"/> when the preview is torn down.
        /// </summary>
        public async UniTask<MeshPreviewRig> Acquire(AIVisualBase visual, bool isCharacter)
        {
            // Reuse the existing rig for the same visual instead of building another one.
            if (rigsByName.TryGetValue(visual.Name, out MeshPreviewRig existing))
                return existing;
            // Two overlapping Acquire calls for the same name both miss here during the await and
            // each build a rig; the later one replaces the map entry.
            EnsureParentAndLight();
            var rig = new MeshPreviewRig();
            // nextIndex advances even on failure, so failed builds leave gaps in slot indices.
            if (!await rig.Build(visual, parent.transform, nextIndex++, isCharacter))
            {
                // A failed rig is disposed and not cached, so the next Acquire retries.
                rig.Dispose();
                return null;
            }
            rigsByName[visual.Name] = rig;
            return rig;
        }

        /// <summary>Release a single rig by visual name. Safe no-op if the rig was never acquired.</summary>
        public void ReleaseRig(string visualName)
        {
            if (!rigsByName.TryGetValue(visualName, out MeshPreviewRig rig))
                return;
            rig.Dispose();
            rigsByName.Remove(visualName);
        }

        public void Reset()
        {
            // Dispose every rig and destroy the shared parent so the next use rebuilds from
            // scratch (EnsureParentAndLight will recreate it).
            foreach (var rig in rigsByName.Values)
                rig.Dispose();
            rigsByName.Clear();
            if (parent != null)
            {
                // Destroying the parent also removes the shared light, which is its child.
                Object.Destroy(parent);
                parent = null;
            }
            // Slot indices restart at 0 once every rig is gone.
            nextIndex = 0;
        }

        private void EnsureParentAndLight()
        {
            if (parent != null) return;
            // HideAndDontSave keeps the parent out of the hierarchy and scene saves; it survives
            // scene loads and must be destroyed via Reset.
            parent = new GameObject("_GameEditorPreviews") { hideFlags = HideFlags.HideAndDontSave };
            parent.transform.position = ParentOrigin;
            var lightGo = new GameObject("SharedPreviewLight") { hideFlags = HideFlags.HideAndDontSave };
            lightGo.transform.SetParent(parent.transform, false);
            lightGo.transform.localRotation = Quaternion.Euler(40f, -25f, 0f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1f;
            light.color = new Color(1f, 0.97f, 0.92f);
            // The light affects only the preview layer, so it does not light the game scene.
            light.cullingMask = Utils.LayerUtils.PreviewMask;
            // Shadows are off for all previews.
            light.shadows = LightShadows.None;
        }
    }
}

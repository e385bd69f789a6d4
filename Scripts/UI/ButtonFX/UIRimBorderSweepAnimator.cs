/*
 * Sweeps a glow around a UI image's border by advancing a rim shader's angle property every frame.
 * Start finds the image and gives it its own rim material, then waits one frame to pass the rect's
 * aspect ratio. Update turns the angle, and OnDestroy frees the owned material. If no image or
 * usable material is found, Update stays idle.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace UI.ButtonFX
{
    public class UIRimBorderSweepAnimator: MonoBehaviour
    {
        [Tooltip("Degrees per second for the sweep.")]
        public float sweepSpeed = 180f;
        public Image rimImage;

        private const string SHADER_NAME = "UI/RimGlow";

        private Material materialInstance;

        private static readonly int BorderAngleId = Shader.PropertyToID("_BorderAngle");
        private static readonly int AspectRatioId = Shader.PropertyToID("_AspectRatio");

        float borderAngle = 0f;

        void Start()
        {
            if (rimImage == null)
                rimImage = GetComponent<Image>();
            if (rimImage == null)
                return;

            Shader rimShader = Utils.ShaderCache.Find(SHADER_NAME);
            if (rimShader == null)
            {
                Debug.LogWarning("[UIRimBorderSweepAnimator] Shader 'UI/RimGlow' not found. Create material with UI/RimGlow and assign to Rim Image.");
                // Fallback: use existing material if shader matches, or skip
                if (rimImage.material != null && rimImage.material.shader.name == SHADER_NAME)
                    materialInstance = Instantiate(rimImage.material);
                else
                    return;
            }
            else if (rimImage.material == null || rimImage.material.shader.name != SHADER_NAME)
            {
                // The image has no material or one with another shader, so a fresh rim material
                // replaces it.
                materialInstance = new Material(rimShader);
                rimImage.material = materialInstance;
            }
            else
            {
                // Copying the assigned material keeps angle writes from changing other images that
                // share that asset.
                materialInstance = Instantiate(rimImage.material);
                rimImage.material = materialInstance;
            }

            StartCoroutine(UpdateAspectWhenReady());
        }

        private IEnumerator UpdateAspectWhenReady()
        {
            // Waits one frame so layout has sized the rect before its width and height are read.
            yield return null;
            if (materialInstance == null || !materialInstance.HasProperty(AspectRatioId))
                yield break;
            var rect = rimImage.transform as RectTransform;
            if (rect == null)
                yield break;
            Rect r = rect.rect;
            // A zero-height rect is skipped to avoid dividing by zero; a 200x50 rect gives 4.
            if (r.height > 0)
                materialInstance.SetFloat(AspectRatioId, r.width / r.height);
        }

        void OnDestroy()
        {
            if (materialInstance != null)
                Destroy(materialInstance);
        }

        void Update()
        {
            if (materialInstance == null || !materialInstance.HasProperty(BorderAngleId))
                return;

            borderAngle += sweepSpeed * Time.deltaTime;
            // At 180 degrees per second the angle wraps back past 360 about every two seconds.
            if (borderAngle > 360f)
                borderAngle -= 360f;

            materialInstance.SetFloat(BorderAngleId, borderAngle);
            // A mask or other material modifier can render with its own copy, so the angle is
            // written there too.
            Material mat = rimImage.materialForRendering;
            if (mat != null && mat != materialInstance && mat.HasProperty(BorderAngleId))
                mat.SetFloat(BorderAngleId, borderAngle);
        }
    }
}

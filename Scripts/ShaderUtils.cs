/*
 * Animates one float shader property over time on a 3D renderer or a UI Image, driven by an
 * AnimationCurve, and awaits until it finishes. Each public overload checks its target, runs the
 * optional start callback, awaits a private per-frame loop, then runs the complete callback.
 * Renderers are driven through a MaterialPropertyBlock, while Images get their own material copy
 * that is then edited directly.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class ShaderUtils
{
    public static async UniTask AnimateShaderTrigger(
        string propertyName,
        GameObject gameObject,
        float animationDuration,
        AnimationCurve animationCurve,
        System.Action onStart = null,
        System.Action onComplete = null)
    {
        if (gameObject == null) return;

        var renderer = gameObject.GetComponent<Renderer>();
        // A null object or a missing Renderer returns before either callback, so callers see
        // neither onStart nor onComplete.
        if (renderer == null) return;

        onStart?.Invoke();

        await AnimateWithPropertyBlock(propertyName, renderer, animationDuration, animationCurve);

        onComplete?.Invoke();
    }

    /// <summary>
    /// Animates shader property for UI Images
    /// </summary>
    public static async UniTask AnimateShaderTrigger(
        string propertyName,
        Image image,
        float animationDuration,
        AnimationCurve animationCurve,
        System.Action onStart = null,
        System.Action onComplete = null)
    {
        if (image == null) return;

        onStart?.Invoke();

        // Create material instance if not already
        if (!image.material.name.Contains("(Instance)"))
        {
            // Copying keeps the change to this Image instead of a material shared with other
            // graphics, and the name check avoids copying again on repeat calls.
            image.material = new Material(image.material);
        }

        await AnimateMaterial(propertyName, image.material, animationDuration, animationCurve);

        onComplete?.Invoke();
    }

    private static async UniTask AnimateWithPropertyBlock(
        string propertyName,
        Renderer renderer,
        float animationDuration,
        AnimationCurve animationCurve)
    {
        var propertyBlock = new MaterialPropertyBlock();
        float elapsedTime = 0;

        // With a duration of 1 and frames of 0.3s, the progress values are 0.3, 0.6, 0.9 and then
        // 1.2, so the last evaluation can fall past the curve's end; a duration of zero or less
        // skips the loop.
        while (elapsedTime < animationDuration)
        {
            elapsedTime += Time.deltaTime;
            float progress = elapsedTime / animationDuration;
            float value = animationCurve.Evaluate(progress);

            propertyBlock.SetFloat(propertyName, value);
            renderer.SetPropertyBlock(propertyBlock);

            await UniTask.Yield();
        }

        // The property always ends at 1, whatever value the curve reaches at its end.
        propertyBlock.SetFloat(propertyName, 1f);
        renderer.SetPropertyBlock(propertyBlock);
    }

    private static async UniTask AnimateMaterial(
        string propertyName,
        Material material,
        float animationDuration,
        AnimationCurve animationCurve)
    {
        float elapsedTime = 0;

        while (elapsedTime < animationDuration)
        {
            elapsedTime += Time.deltaTime;
            float progress = elapsedTime / animationDuration;
            float value = animationCurve.Evaluate(progress);

            material.SetFloat(propertyName, value);
            await UniTask.Yield();
        }

        // As with the renderer path, the final value is pinned to 1 after the loop.
        material.SetFloat(propertyName, 1f);
    }

}

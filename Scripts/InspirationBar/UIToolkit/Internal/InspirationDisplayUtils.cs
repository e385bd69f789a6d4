using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Display helpers shared by the inspiration card's views.
    /// </summary>
    internal static class InspirationDisplayUtils
    {
        /// <summary>USS class whose font stack falls back to an emoji font.</summary>
        public const string EmojiClass = "inspiration-emoji";

        /// <summary>Lets <paramref name="label"/> draw emoji (null is ignored).</summary>
        public static void EnableEmojiFallback(Label label)
        {
            if (label == null) return;
            label.AddToClassList(EmojiClass);
            label.enableRichText = false;
        }

        /// <summary>"42%"-style progress text, clamped to 0..100.</summary>
        public static string FormatProgress(float progress)
        {
            if (float.IsNaN(progress) || progress < 0f) progress = 0f;
            return $"{(int)System.Math.Min(100f, progress)}%";
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using Utils;

namespace UI
{
    /// <summary>
    /// Centralized cutoff manager. Elements subscribe with a RectTransform and optional offset;
    /// the manager resolves the top viewport Y across all subscriptions.
    /// </summary>
    public static class UICutoffManager
    {
        private static int frameCounter;
        private const int RefreshInterval = 3;
        private static float keyboardCutoff;
        private static bool keyboardSubscribed;

        private static readonly Dictionary<RectTransform, float> subscriptions =
            new Dictionary<RectTransform, float>();

        private static CutoffUpdater updater;

        /// <summary>The highest top viewport Y resolved across all subscriptions and the keyboard.</summary>
        public static float Cutoff { get; private set; }

        /// <summary>
        /// Subscribe an element with its RectTransform and pixel offset from the top
        /// (positive upward, e.g. 100 puts the cutoff 100px above the element's top).
        /// </summary>
        public static void Subscribe(RectTransform rect, float margin = 0f)
        {
            if (rect == null) return;
            // Subscribing again with the same rect replaces its margin instead of adding a
            // duplicate entry.
            subscriptions[rect] = margin;
            UpdateCutoff();
            // Resets the counter to the interval, so the next Tick recomputes at once after this
            // immediate update.
            frameCounter = RefreshInterval;
            EnsureUpdater();
        }

        /// <summary>Removes a previously subscribed element.</summary>
        public static void Unsubscribe(RectTransform rect)
        {
            if (rect == null) return;
            if (subscriptions.Remove(rect)) UpdateCutoff();
        }

        internal static void Tick()
        {
            // Skips all work when nothing is subscribed and there is no keyboard cutoff.
            if (subscriptions.Count == 0 && keyboardCutoff == 0f) return;

            // The cutoff is recomputed only every third LateUpdate, to save layout queries.
            if (++frameCounter >= RefreshInterval)
            {
                frameCounter = 0;
                UpdateCutoff();
            }
        }

        private static void UpdateCutoff()
        {
            float highestTopY = keyboardCutoff;

            foreach (var kvp in subscriptions)
            {
                RectTransform rect = kvp.Key;
                // Destroyed or inactive elements are skipped, but they stay in the dictionary
                // until unsubscribed.
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;

                float topY = UIUtil.GetViewportTopY(rect, kvp.Value);
                if (topY > highestTopY) highestTopY = topY;
            }

            Cutoff = highestTopY;
        }

        /// <summary>Clears all subscriptions and resets state. Useful on scene transitions.</summary>
        public static void Clear()
        {
            subscriptions.Clear();
            keyboardCutoff = 0f;
            Cutoff = 0f;
        }

        private static void EnsureUpdater()
        {
            if (updater != null) return;
            var go = new GameObject("[UICutoffUpdater]");
            // One hidden, persistent updater drives Tick across scene loads; it is created only
            // once.
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            updater = go.AddComponent<CutoffUpdater>();
        }
    }

    internal class CutoffUpdater : MonoBehaviour
    {
        private void LateUpdate() => UICutoffManager.Tick();
    }
}

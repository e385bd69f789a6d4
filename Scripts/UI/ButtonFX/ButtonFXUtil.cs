using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;
using DG.Tweening;
using Object = UnityEngine.Object;

namespace UI.ButtonFX
{
    /// <summary>
    /// Utility helpers for registering ButtonFX on UIToolkit (UIDocument) VisualElements.
    /// </summary>
    public static class ButtonFXUtil
    {
        /// <summary>
        /// USS class name that opts a VisualElement into ButtonFX.
        /// </summary>
        public const string FX_CLASS = "df-fx";

        /// <summary>
        /// USS class name that opts a VisualElement OUT of ButtonFX. Add this (in
        /// addition to .df-fx) on any element that must NOT receive the Button FX.
        /// </summary>
        public const string NO_FX_CLASS = "no-fx";

        /// <summary>
        /// Recursively scans the sub-tree rooted at <paramref name="root"/> for
        /// VisualElements that carry the <see cref="FX_CLASS"/> class and adds a
        /// <see cref="ButtonFXManipulator"/> to each one.
        /// </summary>
        /// <param name="root">The root element to scan (typically document.rootVisualElement).</param>
        /// <param name="config">Optional ButtonFXConfig; falls back to Resources default if null.</param>
        public static void RegisterAll(VisualElement root, ButtonFXConfig config = null)
        {
            // Only elements already in the tree are scanned, so elements added later need another
            // call.
            root.Query().Class(FX_CLASS).ForEach(el =>
            {
                // Respect the opt-out marker: skip elements tagged .no-fx.
                if (el.ClassListContains(NO_FX_CLASS)) return;

                // Skip if this element already has the manipulator to avoid
                // double-registration on re-registration passes (e.g. nested roots).
                if (el.Q("buttonfx-glint") != null) return;

                // Elements sharing one config object share its settings; a null config uses the
                // default config.
                el.AddManipulator(new ButtonFXManipulator(config));
            });
        }
    }
}

using System;
using UnityEngine;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Picks a picture for the inspiration card. One picker at a time: a second request while one
    /// is open is answered at once as cancelled (nulls), as is a failed or cancelled pick.
    /// </summary>
    internal static class InspirationImagePicker
    {
        private static bool picking;

        public static void Pick(Action<string, Texture2D> onPicked, string title = "Select an image")
        {
            if (picking)
            {
                onPicked?.Invoke(null, null);
                return;
            }

            picking = true;
            CrossPlatformImagePicker.PickImage((path, texture) =>
            {
                picking = false;
                if (string.IsNullOrEmpty(path) || texture == null)
                {
                    onPicked?.Invoke(null, null);
                    return;
                }
                onPicked?.Invoke(path, texture);
            }, title);
        }
    }
}

using UnityEngine;

namespace Utils
{

    /// <summary>
    /// Sharing utilities; text is copied to the clipboard, file sharing is only logged
    /// </summary>
    public static class NativeShareUtils
    {
        /// <summary>
        /// dialogTitle is not read; the text is placed on the system clipboard and also written to
        /// the log.
        /// </summary>
        public static void ShareText(string text, string dialogTitle)
        {
            GUIUtility.systemCopyBuffer = text;
            Debug.Log($"[NativeShare] Copied to clipboard: {text}");
        }

        /// <summary>
        /// Only logs the path; no file is shared.
        /// </summary>
        public static void ShareSingleFile(string path, string fileType, string message, string dialogTitle)
        {
            Debug.Log($"[NativeShare] Share file (desktop unsupported): {path}");
        }
    }
}

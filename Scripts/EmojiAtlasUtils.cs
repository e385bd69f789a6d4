/*
 * Scans loaded TMP font assets and clears the data of those whose name contains "Emoji" or
 * "emoji".
 */
using System;
using UnityEngine;
using TMPro;

public static class EmojiAtlasUtils
{
    // Clear emoji atlases
    public static void ClearAtlases()
    {
        int clearedCount = 0;
        
        // FindObjectsOfTypeAll also returns assets not in any scene.
        foreach (var fontAsset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (fontAsset == null) continue;
            
            // Only clear emoji fonts (those with "Emoji" in the name)
            if (fontAsset.name.Contains("Emoji") || fontAsset.name.Contains("emoji"))
            {
                fontAsset.ClearFontAssetData(false);
                clearedCount++;
            }
        }
        
        // Logs only when something was cleared and the GenerationLogs option is on.
        if (clearedCount > 0 && GameConfig.Obj.DebugOpts.GenerationLogs)
            Debug.Log($"<color=#ADD8E6>[GenerationLogs]</color> [Memory] Cleared {clearedCount} emoji font atlas(es)");
    }
}

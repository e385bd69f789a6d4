/*
 * Counts user toggles of the gameplay music mute during a regular game. On the fourth toggle in a
 * run where each press comes no more than 10 seconds after the previous one, it permanently
 * unlocks dev mode, shows a floating notice and raises a static event.
 */
using System;
using UnityEngine;

namespace UI.Dialogs.Internal
{
    public class DevModeUnlockTracker : Singleton<DevModeUnlockTracker>
    {
        private const int MutePressesRequired = 4;
        private const float MutePressResetGapSeconds = 10f;

        private float lastMutePressRealtime;
        private int mutePressCount;
        private bool unlocked;

        /// <summary>
        /// False when no singleton instance exists, so callers can query it before the tracker is
        /// created.
        /// </summary>
        public static bool DevModeUnlocked => Singleton<DevModeUnlockTracker>.Obj != null && Singleton<DevModeUnlockTracker>.Obj.unlocked;

        public static event Action DevModeUnlockedEvent;

        public void OnGameplayMusicMuteUserToggled()
        {
            if (GameFlow.CurrentMode != GameModeType.RegularGame)
            {
                return;
            }
            if (unlocked)
            {
                return;
            }

            float nowTime = Time.realtimeSinceStartup;
            // The gap is measured from the previous press, not the first one: presses at 100, 105,
            // 114 and 123 seconds all count, and the last one unlocks.
            if (nowTime - lastMutePressRealtime > MutePressResetGapSeconds)
            {
                mutePressCount = 0;
            }

            lastMutePressRealtime = nowTime;
            mutePressCount++;
            if (mutePressCount < MutePressesRequired)
            {
                return;
            }

            unlocked = true;
            ShowUnlockedPopup();
            DevModeUnlockedEvent?.Invoke();
        }

        private static void ShowUnlockedPopup()
        {
            Vector2 spawnPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.3f);
            UIInterface.CreateFloatingText?.Invoke("Dev Mode Unlocked", spawnPosition, 0f, true, 4f);
        }
    }
}

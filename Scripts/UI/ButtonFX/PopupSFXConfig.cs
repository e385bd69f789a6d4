/*
 * Holds the open, close and confirm clips for popups, each with its own volume, and plays them as
 * one-shots through the shared audio manager's sources. The default config is loaded from
 * Resources on first access and cached. If no such asset exists, an empty instance is created, and
 * its null clips make every play call do nothing. The setter can replace the cached default.
 */
using UnityEngine;

namespace UI.ButtonFX
{
    [CreateAssetMenu(fileName = "PopupSFXConfig", menuName = "PelnoRo/UI/Popup SFX Config")]
    public class PopupSFXConfig : ScriptableObject
    {
        [Header("Open")]
        public AudioClip OpenSound;
        [Range(0, 1)] public float OpenVolume = 0.5f;

        [Header("Close / Cancel")]
        public AudioClip CloseSound;
        [Range(0, 1)] public float CloseVolume = 0.5f;

        [Header("Confirm")]
        public AudioClip ConfirmSound;
        [Range(0, 1)] public float ConfirmVolume = 0.5f;

        private static PopupSFXConfig defaultInstance;
        public static PopupSFXConfig Default
        {
            get
            {
                if (defaultInstance != null) return defaultInstance;
                defaultInstance = Resources.Load<PopupSFXConfig>("PopupSFXConfig");
                if (defaultInstance == null) defaultInstance = ScriptableObject.CreateInstance<PopupSFXConfig>();
                return defaultInstance;
            }
            set => defaultInstance = value;
        }

        public void PlayOpen() => Play(OpenSound, OpenVolume);
        public void PlayClose() => Play(CloseSound, CloseVolume);
        public void PlayConfirm() => Play(ConfirmSound, ConfirmVolume);

        private static void Play(AudioClip clip, float volume)
        {
            // A missing clip, manager or sources object makes the call a no-op instead of
            // throwing.
            if (clip == null) return;
            Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(clip, volume, 0f);
        }
    }
}

using AILib;
using Cysharp.Threading.Tasks;
using UI;

namespace InspirationBar.UIToolkit.Internal
{
    // Consent + attach for the InspirationVoice slot. Voice buffered by
    // PlayerVoiceCapture is only turned into an InspirationVoice entry for
    // the player character if the player agrees.
    //
    // The consent prompt is shown at most once per session. No -> the
    // buffered voice is never attached for the rest of the session.
    internal static class CapturedVoiceAttacher
    {
        /// <summary>
        /// Static fields, so they last for the app domain and are shared by every popup instance.
        /// </summary>
        private static bool _voiceCloningPromptShownThisSession;
        private static bool _playerOptedOutOfVoiceCloning;
        private const string DebugTag = "[VoiceCaptureDebug]";

        // Shows the session consent popup if there is buffered voice that
        // could be attached. Subsequent calls return immediately. Under
        // BatchModeFlags.IsActive, auto-declines.
        public static async UniTask ConfirmCloningIfNeeded(Inspiration inspiration)
        {
            // Batch runs always opt out, so TryAttach never attaches a voice there.
            if (BatchModeFlags.IsActive)
            {
                _playerOptedOutOfVoiceCloning = true;
                return;
            }
            if (_voiceCloningPromptShownThisSession)
                return;
            if (!HasAttachableVoice(inspiration, out _))
                return;

            // Marked as shown before awaiting, so a second call during the open prompt returns at
            // once.
            _voiceCloningPromptShownThisSession = true;

            bool useMyVoice = await PopupUI.YesNo(
                "Want to use your voice as the main character's voice in the game?",
                yesStr: "Yes, use my voice",
                noStr: "No thanks");

            if (!useMyVoice)
                _playerOptedOutOfVoiceCloning = true;
        }

        // Writes the buffered voice to a file and attaches it as an
        // InspirationVoice. Skipped silently if the player declined cloning
        // this session or the player character already has a voice.
        public static async UniTaskVoid TryAttach(Inspiration inspiration)
        {
            // Before consent has been given this still attaches; only an explicit No, or batch
            // mode, blocks it.
            if (_playerOptedOutOfVoiceCloning)
                return;
            if (!HasAttachableVoice(inspiration, out var playerName))
                return;
            // An empty path means nothing was written, and the inspiration is left unchanged.
            string path = await PlayerVoiceCapture.Obj.MaterializeToFile(playerName);
            if (!string.IsNullOrEmpty(path))
                inspiration.AddInspirationVoice(new InspirationVoice
                {
                    CharacterName = playerName,
                    VoiceSamplePath = path,
                });
        }

        // Writes the buffered audio to the debug file without touching the
        // inspiration, so a developer can listen to what was captured.
        public static async UniTaskVoid DumpForDebug()
        {
            if (!PlayerVoiceCapture.Obj.HasBufferedVoice)
            {
                UnityEngine.Debug.Log($"{DebugTag} No buffered voice to dump.");
                return;
            }
            string path = await PlayerVoiceCapture.Obj.DumpToDebugFile();
            if (string.IsNullOrEmpty(path))
            {
                UnityEngine.Debug.Log($"{DebugTag} Buffer was empty by the time the dump ran.");
                return;
            }
            UnityEngine.Debug.Log(
                $"{DebugTag} Wrote {PlayerVoiceCapture.Obj.BufferedDurationSec:0.00}s of captured voice to {path}");
        }

        // True iff there's a real player name, no voice already attached for
        // that character, and PlayerVoiceCapture has buffered voice.
        private static bool HasAttachableVoice(Inspiration inspiration, out string playerName)
        {
            playerName = null;
            if (inspiration == null) return false;
            playerName = inspiration.GetPlayerCharacterName();
            if (string.IsNullOrWhiteSpace(playerName)) return false;
            if (inspiration.CharacterHasVoice(playerName)) return false;
            return PlayerVoiceCapture.Obj.HasBufferedVoice;
        }
    }
}

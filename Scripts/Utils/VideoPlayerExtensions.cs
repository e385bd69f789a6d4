using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

namespace Utils
{
    public static class VideoPlayerExtensions
    {
        /// <summary>
        /// Upper bound on waiting for prepareCompleted or errorReceived; after it PrepareAsync
        /// reports failure.
        /// </summary>
        private static readonly TimeSpan PrepareTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Upper bound on waiting for frameReady; on expiry the caller continues without knowing
        /// whether a frame was shown.
        /// </summary>
        private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Clears the VideoPlayer's target render texture to black.
        /// Call before switching URLs in a preloaded pool to prevent showing the previous video's last frame.
        /// </summary>
        public static void ClearRenderTexture(this VideoPlayer video)
        {
            // Without a target render texture there is nothing to clear.
            if (video.targetTexture == null) return;

            // GL.Clear acts on the active render target, so the texture is bound, cleared, then
            // unbound so later drawing does not land in it.
            RenderTexture.active = video.targetTexture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = null;
        }

        /// <summary>
        /// Puts the <see cref="VideoPlayer"/> on the game-time clock and, where the player
        /// allows it, disables skipping frames to catch up.
        /// </summary>
        public static void ConfigureConstantRatePlayback(this VideoPlayer video)
        {
            video.timeUpdateMode = VideoTimeUpdateMode.GameTime;
            if (video.canSetSkipOnDrop) video.skipOnDrop = false;
        }

        /// <summary>
        /// Configures and prepares a VideoPlayer for playback.
        /// Combines Stop + ClearRenderTexture + set URL + Prepare in one call, then shows the
        /// first frame and pauses, so calling Play() afterwards is safe.
        /// </summary>
        /// <param name="audioSource">
        /// When non-null, decoded audio is routed into this AudioSource via
        /// <c>SetTargetAudioSource</c> + <c>EnableAudioTrack</c>, with
        /// <see cref="VideoPlayer.audioOutputMode"/> set to <see cref="VideoAudioOutputMode.AudioSource"/>.
        /// The controlled track count is set before the track is enabled.
        /// </param>
        /// <param name="extraBufferFrames">
        /// Number of frames to wait after pausing on the first frame.
        /// </param>
        /// <returns>False if the player is inactive or preparation failed.</returns>
        public static async UniTask<bool> SetupAndPrepareAsync(this VideoPlayer video, string url, bool loop = true,
            int extraBufferFrames = 0, AudioSource audioSource = null)
        {
            // An inactive player is rejected up front, before any stop or URL change.
            if (!video.gameObject.activeInHierarchy)
            {
                Debug.LogWarning($"[VideoPlayer] Cannot setup disabled VideoPlayer for '{url}'");
                return false;
            }

            // Stopping and clearing before the URL change keeps the previous clip's last frame off
            // screen while the new one prepares.
            video.Stop();
            ClearRenderTexture(video);
            video.url = url;
            video.isLooping = loop;
            video.timeUpdateMode = VideoTimeUpdateMode.GameTime;

            if (audioSource != null)
            {
                // The track count must be set before the track is enabled.
                video.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // Track 0 is the only routed track; audio tracks beyond it are not sent to the
                // AudioSource.
                video.SetTargetAudioSource(0, audioSource);
                video.controlledAudioTrackCount = 1;
                video.EnableAudioTrack(0, true);
            }

            // On failure the player keeps the new URL but stays stopped with a black texture.
            if (!await video.PrepareAsync())
                return false;

            video.ConfigureConstantRatePlayback();

            // Re-apply the audio routing on the prepared player.
            if (audioSource != null)
            {
                // Routing is set a second time after preparation, once the track layout is known.
                video.SetTargetAudioSource(0, audioSource);
                video.EnableAudioTrack(0, true);
            }

            // This returns on the first frame or after FirstFrameTimeout, so the pause can follow
            // a timeout with nothing rendered.
            await video.PlayAndWaitForFirstFrameAsync();

            // Pausing at once leaves the first frame visible and the clock near zero, so a later
            // Play() starts from the beginning.
            video.Pause();

            // Zero or negative values skip the extra wait.
            if (extraBufferFrames > 0)
                await UniTask.DelayFrame(extraBufferFrames);

            return true;
        }

        /// <summary>
        /// Prepares the VideoPlayer and awaits the prepareCompleted event.
        /// </summary>
        public static async UniTask<bool> PrepareAsync(this VideoPlayer video)
        {
            video.Prepare();
            // An already prepared player finishes without subscribing to events, which would
            // otherwise not fire again.
            if (video.isPrepared) return true;

            var tcs = new UniTaskCompletionSource();
            bool hadError = false;
            // TrySetResult lets a late second event (error after completion, or the reverse) do
            // nothing.
            void OnPrepared(VideoPlayer vp) => tcs.TrySetResult();
            void OnError(VideoPlayer vp, string msg)
            {
                Debug.LogError($"[VideoPlayer] Error preparing '{vp.url}': {msg}");
                hadError = true;
                tcs.TrySetResult();
            }
            video.prepareCompleted += OnPrepared;
            video.errorReceived += OnError;

            // Index 1 is the timeout branch; index 0 means either a completion or an error, told
            // apart by hadError.
            int result = await UniTask.WhenAny(
                tcs.Task,
                UniTask.Delay(PrepareTimeout)
            );

            // Handlers are removed on every path, including timeout, so repeated calls do not pile
            // up subscriptions.
            video.prepareCompleted -= OnPrepared;
            video.errorReceived -= OnError;

            if (result == 1)
            {
                Debug.LogWarning($"[VideoPlayer] Prepare timed out for '{video.url}'");
                return false;
            }

            return !hadError;
        }

        /// <summary>
        /// Plays until loopPointReached fires, or until the optional cancellation predicate returns true.
        /// </summary>
        public static async UniTask PlayToEndAsync(this VideoPlayer video, Func<bool> cancel = null)
        {
            var tcs = new UniTaskCompletionSource();
            void Handler(VideoPlayer vp) => tcs.TrySetResult();
            // Subscribing before Play() keeps a very short clip from reaching its end before the
            // handler is attached.
            video.loopPointReached += Handler;
            video.Play();

            // With a looping player and no predicate, loopPointReached fires at each wrap, so the
            // first wrap ends the wait.
            if (cancel == null)
                await tcs.Task;
            else
                await UniTask.WhenAny(tcs.Task, UniTask.WaitUntil(cancel));

            // The player is not stopped here; when the predicate cancels, playback keeps running.
            video.loopPointReached -= Handler;
        }

        /// <summary>
        /// Plays the video and waits for the first frame to render.
        /// </summary>
        public static async UniTask PlayAndWaitForFirstFrameAsync(this VideoPlayer video)
        {
            var tcs = new UniTaskCompletionSource();
            void OnFirstFrame(VideoPlayer vp, long frameIdx) => tcs.TrySetResult();
            // Any frameReady completes the wait; frame events are only raised if
            // sendFrameReadyEvents is on, so it is switched on for the wait and restored after.
            bool sentFrameEvents = video.sendFrameReadyEvents;
            video.sendFrameReadyEvents = true;
            video.frameReady += OnFirstFrame;
            video.Play();

            await UniTask.WhenAny(
                tcs.Task,
                UniTask.Delay(FirstFrameTimeout)
            );

            video.frameReady -= OnFirstFrame;
            video.sendFrameReadyEvents = sentFrameEvents;
        }
    }
}

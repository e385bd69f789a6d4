using System;
using DG.Tweening;
using Gameplay.Animations.Playables.Internal;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Gameplay.Animations.Playables
{
    /// <summary>
    /// Awake actually uses GetComponentInChildren, so the Animator it drives may be on a child
    /// rather than the one required here.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class CharacterAnimationPlayer : MonoBehaviour
    {
        [Tooltip("Bank of animation variants available for this character.")]
        public AnimationBank animationBank;
        
        private const string DefaultTalkingVariant = "calm";
        
        // Layer mixer inputs.
        private const int ControllerInput = 0;
        private const int OverlayInput    = 1;

        // Default seconds to fade an overlay in or out.
        private const float DefaultFade = 0.5f;

        // How close to its end a one-shot overlay clip gets before it starts to blend back out.
        private const float OneShotExitFade = 0.25f;

        private Animator                 animator;
        private PlayableGraph            graph;
        private AnimatorControllerPlayable controllerPlayable;
        private AnimationLayerMixerPlayable layerMixer;
        private ClipCrossfader           overlay;
        private global::DG.Tweening.Tween layerFade;

        // Whether an overlay is over the controller right now, and whether it loops.
        private bool overlayActive;
        private bool overlayLooping;

        // Set once the overlay has started ending, so the exit blend only starts once.
        private bool overlayEnding;

        // True while the current overlay is a talking one-shot accent played over the character's
        // ongoing talking state. When it ends the character falls back to a looping talk clip,
        // rather than the overlay fading away.
        private bool talkingOneShot;

        // Called when the current one-shot overlay reaches its end on its own.
        private Action overlayComplete;

        /// <summary>The clip currently over the controller, or null.</summary>
        public AnimationClip ActiveClip { get; private set; }

        private bool isTalking;

        /// <summary>True while the character is in a talking state.</summary>
        public bool IsTalking
        {
            get { return isTalking; }
        }

        /// <summary>Animator/graph parameter wrapper bound to the controller playable.</summary>
        public CharacterAnimatorParams Params { get; private set; }

        /// <summary>True when an overlay clip (talking, listening, idle…) is currently over the controller.</summary>
        public bool IsPlayingOverlay
        {
            get { return overlayActive; }
        }

        private void Awake()
        {
            animator = GetComponentInChildren<Animator>();

            // The graph takes over the Animator output; the controller runs as input 0 of a
            // two-layer mixer and overlays run as input 1.
            graph = PlayableGraph.Create(name + "-CharacterAnim");
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            controllerPlayable = AnimatorControllerPlayable.Create(graph, animator.runtimeAnimatorController);

            layerMixer = AnimationLayerMixerPlayable.Create(graph, 2);
            layerMixer.ConnectInput(ControllerInput, controllerPlayable, 0, 1f);

            var overlayMixer = AnimationMixerPlayable.Create(graph, 2);
            // The overlay layer starts at weight 0, so the controller alone drives the pose until
            // StartOverlay fades it in.
            layerMixer.ConnectInput(OverlayInput, overlayMixer, 0, 0f);

            var output = AnimationPlayableOutput.Create(graph, "Output", animator);
            output.SetSourcePlayable(layerMixer);

            // Let root motion from the clips drive the character's transform.
            animator.applyRootMotion = true;

            Params = new CharacterAnimatorParams(controllerPlayable);
            overlay = new ClipCrossfader(graph, overlayMixer);

            graph.Play();
        }

        private void OnDestroy()
        {
            // The tweens touch graph playables, so they are killed before the graph is destroyed.
            layerFade?.Kill();
            overlay?.Kill();
            if (graph.IsValid()) graph.Destroy();
        }

        private void Update()
        {
            // A one-shot carries to its last frame, so by then it can no longer blend out and just
            // snaps off. Start the blend back out while there's still something to blend toward.
            if (!overlayActive || overlayLooping || overlayEnding) return;
            // Looping overlays never reach this point; they end only through StopOverlay,
            // StopTalking or a new overlay.
            if (!overlay.CurrentNearEnd(OneShotExitFade)) return;
            overlayEnding = true;

            // A talking one-shot was only ever an accent over an ongoing talking state: if they're
            // still talking, fall back into a looping talk clip rather than blending away.
            if (talkingOneShot && isTalking)
            {
                talkingOneShot = false;
                // PlayTalking starts a new overlay, which resets overlayEnding, so the exit path
                // runs again for the next one-shot.
                PlayTalking(DefaultTalkingVariant);
                return;
            }

            // The callback is cleared before it is invoked, so a callback that starts another
            // one-shot keeps its own onComplete.
            var done = overlayComplete;
            overlayComplete = null;
            done?.Invoke();

            // StartOverlay resets overlayEnding, so a callback that started another overlay keeps it.
            if (overlayEnding) StopOverlay();
        }

        /// <summary>Play the chosen variant of an animation state as a looping overlay.</summary>
        public AnimationClip PlayLoop(AnimState state, string variant, float fade = DefaultFade)
        {
            var clip = ClipResolver.Resolve(animationBank, state, variant, name);
            if (clip == null) return null;

            StartOverlay(clip, true, null, fade);
            return clip;
        }

        /// <summary>Play the chosen variant of an animation state once as an overlay.</summary>
        public AnimationClip PlayOneShot(AnimState state, string variant, float fade = DefaultFade, Action onComplete = null)
        {
            var clip = ClipResolver.Resolve(animationBank, state, variant, name);
            if (clip == null) return null;

            StartOverlay(clip, false, onComplete, fade);
            return clip;
        }

        /// <summary>
        /// Play a concrete clip as an overlay, for animation assets that are authored as
        /// standalone clips rather than living in the bank. Returns null when no clip is given.
        /// </summary>
        public AnimationClip PlayClip(AnimationClip clip, bool loop, float fade = DefaultFade, Action onComplete = null)
        {
            if (clip == null) return null;
            StartOverlay(clip, loop, onComplete, fade);
            return clip;
        }

        /// <summary>
        /// Start talking in the given style, or the calm default when none is given.
        /// <para>
        /// A non-looping clip of a style other than the default plays once, then settles into the
        /// calm talk loop while the character is still talking.
        /// </para>
        /// </summary>
        public void PlayTalking(string style)
        {
            isTalking = true;
            if (string.IsNullOrEmpty(style)) style = DefaultTalkingVariant;

            // A character on a chair talks with their hands in their lap, so it has to be the
            // sitting talk and not the standing one laid over the top of it.
            var sitting = IsSitting;
            // The sitting state is read from the controller parameter each call, so it must
            // already be set before talking starts.
            var state = sitting ? AnimState.SittingTalk : AnimState.Talking;

            var clip = ClipResolver.Resolve(animationBank, state, style, name);
            if (clip == null) return;

            // A non-looping accent style plays once; Update falls back to the calm loop afterwards.
            var oneShot = !clip.isLooping && style != DefaultTalkingVariant;
            StartOverlay(clip, !oneShot, null, DefaultFade);
            // Set after StartOverlay because StartOverlay always clears it.
            talkingOneShot = oneShot;
        }

        /// <summary>
        /// Stop talking. A sitting character goes to a sitting-idle loop; otherwise the overlay
        /// fades back to the controller.
        /// </summary>
        public void StopTalking(float fade = DefaultFade)
        {
            isTalking = false;

            // A character on a chair stays on their hands in their lap when they stop talking.
            if (IsSitting && PlayLoop(AnimState.SittingIdle, RandomVariant(AnimState.SittingIdle), fade) != null) return;

            StopOverlay(fade);
        }

        /// <summary>Play a sitting-listen loop; only while sitting.</summary>
        public void PlayListening(string variant = null)
        {
            if (!IsSitting) return;
            PlayLoop(AnimState.SittingListen, variant ?? RandomVariant(AnimState.SittingListen));
        }

        /// <summary>Back to idle hands when they stop listening.</summary>
        public void StopListening(float fade = DefaultFade)
        {
            if (!IsSitting) return;
            if (PlayLoop(AnimState.SittingIdle, RandomVariant(AnimState.SittingIdle), fade) == null)
                StopOverlay(fade);
        }

        /// <summary>
        /// Play a random sitting-idle loop, if the bank has one.
        /// </summary>
        public void PlaySittingIdle()
        {
            var variant = RandomVariant(AnimState.SittingIdle);
            if (variant == null) return;
            PlayLoop(AnimState.SittingIdle, variant);
        }

        /// <summary>True when the controller's sitting parameter is set.</summary>
        private bool IsSitting
        {
            get { return Params.GetBool(CharacterAnimParamIds.Sitting); }
        }

        /// <summary>End the current overlay and fade back to the controller's own clips.</summary>
        public void StopOverlay(float fade = DefaultFade)
        {
            // Calling again while a fade-out is running restarts it from the current weight; after
            // it completes, further calls do nothing.
            if (!overlayActive) return;
            layerFade?.Kill();

            // Fade down from wherever the overlay has got to rather than from full, so stopping
            // early doesn't have it jump.
            float from = layerMixer.GetInputWeight(OverlayInput);
            layerFade = PlayableTween.To(graph, fade, t =>
            {
                layerMixer.SetInputWeight(OverlayInput, from * (1f - t));
            }, () =>
            {
                // overlayActive stays true until the fade completes, so a StartOverlay during the
                // fade takes the cross-fade path and snaps the weight back to 1.
                layerFade = null;

                // By now the overlay is at zero, so nothing is shown by dropping the clip.
                overlay.Clear();

                if (graph.IsValid()) layerMixer.SetInputWeight(OverlayInput, 0f);

                overlayActive = false;
                ActiveClip = null;
            });
        }

        /// <summary>Pick a random variant name for the state from the bank.</summary>
        public string RandomVariant(AnimState state)
        {
            return ClipResolver.RandomVariantName(animationBank, state);
        }

        /// <summary>
        /// Bring up an overlay clip, or cross-fade to it if one is already up.
        /// </summary>
        private void StartOverlay(AnimationClip clip, bool loop, Action onComplete, float fade)
        {
            // Any new overlay drops the previous one-shot's pending onComplete without calling it.
            overlayEnding = false;
            overlayLooping = loop;
            overlayComplete = onComplete;
            talkingOneShot = false;
            ActiveClip = clip;

            if (!overlayActive)
            {
                overlay.SetCurrent(clip, loop);
                overlayActive = true;

                layerFade?.Kill();
                layerFade = PlayableTween.To(graph, fade, t =>
                {
                    layerMixer.SetInputWeight(OverlayInput, t);
                }, () => { layerFade = null; });
            }
            else
            {
                // Already up, so cross-fade the clip. Kill any fade-out still settling down.
                layerFade?.Kill();
                layerFade = null;
                // Snaps to full weight, since a cancelled fade-out may have left the layer partly
                // down.
                layerMixer.SetInputWeight(OverlayInput, 1f);
                overlay.CrossfadeTo(clip, fade, loop);
            }
        }
    }
}

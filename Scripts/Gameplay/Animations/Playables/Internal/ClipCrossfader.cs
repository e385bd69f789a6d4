using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Gameplay.Animations.Playables.Internal
{
    /// <summary>
    /// Two-input graph over a single AnimationMixerPlayable: input 0 is the current clip,
    /// input 1 is the next clip; CrossfadeTo eases their weights across, then promotes
    /// the next clip to current and clears the slot.
    /// </summary>
    internal class ClipCrossfader
    {
        private readonly PlayableGraph          graph;
        private readonly AnimationMixerPlayable mixer;
        private          AnimationClipPlayable  current;
        private          AnimationClipPlayable  next;
        private          Tween                  blend;

        public ClipCrossfader(PlayableGraph graph, AnimationMixerPlayable mixer)
        {
            this.graph = graph; this.mixer = mixer;
        }

        public bool       IsBlending      => blend != null;
        public AnimationClip CurrentClip   => current.IsValid() ? current.GetAnimationClip() : null;
        public float      CurrentRemaining =>
            current.IsValid() ? Mathf.Max(current.GetAnimationClip().length - (float)current.GetTime(), 0f) : 0f;
        public bool       CurrentNearEnd(float crossfade) =>
            current.IsValid() && current.GetTime() >= current.GetAnimationClip().length - crossfade;

        /// <summary>Replace the current clip outright — no blend.</summary>
        public void SetCurrent(AnimationClip clip, bool loop)
        {
            if (current.IsValid()) { mixer.DisconnectInput(0); current.Destroy(); }
            current = AnimationClipPlayable.Create(graph, clip);
            // A looping clip starts at a random time so several characters playing the same clip
            // don't move in lockstep.
            if (loop) current.SetTime(UnityEngine.Random.Range(0f, clip.length));
            // Weight 1 on input 0; input 1 stays at whatever weight it had, so call this only when
            // no blend is running.
            mixer.ConnectInput(0, current, 0, 1f);
        }

        /// <summary>Start a blend from the current clip to <paramref name="clip"/> going to full weight.</summary>
        public void CrossfadeTo(AnimationClip clip, float duration, bool loop, Action onComplete = null)
        {
            // Killing the old tween skips its OnComplete, so an interrupted blend never promotes
            // its clip or runs its callback.
            KillBlend();
            // A half-blended next clip is dropped; the fade restarts from the current clip, not
            // from the mixed pose.
            if (next.IsValid()) { mixer.DisconnectInput(1); next.Destroy(); }
            next = AnimationClipPlayable.Create(graph, clip);
            if (loop) next.SetTime(UnityEngine.Random.Range(0f, clip.length));
            // Connected at weight 0 so the new clip is silent until the tween begins.
            mixer.ConnectInput(1, next, 0, 0f);

            // Weights always sum to 1: at x = 0.25, current is 0.75 and next is 0.25.
            blend = PlayableTween.To(graph, duration,
                x => { mixer.SetInputWeight(0, 1f - x); mixer.SetInputWeight(1, x); },
                () => { blend = null; Promote(); onComplete?.Invoke(); });
        }

        /// <summary>Stop any blend and destroy both clips at once.</summary>
        public void Clear()
        {
            KillBlend();
            // Fields are reset to default so IsValid turns false and a second Clear is a no-op.
            if (current.IsValid()) { mixer.DisconnectInput(0); current.Destroy(); current = default; }
            if (next.IsValid()) { mixer.DisconnectInput(1); next.Destroy(); next = default; }
        }

        /// <summary>
        /// Stops the tween where it is, leaving both clips connected at their partial weights.
        /// </summary>
        public void Kill() => KillBlend();

        private void KillBlend()
        {
            blend?.Kill();
            blend = null;
        }

        private void Promote()
        {
            // After the graph is destroyed the playables are gone, so touching the mixer here
            // would fail.
            if (!graph.IsValid()) return;

            mixer.DisconnectInput(0);
            if (current.IsValid()) current.Destroy();

            mixer.DisconnectInput(1);
            // Ownership passes to current; next is emptied so a later CrossfadeTo won't destroy
            // the clip now playing.
            current = next;
            next    = default;

            mixer.ConnectInput(0, current, 0, 1f);
            // Input 1 is already disconnected; zeroing its weight keeps the next connect from
            // starting with the last blend weight.
            mixer.SetInputWeight(1, 0f);
        }
    }
}

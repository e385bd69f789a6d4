// Stand-in for UnityEngine.Playables and the animation playables (UnityEngine.Animations): a node graph whose clip
// times advance with the player loop while the graph plays; weights and connections are kept, nothing is sampled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1 }

    internal sealed class GraphImpl
    {
        public string Name;
        public bool Destroyed, Playing;
        public DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        public readonly List<PlayableOutput> Outputs = new List<PlayableOutput>();

        public void Evaluate(float dt)
        {
            foreach (var n in Nodes.ToList())
            {
                if (n.Destroyed || n.State != PlayState.Playing) continue;
                n.Time += dt * n.Speed;
                // Looping clips and nodes without a set duration are never marked done here, so
                // graph IsDone stays false while any such node remains.
                if (n.Duration < double.MaxValue && n.Time >= n.Duration && n.Clip != null && !n.Clip.isLooping && n.Clip.wrapMode != WrapMode.Loop) n.Done = true;
            }
        }
    }

    public sealed class PlayableNode
    {
        internal GraphImpl Graph;
        internal bool Destroyed;
        internal double Time, Speed = 1, Duration = double.MaxValue;
        internal bool Done;
        internal PlayState State = PlayState.Playing;
        internal AnimationClip Clip;
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        internal readonly Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        internal readonly List<(PlayableNode node, float weight)> Inputs = new List<(PlayableNode, float)>();
        internal bool Valid => !Destroyed && Graph != null && !Graph.Destroyed;
    }

    public struct PlayableHandle
    {
        internal PlayableNode m_Node;
        public static PlayableHandle Null => default;
        public bool IsValid() => m_Node != null && m_Node.Valid;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableOutputHandle
    {
        internal PlayableOutput m_Output;
        public bool IsValid() => m_Output.m_Graph != null && !m_Output.m_Graph.Destroyed;
    }

    public struct Playable : IPlayable
    {
        internal PlayableHandle m_Handle;
        public static Playable Null => default;
        public PlayableHandle GetHandle() => m_Handle;
        public static Playable Create(PlayableGraph graph, int inputCount = 0) => new Playable { m_Handle = graph.NewNode(inputCount) };
        public bool Equals(Playable other) => m_Handle.m_Node == other.m_Handle.m_Node;
    }

    public struct PlayableOutput : IPlayableOutput
    {
        internal GraphImpl m_Graph;
        internal string m_Name;
        internal Object m_Target;
        internal PlayableNode m_Source;
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { m_Output = this };
    }

    public struct PlayableGraph
    {
        internal GraphImpl m_Impl;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { m_Impl = new GraphImpl { Name = name } };

        public bool IsValid() => m_Impl != null && !m_Impl.Destroyed;
        public bool IsPlaying() => IsValid() && m_Impl.Playing;
        public bool IsDone() => !IsValid() || m_Impl.Nodes.Where(n => !n.Destroyed).All(n => n.Done);
        public string GetEditorName() => m_Impl?.Name;
        public DirectorUpdateMode GetTimeUpdateMode() => m_Impl?.Mode ?? DirectorUpdateMode.GameTime;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (m_Impl != null) m_Impl.Mode = value; }
        public int GetPlayableCount() => m_Impl?.Nodes.Count(n => !n.Destroyed) ?? 0;
        public int GetOutputCount() => m_Impl?.Outputs.Count ?? 0;
        public PlayableOutput GetOutput(int index) => m_Impl.Outputs[index];
        public Playable GetRootPlayable(int index) => new Playable { m_Handle = new PlayableHandle { m_Node = m_Impl.Nodes.Where(n => !n.Destroyed).ElementAtOrDefault(index) } };

        internal PlayableHandle NewNode(int inputCount)
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            var n = new PlayableNode { Graph = m_Impl };
            for (int i = 0; i < inputCount; i++) n.Inputs.Add((null, 0f));
            m_Impl.Nodes.Add(n);
            return new PlayableHandle { m_Node = n };
        }

        internal PlayableOutput NewOutput(string name, Object target)
        {
            var o = new PlayableOutput { m_Graph = m_Impl, m_Name = name, m_Target = target };
            m_Impl.Outputs.Add(o);
            return o;
        }

        public void Play()
        {
            if (!IsValid() || m_Impl.Playing) return;
            m_Impl.Playing = true;
            var impl = m_Impl;
            PlayerLoopRunner.AddPoller(() =>
            {
                if (impl.Destroyed || !impl.Playing) return false;
                // Only GameTime and UnscaledGameTime graphs advance on their own; a DSPClock graph
                // stays still until Evaluate is called, unlike Unity, which drives it by the audio
                // clock.
                if (impl.Mode == DirectorUpdateMode.GameTime) impl.Evaluate(Time.deltaTime);
                else if (impl.Mode == DirectorUpdateMode.UnscaledGameTime) impl.Evaluate(Time.unscaledDeltaTime);
                return true;
            });
        }
        public void Stop() { if (m_Impl != null) m_Impl.Playing = false; }
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) { if (IsValid()) m_Impl.Evaluate(deltaTime); }
        public void Destroy() { if (m_Impl == null) return; m_Impl.Destroyed = true; foreach (var n in m_Impl.Nodes) n.Destroyed = true; }
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable { var n = playable.GetHandle().m_Node; if (n != null) n.Destroyed = true; }
        public void DestroySubgraph<U>(U playable) where U : struct, IPlayable
        {
            var n = playable.GetHandle().m_Node;
            if (n == null) return;
            n.Destroyed = true;
            foreach (var i in n.Inputs) if (i.node != null) DestroySubgraph(new Playable { m_Handle = new PlayableHandle { m_Node = i.node } });
        }
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable =>
            PlayableExtensions.ConnectInput(destination, destinationInputPort, source, sourceOutputPort, 0f);
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable => input.DisconnectInput(inputPort);
    }

    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().m_Node;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => N(playable) == null;
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Destroyed = true; }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph { m_Impl = N(playable)?.Graph };
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.Time ?? 0;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) { n.Time = value; n.Done = false; } }
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable)?.Speed ?? 1;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Speed = value; }
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable)?.Duration ?? 0;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Duration = value; }
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => N(playable)?.Done ?? true;
        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Done = value; }
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable)?.State ?? PlayState.Paused;
        public static void Play<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.State = PlayState.Playing; }
        public static void Pause<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.State = PlayState.Paused; }
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable)?.Inputs.Count ?? 0;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = N(playable); if (n == null) return;
            while (n.Inputs.Count < value) n.Inputs.Add((null, 0f));
            if (n.Inputs.Count > value) n.Inputs.RemoveRange(value, n.Inputs.Count - value);
        }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputPort >= 0 && inputPort < n.Inputs.Count ? new Playable { m_Handle = new PlayableHandle { m_Node = n.Inputs[inputPort].node } } : Playable.Null;
        }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.Inputs.Count ? n.Inputs[inputIndex].weight : 0f;
        }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable); if (n == null || inputIndex < 0) return;
            while (n.Inputs.Count <= inputIndex) n.Inputs.Add((null, 0f));
            n.Inputs[inputIndex] = (n.Inputs[inputIndex].node, weight);
        }
        public static bool ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex) where U : struct, IPlayable where V : struct, IPlayable =>
            ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex, 0f);
        public static bool ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable); if (n == null || inputIndex < 0) return false;
            while (n.Inputs.Count <= inputIndex) n.Inputs.Add((null, 0f));
            n.Inputs[inputIndex] = (N(sourcePlayable), weight);
            return true;
        }
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable); if (n == null) return -1;
            n.Inputs.Add((N(sourcePlayable), weight));
            return n.Inputs.Count - 1;
        }
        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n != null && inputPort >= 0 && inputPort < n.Inputs.Count) n.Inputs[inputPort] = (null, n.Inputs[inputPort].weight);
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var o = output.GetHandle().m_Output;
            var g = o.m_Graph;
            if (g == null) return;
            int i = g.Outputs.FindIndex(x => x.m_Name == o.m_Name && ReferenceEquals(x.m_Target, o.m_Target));
            o.m_Source = value.GetHandle().m_Node;
            if (i >= 0) g.Outputs[i] = o;
            if (o.m_Target is Animator a) { a.hasBoundPlayables = true; a.m_BoundSource = o.m_Source; }
        }
        /// <summary>
        /// The weight is discarded, unlike Unity, which stores it on the output.
        /// </summary>
        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput { }
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableHandle m_Handle;
        public PlayableHandle GetHandle() => m_Handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var h = graph.NewNode(0);
            h.m_Node.Clip = clip;
            h.m_Node.Duration = clip != null ? clip.length : 0;
            return new AnimationClipPlayable { m_Handle = h };
        }
        public AnimationClip GetAnimationClip() => m_Handle.m_Node?.Clip;
        /// <summary>
        /// Foot IK is not kept: SetApplyFootIK is ignored and GetApplyFootIK always returns false,
        /// unlike Unity, which returns the value last set.
        /// </summary>
        public bool GetApplyFootIK() => false;
        public void SetApplyFootIK(bool value) { }
        public static implicit operator Playable(AnimationClipPlayable p) => new Playable { m_Handle = p.m_Handle };
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableHandle m_Handle;
        public static AnimationMixerPlayable Null => default;
        public PlayableHandle GetHandle() => m_Handle;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { m_Handle = graph.NewNode(inputCount) };
        /// <summary>
        /// normalizeWeights is ignored, unlike Unity, which normalizes the input weights; no
        /// weights are sampled in this stub in any case.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount, bool normalizeWeights) => Create(graph, inputCount);
        public static implicit operator Playable(AnimationMixerPlayable p) => new Playable { m_Handle = p.m_Handle };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        internal PlayableHandle m_Handle;
        public PlayableHandle GetHandle() => m_Handle;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { m_Handle = graph.NewNode(inputCount) };
        /// <summary>
        /// Additive layers and avatar masks are ignored: IsLayerAdditive always returns false,
        /// unlike Unity, which keeps both per layer.
        /// </summary>
        public void SetLayerAdditive(uint layerIndex, bool value) { }
        public bool IsLayerAdditive(uint layerIndex) => false;
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { }
        public static implicit operator Playable(AnimationLayerMixerPlayable p) => new Playable { m_Handle = p.m_Handle };
    }

    public struct AnimatorControllerPlayable : IPlayable
    {
        internal PlayableHandle m_Handle;
        internal RuntimeAnimatorController m_Controller;
        public PlayableHandle GetHandle() => m_Handle;
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller) =>
            new AnimatorControllerPlayable { m_Handle = graph.NewNode(0), m_Controller = controller };
        private PlayableNode N => m_Handle.m_Node;
        public void SetFloat(int id, float value) { if (N != null) N.Floats[id] = value; }
        public void SetFloat(string name, float value) => SetFloat(Animator.StringToHash(name), value);
        public float GetFloat(int id) => N != null && N.Floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Animator.StringToHash(name));
        public void SetInteger(int id, int value) { if (N != null) N.Ints[id] = value; }
        public void SetInteger(string name, int value) => SetInteger(Animator.StringToHash(name), value);
        public int GetInteger(int id) => N != null && N.Ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(int id, bool value) { if (N != null) N.Bools[id] = value; }
        public void SetBool(string name, bool value) => SetBool(Animator.StringToHash(name), value);
        public bool GetBool(int id) => N != null && N.Bools.TryGetValue(id, out var v) && v;
        public bool GetBool(string name) => GetBool(Animator.StringToHash(name));
        /// <summary>
        /// Triggers share the bool table and stay set until ResetTrigger, since nothing here
        /// consumes them the way a state transition does in Unity.
        /// </summary>
        public void SetTrigger(int id) { if (N != null) N.Bools[id] = true; }
        public void SetTrigger(string name) => SetTrigger(Animator.StringToHash(name));
        public void ResetTrigger(int id) { if (N != null) N.Bools[id] = false; }
        /// <summary>
        /// The state info holds the node's time with a fixed length of 1 and no transition is ever
        /// reported, unlike Unity, which describes the controller's actual current and next states.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Time = (float)(N?.Time ?? 0), m_Length = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public int GetLayerCount() => 1;
        /// <summary>
        /// Play and CrossFade do nothing, unlike Unity, which switches or blends to the named
        /// state.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void CrossFade(string stateName, float transitionDuration, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public static implicit operator Playable(AnimatorControllerPlayable p) => new Playable { m_Handle = p.m_Handle };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableOutput m_Output;
        public PlayableOutputHandle GetHandle() => new PlayableOutputHandle { m_Output = m_Output };
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput { m_Output = graph.NewOutput(name, target) };
        public Animator GetTarget() => m_Output.m_Target as Animator;
        public void SetTarget(Animator value) => m_Output.m_Target = value;
        public static implicit operator PlayableOutput(AnimationPlayableOutput o) => o.m_Output;
    }

    public static class AnimationPlayableUtilities
    {
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create();
            var p = AnimationClipPlayable.Create(graph, clip);
            AnimationPlayableOutput.Create(graph, "AnimationClip", animator).SetSourcePlayable(p);
            graph.Play();
            return p;
        }
    }
}

namespace UnityEngine
{
    public partial class AvatarMask : Object { }
}

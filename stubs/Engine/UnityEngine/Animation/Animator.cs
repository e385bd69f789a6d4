// Stand-in for UnityEngine's animation module: Animator (parameters, states, humanoid bones), Avatar, AvatarBuilder,
// AnimationClip, RuntimeAnimatorController and the legacy Animation component. Nothing is sampled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2, Fixed = 1 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Hash;
        internal float m_Time, m_Length;
        /// <summary>
        /// All three hashes return the same stored value. Unlike Unity, fullPathHash does not
        /// include the layer-path prefix.
        /// </summary>
        public int fullPathHash => m_Hash;
        public int shortNameHash => m_Hash;
        public int nameHash => m_Hash;
        /// <summary>
        /// Unlike Unity, GetCurrentAnimatorStateInfo always sets the length to 1 here, so
        /// normalizedTime is just the time passed to Play. It never advances, because Update does
        /// nothing, whereas in Unity it grows as the state plays.
        /// </summary>
        public float normalizedTime => m_Length > 0 ? m_Time / m_Length : m_Time;
        public float length => m_Length;
        public float speed => 1f;
        public bool loop => true;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash || (name.Contains('.') && Animator.StringToHash(name.Substring(name.LastIndexOf('.') + 1)) == m_Hash);
        /// <summary>
        /// Tags never match in this stub, whereas Unity compares against the state's tag.
        /// </summary>
        public bool IsTag(string tag) => false;
    }

    public partial class Avatar : Object
    {
        internal Dictionary<string, string> m_HumanToBone = new Dictionary<string, string>();
        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; } = true;
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar { name = go != null ? go.name + "Avatar" : "Avatar", humanDescription = humanDescription };
            foreach (var hb in humanDescription.human ?? Array.Empty<HumanBone>())
                if (!string.IsNullOrEmpty(hb.humanName) && !string.IsNullOrEmpty(hb.boneName))
                    avatar.m_HumanToBone[hb.humanName] = hb.boneName;
            var names = go != null ? new HashSet<string>(go.GetComponentsInChildren<Transform>(true).Select(t => t.name)) : new HashSet<string>();
            bool allRequired = Enumerable.Range(0, HumanTrait.BoneCount).Where(HumanTrait.RequiredBone)
                .All(i => avatar.m_HumanToBone.TryGetValue(HumanTrait.BoneName[i], out var b) && names.Contains(b));
            avatar.isHuman = allRequired;
            avatar.isValid = allRequired;
            return avatar;
        }

        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName) =>
            new Avatar { name = go != null ? go.name + "Avatar" : "Avatar", isHuman = false, isValid = true };
    }

    public partial class Motion : Object
    {
        public bool isLooping { get; set; }
        public bool legacy { get; set; }
    }

    public partial class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
        public string stringParameter { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
    }

    public partial class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 30f;
        public WrapMode wrapMode { get; set; }
        public bool humanMotion { get; set; }
        public bool empty => false;
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
        public Bounds localBounds { get; set; }
        public void AddEvent(AnimationEvent evt) => events = events.Append(evt).ToArray();
        /// <summary>
        /// This stub does nothing here, while Unity poses the GameObject at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> m_Overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; animationClips = controller?.animationClips ?? Array.Empty<AnimationClip>(); }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => m_Overrides.TryGetValue(name, out var c) ? c : null; set => m_Overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => this[clip?.name ?? ""]; set => this[clip?.name ?? ""] = value; }
        public int overridesCount => m_Overrides.Count;
    }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        private readonly HashSet<int> m_Triggers = new HashSet<int>();
        private readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, (int hash, float time)> m_States = new Dictionary<int, (int, float)>();
        private readonly Dictionary<HumanBodyBones, Transform> m_BoneCache = new Dictionary<HumanBodyBones, Transform>();
        private Avatar m_Avatar;

        public Avatar avatar { get => m_Avatar; set { m_Avatar = value; m_BoneCache.Clear(); } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool isHuman => m_Avatar != null && m_Avatar.isHuman;
        public bool isInitialized => true;
        public bool hasBoundPlayables { get; internal set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool writeDefaultValuesOnDisable { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public Vector3 deltaPosition => m_DeltaPosition;
        public Quaternion deltaRotation => m_DeltaRotation;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        public Quaternion rootRotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// These getters read the root transform, and the setters discard the value. In Unity,
        /// these properties give the body mass center and can be written during IK.
        /// </summary>
        public Vector3 bodyPosition { get => transform.position; set { } }
        public Quaternion bodyRotation { get => transform.rotation; set { } }
        public float humanScale => 1f;
        public int layerCount => Math.Max(1, m_LayerWeights.Count == 0 ? 1 : m_LayerWeights.Keys.Max() + 1);
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? Array.Empty<AnimatorControllerParameter>();
        public int parameterCount => parameters.Length;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        /// <summary>
        /// The damp and delta times are ignored and the value is set at once, unlike Unity, which
        /// moves the parameter toward the target over successive calls.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// Triggers are only recorded here and no transition ever consumes them, whereas in Unity
        /// the transition that fires on a trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => m_Triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => m_Triggers.Add(id);
        public void ResetTrigger(string name) => m_Triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            m_States[Math.Max(0, layer)] = (stateNameHash, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = 0f) => Play(stateName, layer, 0f);
        /// <summary>
        /// No blending takes place: the state is entered at once and IsInTransition stays false,
        /// unlike Unity's crossfade.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, 0f);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateHashName, layer, 0f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            m_States.TryGetValue(layerIndex, out var s) ? new AnimatorStateInfo { m_Hash = s.hash, m_Time = s.time, m_Length = 1f } : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        /// <summary>
        /// Every state is reported as present, where Unity checks the controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => true;
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layerIndex) => "Base Layer";
        public void Rebind() { m_BoneCache.Clear(); }
        public void Update(float deltaTime) { }
        public void StopPlayback() { }
        /// <summary>
        /// The look-at and IK setters are empty, so no pose ever changes, unlike Unity, which
        /// applies them to the humanoid pose.
        /// </summary>
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f, float clampWeight = 0.5f) { }
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public void SetBoneLocalRotation(HumanBodyBones humanBoneId, Quaternion rotation) { var t = GetBoneTransform(humanBoneId); if (t != null) t.localRotation = rotation; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) return null;
            if (m_BoneCache.TryGetValue(humanBoneId, out var cached) && cached != null) return cached;
            Transform found = null;
            if (m_Avatar.m_HumanToBone.TryGetValue(HumanTrait.BoneName[(int)humanBoneId], out var boneName))
                found = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
            m_BoneCache[humanBoneId] = found;
            return found;
        }
    }

    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public partial class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public bool enabled { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip?.length ?? 0f;
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
    }

    /// <summary>The legacy Animation component: a named clip list; Play marks the clip as playing.</summary>
    public partial class Animation : Behaviour, System.Collections.IEnumerable
    {
        private readonly Dictionary<string, AnimationState> m_States = new Dictionary<string, AnimationState>();
        private AnimationState m_Playing;

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool animatePhysics { get; set; }
        public AnimatorCullingMode cullingType { get; set; }
        public bool isPlaying => m_Playing != null;
        public AnimationState this[string name] => m_States.TryGetValue(name, out var s) ? s : null;
        public int GetClipCount() => m_States.Count;

        public void AddClip(AnimationClip clip, string newName) => m_States[newName] = new AnimationState { clip = clip, name = newName };
        public void RemoveClip(string clipName) => m_States.Remove(clipName);
        public bool Play() => clip != null && Play(clip.name);
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            if (!m_States.TryGetValue(animation, out var s))
            {
                if (clip == null || clip.name != animation) return false;
                m_States[animation] = s = new AnimationState { clip = clip, name = animation };
            }
            m_Playing = s; s.enabled = true; s.time = 0;
            return true;
        }
        /// <summary>
        /// No fade takes place: the clip just restarts from time 0, and the fade length and mode
        /// are ignored.
        /// </summary>
        public AnimationState CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer) { Play(animation); return m_Playing; }
        public bool IsPlaying(string name) => m_Playing != null && m_Playing.name == name;
        public void Stop() { if (m_Playing != null) m_Playing.enabled = false; m_Playing = null; }
        public void Stop(string name) { if (IsPlaying(name)) Stop(); }
        public void Sample() { }
        public System.Collections.IEnumerator GetEnumerator() => m_States.Values.GetEnumerator();

        private void Start() { if (playAutomatically && clip != null) Play(); }
        private void Update()
        {
            if (m_Playing == null) return;
            m_Playing.time += Time.deltaTime * m_Playing.speed;
            var wm = m_Playing.wrapMode != WrapMode.Default ? m_Playing.wrapMode : (wrapMode != WrapMode.Default ? wrapMode : m_Playing.clip?.wrapMode ?? WrapMode.Once);
            if (m_Playing.time >= m_Playing.length && wm != WrapMode.Loop && wm != WrapMode.PingPong && wm != WrapMode.ClampForever) Stop();
        }
    }
}

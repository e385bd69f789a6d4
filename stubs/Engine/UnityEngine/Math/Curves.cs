// Stand-in for UnityEngine.AnimationCurve, Keyframe and Gradient: plain data evaluated on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = 0; outWeight = 0; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToList(); }

        public Keyframe[] keys { get => m_Keys.ToArray(); set => m_Keys = value.OrderBy(k => k.time).ToList(); }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            m_Keys.Add(key);
            // Unity's AddKey adds nothing and returns -1 when a key already sits at that time.
            // This stub always adds the key, keeps both keys at that time, and returns the index
            // of the first key equal to the one added.
            m_Keys = m_Keys.OrderBy(k => k.time).ToList();
            return m_Keys.IndexOf(key);
        }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);

        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            // preWrapMode and postWrapMode are never read, so a time before the first key or after
            // the last key always holds that key's value. Unity instead repeats the curve outside
            // its range for Loop and PingPong.
            if (m_Keys.Count == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time < a.time || time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return last.value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys.Length > 0)
            {
                var k = colorKeys;
                if (time <= k[0].time) c = k[0].color;
                else if (time >= k[k.Length - 1].time) c = k[k.Length - 1].color;
                else
                    for (int i = 0; i < k.Length - 1; i++)
                        if (time >= k[i].time && time <= k[i + 1].time)
                        {
                            // PerceptualBlend takes this same linear RGB blend as Blend here,
                            // while Unity blends that mode in a perceptual colour space.
                            c = mode == GradientMode.Fixed ? k[i + 1].color
                                : Color.Lerp(k[i].color, k[i + 1].color, Mathf.InverseLerp(k[i].time, k[i + 1].time, time));
                            break;
                        }
            }
            float a = 1f;
            if (alphaKeys.Length > 0)
            {
                var k = alphaKeys;
                if (time <= k[0].time) a = k[0].alpha;
                else if (time >= k[k.Length - 1].time) a = k[k.Length - 1].alpha;
                else
                    for (int i = 0; i < k.Length - 1; i++)
                        if (time >= k[i].time && time <= k[i + 1].time)
                        {
                            a = mode == GradientMode.Fixed ? k[i + 1].alpha
                                : Mathf.Lerp(k[i].alpha, k[i + 1].alpha, Mathf.InverseLerp(k[i].time, k[i + 1].time, time));
                            break;
                        }
            }
            c.a = a;
            return c;
        }
    }
}

/*
 * Holds the settings for one light an object emits: range, animation, shader effect, color,
 * intensity and an emission point given as three 0–1 coordinates, plus a non-serialized array view
 * over that point.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace PelnoRo
{
    /// <summary>
    /// Structure for a light that an object can emit
    /// </summary>
    public class LightData
    {
        public enum LightAnimationType
        {
            None,
            Glow,                // Steady illumination
            Flicker,             // Normal flicking effect
            SlowFlicker,         // Slow, unstable flickering
            FastFlicker,         // Rapid, high-frequency flickering
            Pulse                // Smooth fading intensity
        }


        [Description("Light range in meters (5-9 meters for small lamps, 8-12 meters for large lamps)")]
        public float Range;

        [Description("Optional animated behavior for the light")]
        public LightAnimationType Animation;
        [Description("Visual shader effect to apply. Can be used for both characters and objects.")]
        [AllowEmpty]
        public ShaderType ShaderType;

        /// <summary>
        /// Not serialized; it packs the three position fields into one array. The getter builds a
        /// new array on each call, so writing into its elements does not change the fields. The
        /// setter copies the first three values and ignores null or arrays with fewer than three
        /// elements.
        /// </summary>
        [JsonIgnore]
        public float[] LightPosition
        {
            get { return new[] { LightPositionX, LightPositionY, LightPositionZ }; }
            set
            {
                if (value != null && value.Length >= 3)
                {
                    LightPositionX = value[0];
                    LightPositionY = value[1];
                    LightPositionZ = value[2];
                }
            }
        }

        [Description("Light color as hexadecimal value (e.g., #FFD700 for warm white). Required.")]
        [AllowEmpty]
        public string Color = "#FFFFFF";
        
        [Description("Light intensity value (typically 0.3-0.8 for small lamps, 0.8-1.5 for large lamps)")]
        public float Intensity = 1f;
        
        /// <summary>
        /// Each position coordinate defaults to 0.5, the centre on that axis, and is described as a
        /// 0–1 value.
        /// </summary>
        [Description("X position where light emits from (0-1, where 0.5 is center)")]
        public float LightPositionX = 0.5f;
        [Description("Y position where light emits from (0-1, where 0 is bottom, 1 is top)")]
        public float LightPositionY = 0.5f;
        [Description("Z position where light emits from (0-1, where 0.5 is center)")]
        public float LightPositionZ = 0.5f;
    }
}

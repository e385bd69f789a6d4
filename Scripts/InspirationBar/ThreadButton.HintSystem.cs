/*
 * Maps a floating-point inspiration score to one of ten ordered level definitions and to a 0-1
 * progress fraction within that level. GetLevelIndex scans the Levels table from the top down and
 * returns the first entry whose MinScore the score meets. GetLevel wraps that index, and
 * GetLevelProgress uses it to measure how far the score sits between the level's threshold and the
 * next one. The table must stay sorted by ascending MinScore for the downward scan to pick the
 * highest level reached.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using Cysharp.Threading.Tasks;
using AILib;
using DG.Tweening;
using Backend;

namespace InspirationBar
{
    /// <summary>
    /// One definition per inspiration level (0-9).
    /// Holds the progress color and AnimatedButtonController state for each level.
    /// </summary>
    public static class InspirationLevelSystem
    {
        // Named level colors
        static readonly Color Slate = new Color(0.40f, 0.45f, 0.50f);
        static readonly Color Teal = new Color(0.00f, 0.60f, 0.60f);
        static readonly Color Cyan = new Color(0.00f, 0.80f, 0.90f);
        static readonly Color Violet = new Color(0.55f, 0.35f, 0.85f);
        static readonly Color Magenta = new Color(0.85f, 0.25f, 0.65f);
        static readonly Color Crimson = new Color(0.90f, 0.20f, 0.30f);
        static readonly Color SkyBlue = new Color(0.53f, 0.81f, 0.98f);
        static readonly Color Amber = new Color(1.00f, 0.70f, 0.00f);
        static readonly Color Flame = new Color(1.00f, 0.35f, 0.00f);
        static readonly Color Gold = new Color(1.00f, 0.85f, 0.20f);

        /// <summary>
        /// An entry's list index is its level number. Levels 1-2, 3-4, 5-6 and 7-9 share a
        /// ButtonState, so the button changes state less often than the progress color does.
        /// </summary>
        public static readonly List<LevelDefinition> Levels = new List<LevelDefinition>
        {
            new LevelDefinition { Name = "Spark",         Emoji = "🔹", MinScore =   0f, ProgressColor = Slate,   ButtonState = AnimatedButtonController.ButtonState.Foundation    },
            new LevelDefinition { Name = "Ember",         Emoji = "🔸", MinScore =  40f, ProgressColor = Teal,    ButtonState = AnimatedButtonController.ButtonState.Developing    },
            new LevelDefinition { Name = "Glimmer",       Emoji = "✨", MinScore =  90f, ProgressColor = Cyan,    ButtonState = AnimatedButtonController.ButtonState.Developing    },
            new LevelDefinition { Name = "Luminous",      Emoji = "💫", MinScore = 150f, ProgressColor = Violet,  ButtonState = AnimatedButtonController.ButtonState.Strong        },
            new LevelDefinition { Name = "Gleaming",      Emoji = "⭐", MinScore = 225f, ProgressColor = Magenta, ButtonState = AnimatedButtonController.ButtonState.Strong        },
            new LevelDefinition { Name = "Radiant",       Emoji = "🌟", MinScore = 320f, ProgressColor = Crimson, ButtonState = AnimatedButtonController.ButtonState.Excellent     },
            new LevelDefinition { Name = "Brilliant",     Emoji = "💎", MinScore = 440f, ProgressColor = SkyBlue, ButtonState = AnimatedButtonController.ButtonState.Excellent     },
            new LevelDefinition { Name = "Blazing",       Emoji = "🔥", MinScore = 590f, ProgressColor = Amber,   ButtonState = AnimatedButtonController.ButtonState.Spectacular   },
            new LevelDefinition { Name = "Inferno!",      Emoji = "🌋", MinScore = 780f, ProgressColor = Flame,   ButtonState = AnimatedButtonController.ButtonState.Spectacular   },
            new LevelDefinition { Name = "Transcendent!!!", Emoji = "👑", MinScore = 1025f, ProgressColor = Gold,    ButtonState = AnimatedButtonController.ButtonState.Spectacular   },
        };

        /// Score required before Generate is enabled.
        public const float MinimumScoreToGenerate = 90f;

        /// <summary>Returns the index of the highest level the score has reached.</summary>
        public static int GetLevelIndex(float score)
        {
            // Walking down from the last entry returns the highest threshold met. For example, a
            // score of 200 fails 1025 through 225 and stops at 150, giving index 3.
            for (int i = Levels.Count - 1; i >= 0; i--)
            {
                if (score >= Levels[i].MinScore)
                {
                    return i;
                }
            }
            // Reached only for scores below the first MinScore, such as negative values, which
            // fall back to level 0.
            return 0;
        }

        /// <summary>Returns the level definition for the given score.</summary>
        public static LevelDefinition GetLevel(float score) => Levels[GetLevelIndex(score)];

        /// <summary>
        /// Progress within the current level toward the next threshold (0-1).
        /// At max level the span to the next threshold is 100 points.
        /// </summary>
        public static float GetLevelProgress(float score, int levelIndex)
        {
            float currentMin = Levels[levelIndex].MinScore;
            // The last level has no next threshold, so a span of 100 is assumed: a score of 1075
            // at index 9 gives (1075-1025)/100 = 0.5.
            float nextMin = levelIndex < Levels.Count - 1
                                ? Levels[levelIndex + 1].MinScore
                                : currentMin + 100f;
            // At index 3, a score of 200 gives (200-150)/(225-150) = 0.667. Clamp01 pins a score
            // past the next threshold to 1 and one below currentMin to 0, which happens if
            // levelIndex does not match the score.
            return Mathf.Clamp01((score - currentMin) / (nextMin - currentMin));
        }
    }
}

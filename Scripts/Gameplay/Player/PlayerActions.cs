using System.Linq;
using Cysharp.Threading.Tasks;
using LanriNia;
using UnityEngine;
using AILib;

namespace Gameplay.Player
{
    /// <summary>What the player can do to an object besides talking, picking up and using items.</summary>
    public static class PlayerActions
    {
        /// <summary>The player looks closely at the object; an open examine step for it completes.</summary>
        public static async UniTask Examine(GameObject target)
        {
            var obj = target != null ? target.GetComponentInParent<PelnoRoObj>() : null;
            if (obj == null) return;
            string name = obj.AIVisual?.Name ?? obj.Name;
            var verb = new ExamineVerb { Target = name };
            string ctx = $"The player examines '{name}' closely. Use 'Describe' or 'Narrate' to tell what they notice, in a sentence or two, " +
                         "and have the player comment briefly with 'Say' if it fits.";
            await VerbManager.ExecuteVerb(verb, ctx, "Examine", obj, withFacing: true);
        }

        /// <summary>The player performs a story action (a custom verb) on the object.</summary>
        public static async UniTask PerformCustomAction(GameObject target, string customVerbName)
        {
            var obj = target != null ? target.GetComponentInParent<PelnoRoObj>() : null;
            if (obj == null || !customVerbName.IsSet()) return;
            var verb = obj.AIStory?.CustomPlayerActions?.FirstOrDefault(v => v.CustomVerbName == customVerbName)
                       ?? new CustomVerb { Target = obj.AIVisual?.Name ?? obj.Name, CustomVerbName = customVerbName };
            string ctx = $"The player performs the action '{customVerbName}' on '{verb.Target}'. Describe what happens with 'DescribeAction' or 'Narrate', " +
                         "and have anyone affected react with 'Say'.";
            await VerbManager.ExecuteVerb(verb, ctx, customVerbName, obj, withFacing: true);
        }
    }
}

using System;
using UnityEngine;

namespace StoryGraph
{
    /// <summary>
    /// The live story-graph view. Its hidden debug gesture is announced through DebugGestureEvent, which the dev
    /// menu listens to.
    /// </summary>
    public class StoryGraphUI : MonoBehaviour
    {
        public static event Action DebugGestureEvent;
    }
}

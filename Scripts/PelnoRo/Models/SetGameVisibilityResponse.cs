/*
 * Serializable result of a visibility change: whether a post was made and animated, any error
 * text, an animation skip reason, and the shared URL.
 */
using System;
namespace PelnoRo.Models
{
    [Serializable]
    public class SetGameVisibilityResponse
    {
        public bool discordPosted { get; set; }
        public bool discordAnimated { get; set; }
        public string discordError { get; set; }
        public string animationSkipReason { get; set; }
        public string sharedUrl { get; set; }
    }
}

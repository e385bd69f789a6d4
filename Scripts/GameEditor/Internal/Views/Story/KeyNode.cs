namespace GameEditor.Internal.Views.Story
{
    using System.Collections.Generic;

    /// <summary>
    /// What kind of landmark a simplified-graph node is. The simplified graph deliberately shows
    /// no plain steps — only these milestones.
    /// </summary>
    internal enum KeyNodeKind
    {
        /// <summary>No required steps: the game's opening step.</summary>
        Start,
        /// <summary>A choice step; the outgoing edges are its options.</summary>
        Choice,
        /// <summary>A terminal step.</summary>
        Ending,
    }

    /// <summary>
    /// One step in the flowchart's visible layer: a start, a choice, or an ending.
    /// </summary>
    internal class KeyNode
    {
        /// <summary>The step this key node represents.</summary>
        public AIStep Step;
        /// <summary>What role the step plays in the structure view.</summary>
        public KeyNodeKind Kind;
        /// <summary>Depth of the node in the flow layout.</summary>
        public int Depth;
        /// <summary>Outgoing simplified edges, one per option on choice nodes.</summary>
        public List<KeyEdge> Outgoing = new List<KeyEdge>();
    }

    /// <summary>
    /// A directed link between two key nodes. From a choice node the record names the chosen branch
    /// option — <see cref="OptionName"/> is the source option's identity (distinct
    /// per branch); <see cref="OptionLabel"/> the display text.
    /// </summary>
    internal class KeyEdge
    {
        /// <summary>The node the edge starts from — a choice or the start step.</summary>
        public KeyNode From;
        /// <summary>The node the edge points to.</summary>
        public KeyNode To;
        /// <summary>The branch option this edge represents; empty for linear edges.</summary>
        public string OptionName;
        /// <summary>Display label for the branch option; empty for linear edges.</summary>
        public string OptionLabel;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using AILib.Splats;
using Newtonsoft.Json;

namespace Splats.Internal;

/// <summary>One game Claude flagged as likely to benefit from a new environment.</summary>
internal class SplatNeedyGame
{
    /// <summary>
    /// GameId, Title and Reason are shared with SplatPromptSuggestion. Environment and Keywords
    /// describe the game's current setting.
    /// </summary>
    public string GameId, Title, Reason;
    public string Environment;
    public List<string> Keywords = new();
}

/// <summary>A suggested follow-up splat prompt for one needy game.</summary>
internal class SplatPromptSuggestion
{
    public string GameId, Title, Reason, Prompt;
    /// <summary>
    /// Keywords starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public List<string> Keywords = new();
}

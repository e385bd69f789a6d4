/*
 * Metadata for the LLMModel enum, kept beside it as a marker attribute and extension methods. Each
 * LLMModel method maps a member through its own switch or comparison: to the id string sent to the
 * API, to a label for the UI, to its provider, and to whether it is a realtime model. IsDisabled
 * instead reads DisabledAttribute from the member by reflection. The switches are separate, so a
 * new member must be added to each one, or it takes that switch's fallback.
 */
using System;
using System.Reflection;

/// <summary>
/// Marks an LLMModel member as disabled (hidden from dropdowns).
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class DisabledAttribute : Attribute
{
    /// <summary>
    /// Marker with no data: only its presence on an enum field matters, as checked by IsDisabled.
    /// </summary>
    public DisabledAttribute() { }
}

/// <summary>
/// Extension methods for LLMModel enum.
/// </summary>
public static class LLMModelExtensions
{
    /// <summary>
    /// Check if this model is disabled (should not appear in dropdowns).
    /// </summary>
    public static bool IsDisabled(this LLMModel model)
    {
        // Finds the public static field named after the member, so the check depends on ToString
        // returning the declared member name.
        var fieldInfo = typeof(LLMModel).GetField(model.ToString());
        // Passing false for inherit only matters for inherited members; enum fields match on their
        // own attributes, so only a direct [Disabled] on the member counts.
        return fieldInfo.IsDefined(typeof(DisabledAttribute), false);
    }

    /// <summary>
    /// Convert enum to API model string (e.g., "gemini-2.5-flash-lite").
    /// </summary>
    public static string ToApiString(this LLMModel model)
    {
        // Any member not listed falls back to the Gemini flash-lite id. GetProvider also sends
        // unlisted members to Gemini, so such a model is still routed to a provider that accepts
        // that id.
        return model switch
        {
            // OpenAI
            LLMModel.OpenAI_Realtime => "gpt-realtime",        // GPT Realtime — voice I/O path
            LLMModel.OpenAI_GPT4o => "gpt-4o",
            LLMModel.OpenAI_GPT4oMini => "gpt-4o-mini",
            LLMModel.OpenAI_GPT54Nano => "gpt-5.4-nano",
            LLMModel.OpenAI_GPT54Mini => "gpt-5.4-mini",
            LLMModel.OpenAI_GPT55 => "gpt-5.5",

            // Gemini
            LLMModel.Gemini_Realtime   => "gemini-2.0-flash-exp",
            LLMModel.Gemini_25Pro      => "gemini-2.5-pro",
            LLMModel.Gemini_25Flash    => "gemini-2.5-flash",
            LLMModel.Gemini_25FlashLite => "gemini-2.5-flash-lite",
            LLMModel.Gemini_3Pro       => "gemini-3-pro-preview",
            LLMModel.Gemini_3Flash     => "gemini-3-flash-preview",
            LLMModel.Gemini_31FlashLite => "gemini-3.1-flash-lite",
            LLMModel.Gemini_35Flash    => "gemini-3.5-flash",

            LLMModel.Gemini_BogusModel => "bogus-model",  // Test fallback behavior

            // Claude
            LLMModel.Claude_Opus4 => "claude-opus-4-1-20250805",
            LLMModel.Claude_Sonnet4 => "claude-sonnet-4-20250514",
            LLMModel.Claude_Sonnet35 => "claude-3-5-sonnet-20241022",
            LLMModel.Claude_Haiku35 => "claude-3-5-haiku-20241022",

            // Grok
            LLMModel.Grok_3 => "grok-3-latest",
            LLMModel.Grok_3Fast => "grok-3-fast-latest",

            _ => "gemini-2.5-flash-lite"
        };
    }

    /// <summary>
    /// Check if this model supports Realtime WebSocket connections.
    /// </summary>
    public static bool IsRealtime(this LLMModel model)
    {
        // Only these two members count as realtime; every other model, including OpenAI_GPT4o,
        // returns false.
        return model == LLMModel.OpenAI_Realtime ||
               model == LLMModel.Gemini_Realtime;
    }

    public static string GetDisplayName(this LLMModel model)
    {
        // Unlisted members fall back to their enum member name, so a new member still gets a
        // readable label before it is given one here.
        return model switch
        {
            LLMModel.OpenAI_Realtime => "OpenAI Realtime",
            LLMModel.OpenAI_GPT4o => "GPT-4o",
            LLMModel.OpenAI_GPT4oMini => "GPT-4o Mini",
            LLMModel.OpenAI_GPT54Nano => "GPT-5.4 Nano",
            LLMModel.OpenAI_GPT54Mini => "GPT-5.4 Mini",
            LLMModel.OpenAI_GPT55 => "GPT-5.5",
            LLMModel.Gemini_Realtime => "Gemini Realtime",
            LLMModel.Gemini_25Pro => "Gemini 2.5 Pro",
            LLMModel.Gemini_25Flash => "Gemini 2.5 Flash",
            LLMModel.Gemini_25FlashLite => "Gemini 2.5 Flash Lite",
            LLMModel.Gemini_3Pro => "Gemini 3 Pro",
            LLMModel.Gemini_3Flash => "Gemini 3 Flash",
            LLMModel.Gemini_31FlashLite => "Gemini 3.1 Flash Lite",
            LLMModel.Gemini_35Flash => "Gemini 3.5 Flash",
            LLMModel.Gemini_BogusModel => "⚠ Bogus (Test)",
            LLMModel.Claude_Opus4 => "Claude Opus 4",
            LLMModel.Claude_Sonnet4 => "Claude Sonnet 4",
            LLMModel.Claude_Sonnet35 => "Claude Sonnet 3.5",
            LLMModel.Claude_Haiku35 => "Claude Haiku 3.5",
            LLMModel.Grok_3 => "Grok 3",
            LLMModel.Grok_3Fast => "Grok 3 Fast",
            _ => model.ToString()
        };
    }

    /// <summary>
    /// Get the provider for this model.
    /// </summary>
    public static LLMProvider GetProvider(this LLMModel model)
    {
        // No Gemini member is listed. Gemini_Realtime, Gemini_BogusModel and every other Gemini_*
        // member reach the default arm, as do any members added later without a case.
        return model switch
        {
            LLMModel.OpenAI_Realtime => LLMProvider.OpenAI,
            LLMModel.OpenAI_GPT4o => LLMProvider.OpenAI,
            LLMModel.OpenAI_GPT4oMini => LLMProvider.OpenAI,
            LLMModel.OpenAI_GPT54Nano => LLMProvider.OpenAI,
            LLMModel.OpenAI_GPT54Mini => LLMProvider.OpenAI,
            LLMModel.OpenAI_GPT55 => LLMProvider.OpenAI,

            LLMModel.Claude_Opus4 => LLMProvider.Claude,
            LLMModel.Claude_Sonnet4 => LLMProvider.Claude,
            LLMModel.Claude_Sonnet35 => LLMProvider.Claude,
            LLMModel.Claude_Haiku35 => LLMProvider.Claude,

            LLMModel.Grok_3 => LLMProvider.Grok,
            LLMModel.Grok_3Fast => LLMProvider.Grok,

            _ => LLMProvider.Gemini
        };
    }
}

using System;
using PelnoRo;

public enum LLMProvider
{
    OpenAI,
    Gemini,
    Claude,
    Grok
}

/// <summary>
/// Bits combine, e.g. TextToImage | ContextImages = 9.
/// </summary>
[Flags]
public enum ImageCapability
{
    None = 0,
    TextToImage = 1 << 0,      // Basic text-to-image generation
    SingleImageToImage = 1 << 1,      // Single-image-to-image transformation
    MultiImageToImage = 1 << 2,      // Multi-image composition/transformation
    ContextImages = 1 << 3,      // Supports context/reference images
    RequiresInputImage = 1 << 4,      // Requires input image (cannot generate from text alone)
    TextRendering = 1 << 5       // Can perfectly generate text within images (e.g., for UI mockups or Menus)
}
/// <summary>
/// Values are pinned explicitly and not in declaration order, so new members need unused numbers;
/// e.g. OpenAI_GPT54Nano is 17 while Gemini_Realtime is 3.
/// </summary>
public enum LLMModel
{
    [Disabled] OpenAI_Realtime,
    [Disabled] OpenAI_GPT4o,
    OpenAI_GPT4oMini,
    /// <summary>
    /// Explicit values restart numbering: 17 to 19 here, 3 to 8 for Gemini, 15 and 16, then 9 to 14
    /// for Claude and Grok. Changing one shifts every stored number after it.
    /// </summary>
    OpenAI_GPT54Nano = 17,
    OpenAI_GPT54Mini,
    OpenAI_GPT55,
    [Disabled] Gemini_Realtime = 3,
    [Disabled] Gemini_25Pro,
    Gemini_25Flash,
    Gemini_25FlashLite,
    [Disabled] Gemini_3Pro,
    Gemini_3Flash,
    Gemini_31FlashLite = 15,
    Gemini_35Flash,
    [Disabled] Gemini_BogusModel = 20, // Disabled: Testing only - do not use in production
    [Disabled] Claude_Opus4 = 9,
    [Disabled] Claude_Sonnet4,
    [Disabled] Claude_Sonnet35,
    Claude_Haiku35,
    [Disabled] Grok_3,
    Grok_3Fast,
    [Disabled] GPT52 = 21,
    [Disabled] Llama3_3_70b,
    [Disabled] DeepSeek,
    [Disabled] QwenPlus,
    [Disabled] Gemini3DeepThink,
    [Disabled] Claude45Opus,
    [Disabled] Claude45Sonnet,
    [Disabled] Claude45Haiku,
    [Disabled] Grok4,
    [Disabled] Grok4Fast
}

public enum HintDeliveryMode
{
    AutomaticOnly,   // Show hints automatically on repeated failures
    ManualOnly,      // Only show hints when player clicks hint button  
    Both         // Allow both automatic and manual triggering
}

public enum CutsceneMode
{
    Preload, // default - cutscenes are preloaded
    GenerateOnDemand, // only generate on demand - good if you just want to debug, and test cut scene ux
    AlwaysRegenerate, // generate on every visit - good for rapid development
    Generate, // cutscene media is generated (pre-rendered ahead of play)
}

public enum MediaGenerationMode
{
    None,
    Images,
    Videos,
    Ultra,
    Full,
    Cached,
    AlreadyRequested,
    VideoModel
}

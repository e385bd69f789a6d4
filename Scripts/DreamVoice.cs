/*
 * Holds a character's voice description and resolves it to a provider voice ID through
 * GetVoiceIdAsync, using the TTS client from the static GetTTSClient factory. The ID is stored on
 * the instance and cleared when the provider no longer recognises it. For the ElevenLabs client, a
 * per-session set of confirmed IDs held in a DualLocal limits voice-list lookups;
 * ClearSessionCache empties it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo;
using static PelnoRo.CoreServices;
using Newtonsoft.Json;

[Description("A description of the voice including gender, age, tone, accent, and any unique vocal traits. For non-human characters use extreme inhuman vocal descriptors.")]
public class DreamVoice
{
    [Description("A description of the voice including gender, age, tone, accent, and any unique vocal traits. For non-human characters (orcs, monsters, aliens, robots, etc.) push the voice to extremes with inhuman vocal qualities. CRITICAL: Do NOT use underage/child descriptions like 'teenage girl', 'boy', or 'child' as they are strictly forbidden by voice providers and will cause generation to fail.")]
    public string Description;

    [ExcludeFromSerialization(SerializationType.AI | SerializationType.InternalPersistence)]
    public string VoiceId;

    /// <summary>
    /// Supplies the TTS client used for voice ID generation.
    /// </summary>
    public static Func<ITtsGenerator> GetTTSClient;

    // Cache of voice IDs that exist within this session, avoids redundant ElevenLabs API calls.
    private static readonly DualLocal<HashSet<string>> _existingVoices = new();
    /// <summary>
    /// Created lazily on first access, so callers never see null.
    /// </summary>
    private static HashSet<string> ExistingVoices => _existingVoices.Value ?? (_existingVoices.Value = new HashSet<string>());

    private static bool Log => GameConfig.Obj.DebugOpts.Voice;
    private static void TTS(string msg)
    {
        if (Log) Logger.Log($"<color=cyan>[Voice]</color> {msg}");
    }

    [JsonIgnore]
    public bool IsSet => TextUtils.IsSet(Description) || TextUtils.IsSet(VoiceId);

    /// <summary>
    /// With no client, returns VoiceId. With generation disabled, returns the saved ID if the
    /// client accepts it, else the client's default. Otherwise an unknown ID is cleared and a new
    /// one is generated from descriptionOverride or Description, falling back to the default ID
    /// when both are blank. Only this last path stores the result in VoiceId, so a later call
    /// reuses it.
    /// </summary>
    public async Task<string> GetVoiceIdAsync(string characterName = null, string descriptionOverride = null)
    {
        var ttsClient = GetTTSClient?.Invoke();
        var effectiveDescription = descriptionOverride ?? Description;
        TTS($"GetVoiceIdAsync '{characterName}': ttsClient={ttsClient?.GetType().Name}, existing VoiceId={VoiceId}, desc='{effectiveDescription?.Truncate(40)}'");

        if (ttsClient == null)
        {
            TTS($"GetVoiceIdAsync: no TTS client, returning existing VoiceId");
            return VoiceId;
        }

        if (!GameConfig.Obj.GenerateVoices)
        {
            // Reuse voice from save file if valid for the current TTS provider
            if (TextUtils.IsSet(VoiceId) && ttsClient.IsValidVoiceId(VoiceId))
            {
                TTS($"GetVoiceIdAsync: GenerateVoices=false, reusing saved VoiceId={VoiceId}");
                return VoiceId;
            }
            TTS($"GetVoiceIdAsync: GenerateVoices=false with no saved voice, returning default={ttsClient.DefaultVoiceId}");
            return ttsClient.DefaultVoiceId;
        }

        if (ttsClient is ElevenlabsClient elevenlabs)
        {
            // An ID missing from ListVoices is cleared so that a new voice is generated below,
            // while a confirmed ID stays cached and skips the list call next time.
            await EnsureVoiceExists(elevenlabs, VoiceId);
            if (!ExistingVoices.Contains(VoiceId))
            {
                TTS($"GetVoiceIdAsync: ElevenLabs voice '{VoiceId}' not found, clearing");
                VoiceId = null;
            }
        }

        // Invalidate if the existing voice ID isn't recognized by the current TTS provider
        if (TextUtils.IsSet(VoiceId) && !ttsClient.IsValidVoiceId(VoiceId))
        {
            TTS($"GetVoiceIdAsync: VoiceId '{VoiceId}' not valid for {ttsClient.GetType().Name}, clearing");
            VoiceId = null;
        }

        if (TextUtils.IsSet(VoiceId))
        {
            TTS($"GetVoiceIdAsync: returning existing VoiceId={VoiceId}");
            return VoiceId;
        }

        TTS($"GetVoiceIdAsync: generating new voice for '{characterName}'");
        // The generated voice is named 'Voice' when no character name is given.
        VoiceId = TextUtils.IsSet(effectiveDescription)
            ? await ttsClient.GenerateVoiceID(effectiveDescription, characterName ?? "Voice")
            : ttsClient.DefaultVoiceId;
        TTS($"GetVoiceIdAsync: generated VoiceId={VoiceId}");

        return VoiceId;
    }

    private static async Task EnsureVoiceExists(ElevenlabsClient elevenlabs, string voiceId)
    {
        // Only matches are cached, so an unknown ID triggers a fresh ListVoices call on every
        // check.
        if (ExistingVoices.Contains(voiceId))
            return;

        var voices = await elevenlabs.ListVoices();
        if (voices.Any(v => v.voice_id == voiceId))
            ExistingVoices.Add(voiceId);
    }

    public static void ClearSessionCache() => ExistingVoices.Clear();

    /// <summary>
    /// Lets a DreamVoice be used where a string is expected, yielding its VoiceId, or null for a
    /// null voice.
    /// </summary>
    public static implicit operator string(DreamVoice voice) => voice?.VoiceId;
}

/*
 * Plain data classes whose snake_case fields mirror the JSON bodies for text-to-speech synthesis,
 * voice creation and voice listing, plus the per-line shape of streamed output. A request carries
 * utterances, each with text, an optional description, a voice and pacing values, and an optional
 * context that points back at earlier output. The non-streaming request presets mp3 and can ask
 * for timestamp types. The streaming request presets pcm and has no timestamp list. Responses
 * return generations whose snippets carry per-item timestamps.
 */
using System;
using System.Collections.Generic;

// TTS synthesis request
internal class HumeTTSRequest
{
    public List<HumeUtterance> utterances;
    public HumeContext context;
    /// <summary>
    /// Nullable, like instant_mode, speed and trailing_silence, so an absent value stays distinct
    /// from 0 or false.
    /// </summary>
    public int? num_generations;
    public string version;
    public List<string> include_timestamp_types;
    public HumeFormat format;
    /// <summary>
    /// Starts as true here and in the streaming request, so callers must clear it explicitly to
    /// keep headers.
    /// </summary>
    public bool strip_headers = true;
    public bool? instant_mode;
}

/// <summary>
/// Ties a request to earlier output, by a generation_id, by the utterances that came before, or
/// both.
/// </summary>
internal class HumeContext
{
    public string generation_id;
    public List<HumeUtterance> utterances;
}

internal class HumeUtterance
{
    public string text;
    public string description;
    public HumeVoice voice;
    public float? speed;
    public double? trailing_silence;
}

public class HumeVoice
{
    public string id;
    public string provider;
}

internal class HumeFormat
{
    public string type = "mp3";
}

internal class HumePcmFormat
{
    public string type = "pcm";
}

/// <summary>
/// Streaming TTS request — same structure as TTSRequest but without include_timestamp_types.
/// </summary>
internal class HumeTTSStreamingRequest
{
    public List<HumeUtterance> utterances;
    public HumeContext context;
    public int? num_generations;
    public string version;
    public HumePcmFormat format;
    public bool strip_headers = true;
    public bool? instant_mode;
}

internal class HumeTTSResponse
{
    public string request_id;
    public List<HumeGeneration> generations;
}

internal class HumeGeneration
{
    public string generation_id;
    public float duration;
    public int file_size;
    public HumeEncoding encoding;
    public string audio;
    /// <summary>
    /// Snippets are nested two lists deep, and each one also carries its own utterance_index and
    /// generation_id.
    /// </summary>
    public List<List<HumeSnippet>> snippets;
}

internal class HumeEncoding
{
    public string format;
    public int sample_rate;
}

internal class HumeSnippet
{
    public string id;
    public string text;
    public string generation_id;
    public int utterance_index;
    public string audio;
    public List<HumeTimestamp> timestamps;
}

internal class HumeTimestamp
{
    public string type;
    public string value;
    public float begin;
    public float end;
}

// Voice creation
internal class HumeVoiceCreateRequest
{
    /// <summary>
    /// Names a new voice built from an earlier generation; the response returns the id and provider
    /// pair that HumeVoice holds.
    /// </summary>
    public string generation_id;
    public string name;
}

internal class HumeVoiceCreateResponse
{
    public string id;
    public string name;
    public string provider;
}

// Voice listing
internal class HumeVoicesListResponse
{
    /// <summary>
    /// Paging values come back with each page; voices_page holds only that page's voices.
    /// </summary>
    public int page_number;
    public int page_size;
    public int total_pages;
    public List<HumeVoice> voices_page;
}

/// <summary>
/// Exception related to child voices.
/// </summary>
public class HumeChildVoiceException : Exception
{
    public HumeChildVoiceException(string message) : base(message) { }
}

/// <summary>
/// Shape of each streamed response line.
/// Discriminated by the `type` field.
/// </summary>
internal class HumeStreamingResponse
{
    public string type;
    public string audio;
    public bool is_last_chunk;
    public string generation_id;
    public HumeStreamingTimestamp timestamp;
    public string error;
    public string message;
    public string code;
}

internal class HumeStreamingTimestamp
{
    public string type;
    public string text;
    public HumeStreamingTime time;
}

// Flattened per-sentence timing.
internal class SentenceTiming
{
    public float beginTime;
    public float endTime;
}

internal class HumeStreamingTime
{
    public float begin;
    public float end;
}

/*
 * Imports background-music AudioClips into a local cache as WAV files with JSON metadata sidecars,
 * asks a Gemini generateContent endpoint to describe each track, merges that analysis into the
 * sidecar, and uploads audio plus metadata to the game's asset upload endpoint. The public void
 * methods start async workers without awaiting them; the workers guard themselves with IsUploading
 * and IsAnalyzing and reset StatusText and Progress in finally blocks. The shared state is the
 * generatedTracks list: import adds or replaces entries, and analyze and upload set the analyzed
 * and uploaded flags that the batch methods filter on. After a clip's files are written, import
 * analyzes it straight away. The game id is AIGameDefinition.CurrentGameId when non-empty,
 * otherwise the serialized gameId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;
using Backend;
using PelnoRo;
using Utils;
using AILib;
using PelnoRo.Models;

public class BackgroundMusicGenerator : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private string gameId = "game-BE5437";

    [Header("Import Audio Clips")]
    [SerializeField] private List<AudioClip> importClips = new();

    [Header("Tracks")]
    [SerializeField] private List<GeneratedTrack> generatedTracks = new();

    /// <summary>
    /// Forms asset paths of the shape "{game}/Audio/BgMusic_{safeName}.wav".
    /// </summary>
    private const string BgMusicPrefix = "BgMusic_";
    private const string DefaultGameId = "game-BE5437";
    /// <summary>
    /// Appears both in the log line and, URL-escaped, in the request path.
    /// </summary>
    private const string AnalysisModel = "gemini-2.5-flash";

    /// <summary>
    /// The requested keys match AudioAnalysisResult's field names, so the reply can be deserialized
    /// directly; genre is limited to a fixed list.
    /// </summary>
    private const string AnalysisPrompt =
        "You are an expert music analyst. Listen to this audio track and return a JSON object with exactly these fields:\n" +
        "{\n" +
        "  \"genre\": \"primary genre. Choose EXACTLY one from: Action, Adventure, Cartoon, Modern-Realism, Romance, Noir, Historical, Science Fiction, Fantasy, Superhero, Dystopian, Post-Apocalyptic, Horror, Western, War, Steampunk, Claymation, Art Deco, Retro, Minimalist, Painterly, Pixel Art\",\n" +
        "  \"assetDescription\": \"A concise 1-2 sentence description of the track's character and feel\",\n" +
        "  \"mood\": \"primary mood (e.g. serene, tense, playful, melancholic, energetic)\",\n" +
        "  \"keywords\": [\"array\", \"of\", \"10-15\", \"descriptive\", \"tags\"],\n" +
        "  \"instruments\": [\"identified\", \"instruments\", \"or\", \"sound\", \"sources\"],\n" +
        "  \"isLoopable\": true/false,\n" +
        "  \"loopQualityNotes\": \"brief note about whether the ending transitions smoothly back to the beginning\"\n" +
        "}\n" +
        "Return ONLY the JSON object, no markdown fences, no extra text.";

    public string StatusText { get; private set; } = "Idle";
    public List<AudioClip> ImportClips => importClips;
    public List<GeneratedTrack> GeneratedTracks => generatedTracks;
    public bool IsUploading { get; private set; }
    public bool IsAnalyzing { get; private set; }
    public float Progress { get; private set; }
    /// <summary>
    /// Import checks both flags, but upload and analyze each check only their own flag, so an
    /// upload and an analysis can run at the same time.
    /// </summary>
    public bool IsBusy => IsUploading || IsAnalyzing;

    [Serializable]
    public class GeneratedTrack
    {
        public string presetName;
        public string genre;
        public string assetPath;
        public string localAudioPath;
        public string localJsonPath;
        public float durationSeconds;
        public bool uploaded;
        public bool analyzed;
    }

    [Serializable]
    public class AudioAnalysisResult
    {
        public string genre;
        public string assetDescription;
        public string mood;
        public List<string> keywords;
        public List<string> instruments;
        public bool isLoopable;
        public string loopQualityNotes;
    }

    // ==================== PUBLIC API ====================

    public void UploadTrack(int trackIndex) => UploadTrackAsync(trackIndex).Forget();
    public void UploadAll() => UploadAllAsync().Forget();

    /// <summary>
    /// The caller returns at once; progress is visible only through StatusText, Progress and the
    /// busy flags.
    /// </summary>
    public void AnalyzeTrack(int trackIndex) => AnalyzeTrackAsync(trackIndex).Forget();
    public void AnalyzeAll() => AnalyzeAllAsync().Forget();

    public void ImportAndAnalyzeClip(int clipIndex) => ImportAndAnalyzeClipAsync(clipIndex).Forget();
    public void ImportAndAnalyzeAll() => ImportAndAnalyzeAllAsync().Forget();

    // ==================== UPLOAD ====================

    private async UniTaskVoid UploadTrackAsync(int trackIndex)
    {
        // An out-of-range index or a running upload makes this return silently with no status
        // change.
        if (IsUploading || trackIndex < 0 || trackIndex >= generatedTracks.Count) return;

        IsUploading = true;
        try
        {
            await DoUpload(generatedTracks[trackIndex]);
        }
        finally
        {
            // Runs even if DoUpload throws, so the flag cannot stay stuck and block later calls.
            IsUploading = false;
            StatusText = "Idle";
        }
    }

    private async UniTaskVoid UploadAllAsync()
    {
        if (IsUploading) return;
        IsUploading = true;

        try
        {
            // The pending snapshot is taken once; a track whose upload fails keeps uploaded false
            // and is picked up again on the next UploadAll.
            var pending = generatedTracks.Where(t => !t.uploaded).ToList();
            for (int i = 0; i < pending.Count; i++)
            {
                // Counts run over pending tracks only, so with 3 of 5 tracks pending the first
                // message reads "Uploading 1/3".
                StatusText = $"Uploading {i + 1}/{pending.Count}: {pending[i].presetName}...";
                await DoUpload(pending[i]);
            }
        }
        finally
        {
            IsUploading = false;
            StatusText = "Idle";
        }
    }

    // ==================== ANALYZE ====================

    private async UniTaskVoid AnalyzeTrackAsync(int trackIndex)
    {
        if (IsAnalyzing || trackIndex < 0 || trackIndex >= generatedTracks.Count) return;

        IsAnalyzing = true;
        try
        {
            await DoAnalyze(generatedTracks[trackIndex]);
        }
        finally
        {
            IsAnalyzing = false;
            StatusText = "Idle";
        }
    }

    private async UniTaskVoid AnalyzeAllAsync()
    {
        if (IsAnalyzing) return;
        IsAnalyzing = true;

        try
        {
            var pending = generatedTracks.Where(t => !t.analyzed).ToList();
            for (int i = 0; i < pending.Count; i++)
            {
                // Fraction finished before the current track: with 4 pending, track index 2 gives
                // 0.5. It never reaches 1 inside the loop and returns to 0 in finally.
                Progress = (float)i / pending.Count;
                // DoAnalyze replaces this text with its own "Analyzing: ..." message as soon as it
                // starts.
                StatusText = $"Analyzing {i + 1}/{pending.Count}: {pending[i].presetName}...";
                await DoAnalyze(pending[i]);
            }
        }
        finally
        {
            IsAnalyzing = false;
            StatusText = "Idle";
            Progress = 0f;
        }
    }

    // ==================== IMPORT & ANALYZE ====================

    private async UniTaskVoid ImportAndAnalyzeClipAsync(int clipIndex)
    {
        // Refused while either flag is set; a null slot in importClips is also skipped without any
        // message.
        if (IsBusy || clipIndex < 0 || clipIndex >= importClips.Count) return;

        var clip = importClips[clipIndex];
        if (clip == null) return;

        // Import counts as analysis work, so it blocks other analyze and import calls while it
        // runs.
        IsAnalyzing = true;

        try
        {
            await DoImportAndAnalyze(clip);
        }
        finally
        {
            IsAnalyzing = false;
            StatusText = "Idle";
            Progress = 0f;
        }
    }

    private async UniTaskVoid ImportAndAnalyzeAllAsync()
    {
        if (IsBusy) return;
        IsAnalyzing = true;

        try
        {
            // Null slots are dropped before counting, so counters and Progress reflect only real
            // clips.
            var clips = importClips.Where(c => c != null).ToList();
            for (int i = 0; i < clips.Count; i++)
            {
                Progress = (float)i / clips.Count;
                StatusText = $"Importing {i + 1}/{clips.Count}: {clips[i].name}...";
                await DoImportAndAnalyze(clips[i]);
            }
        }
        finally
        {
            IsAnalyzing = false;
            StatusText = "Idle";
            Progress = 0f;
        }
    }

    private async UniTask DoImportAndAnalyze(AudioClip clip)
    {
        var clipName = clip.name;
        var currentGame = !string.IsNullOrEmpty(AIGameDefinition.CurrentGameId)
            ? AIGameDefinition.CurrentGameId
            : gameId;
        var safeName = FileUtils.FileFriendlyName(clipName);
        // The path always ends in .wav, which DoAnalyze maps to the audio/wav MIME type.
        var assetPath = $"{currentGame}/Audio/{BgMusicPrefix}{safeName}.wav";

        StatusText = $"Importing: {clipName}...";
        Debug.Log($"[BgMusic] Importing clip: {clipName}");

        // 1. Encode AudioClip to WAV bytes
        var wavBytes = WavUtility.FromAudioClip(clip);
        // A failed encode returns before anything is written or tracked, and the batch loop moves
        // on to the next clip.
        if (wavBytes == null || wavBytes.Length == 0)
        {
            Debug.LogWarning($"[BgMusic] Failed to encode AudioClip to WAV: {clipName}");
            return;
        }

        // 2. Write to local cache
        var localPath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
        // The cache path mirrors the asset path under GenerationCacheRoot, so importing the same
        // clip name again overwrites the earlier files.
        FileUtils.WriteAllBytesWithDirectory(localPath, wavBytes);

        // 3. Create initial metadata with validated=true
        var metadata = AssetMetadataBuilder.BuildBase(
            assetPath,
            clipName,
            "Audio",
            MediaCategory.Music,
            null,
            $"Imported background music — {clipName}",
            "",
            new List<string> { "imported", "background-music" },
            null
        );
        // Both the metadata and the track record take clip.length, in seconds.
        metadata.duration = clip.length;

        var jObj = JObject.FromObject(metadata);
        // The flag is set on the JObject rather than the typed metadata so it ends up in the
        // written sidecar; MergeAnalysisIntoMetadata keeps an existing value.
        jObj["generationIsValidated"] = true;

        // DoUpload and MergeAnalysisIntoMetadata later read this sidecar through
        // track.localJsonPath.
        var localJsonPath = DreamFile.MetadataPath(localPath);
        var jsonBytes = Encoding.UTF8.GetBytes(jObj.ToString(Formatting.Indented));
        FileUtils.WriteAllBytesWithDirectory(localJsonPath, jsonBytes);

        // 4. Track it
        var track = new GeneratedTrack
        {
            presetName = clipName,
            genre = "Unknown",
            assetPath = assetPath,
            localAudioPath = localPath,
            localJsonPath = localJsonPath,
            durationSeconds = clip.length,
            uploaded = false,
            analyzed = false
        };

        // Entries are matched by presetName, which is the clip name, so two clips with the same
        // name share one entry, and the later import replaces the earlier one with both flags
        // reset.
        var idx = generatedTracks.FindIndex(t => t.presetName == clipName);
        if (idx >= 0)
            generatedTracks[idx] = track;
        else
            generatedTracks.Add(track);

        Debug.Log($"[BgMusic] Imported locally: {localPath}, now analyzing...");

        // 5. Immediately analyze before any upload
        await DoAnalyze(track);
    }

    // ==================== CORE METHODS ====================

    private async UniTask DoUpload(GeneratedTrack track)
    {
        // Both the audio file and the sidecar must exist; if either is missing, a warning is
        // logged and uploaded stays false.
        if (!File.Exists(track.localAudioPath))
        {
            Debug.LogWarning($"[BgMusic] Audio not found: {track.localAudioPath}");
            return;
        }

        if (!File.Exists(track.localJsonPath))
        {
            Debug.LogWarning($"[BgMusic] JSON not found: {track.localJsonPath}");
            return;
        }

        var audioData = File.ReadAllBytes(track.localAudioPath);
        var jsonText = File.ReadAllText(track.localJsonPath, Encoding.UTF8);
        var metadata = JsonConvert.DeserializeObject<AssetMetadata>(jsonText);

        if (metadata is null)
        {
            Debug.LogWarning($"[BgMusic] Bad metadata: {track.localJsonPath}");
            return;
        }

        var currentGame = !string.IsNullOrEmpty(AIGameDefinition.CurrentGameId)
            ? AIGameDefinition.CurrentGameId
            : gameId;

        // This is empty only when CurrentGameId and the serialized gameId are both empty.
        if (string.IsNullOrEmpty(currentGame))
        {
            Debug.LogWarning("[BgMusic] No gameId available for upload");
            return;
        }

        // The asset path and MIME type are taken from the track and its file extension, replacing
        // whatever the sidecar held.
        metadata.assetPath = track.assetPath;
        metadata.mimeType = FileUtils.GuessMediaType(track.localAudioPath);

        var url = $"games/{BackendNetworkUtils.Escape(currentGame)}/assetUpload";
        var metadataJson = JsonConvert.SerializeObject(metadata);
        var fields = new Dictionary<string, string> { { "metadata", metadataJson } };

        var fileData = new BackendUtils.FileUploadData
        {
            Data = audioData,
            FileName = Path.GetFileName(track.localAudioPath),
            MimeType = metadata.mimeType
        };

        Debug.Log($"[BgMusic] Uploading: {track.assetPath} to game {currentGame}...");

        // Any non-null result counts as success; on null, uploaded stays false, so UploadAll
        // retries the track.
        var result = await BackendUtils.PostMultipartAsync<object>(url, fields, fileData);
        if (result != null)
        {
            track.uploaded = true;
            Debug.Log($"[BgMusic] Upload complete: {track.assetPath}");
        }
        else
        {
            Debug.LogError($"[BgMusic] Upload FAILED: {track.assetPath}");
        }
    }

    private async UniTask DoAnalyze(GeneratedTrack track)
    {
        if (!File.Exists(track.localAudioPath))
        {
            Debug.LogWarning($"[BgMusic] Audio not found for analysis: {track.localAudioPath}");
            return;
        }

        StatusText = $"Analyzing: {track.presetName}...";
        Debug.Log($"[BgMusic] Analyzing: {track.presetName} with {AnalysisModel}");

        var audioData = File.ReadAllBytes(track.localAudioPath);
        // The extension is lowercased without its dot, so "Theme.WAV" gives "wav" and "audio/wav";
        // unknown extensions fall back to audio/mpeg.
        var ext = Path.GetExtension(track.localAudioPath).TrimStart('.').ToLowerInvariant();
        var mimeType = ext switch
        {
            "mp3" => "audio/mpeg",
            "wav" => "audio/wav",
            "ogg" => "audio/ogg",
            "flac" => "audio/flac",
            "m4a" => "audio/mp4",
            _ => "audio/mpeg"
        };

        // A single content entry carries the whole file inline as base64, followed by the prompt
        // text; responseMimeType asks the model for a JSON reply.
        var content = new
        {
            contents = new[]
            {
                new
                {
                    parts = new object[]
                    {
                        new { inlineData = new { mimeType, data = Convert.ToBase64String(audioData) } },
                        new { text = AnalysisPrompt }
                    }
                }
            },
            generationConfig = new { responseMimeType = "application/json" }
        };

        var currentGame = !string.IsNullOrEmpty(AIGameDefinition.CurrentGameId)
            ? AIGameDefinition.CurrentGameId
            : gameId;

        // The payload is wrapped with background-music feature and analysis-task context, plus a
        // label built from the preset name.
        var requestBody = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(
            content,
            FeatureIds.BackgroundMusic,
            TaskType.Analysis,
            $"BgMusicAnalysis_{track.presetName}",
            currentGame,
            null,
            "Gemini:2.5Flash"));

        var url = Singleton<BackendAuthProvider>.Obj.ApiBaseUrl +
                  $"/api/gemini/models/{UnityWebRequest.EscapeURL(AnalysisModel)}:generateContent";

        // The same 120 seconds go to the request as whole seconds and to the outer wait; timedOut
        // reports that the outer wait expired.
        var timeout = TimeSpan.FromSeconds(120);
        var (response, timedOut) = await TaskUtils.WithTimeoutResult<HttpResult>(
            BackendNetworkUtils.HttpPostJsonWithBearer(url, requestBody, (int)timeout.TotalSeconds),
            timeout);

        // On failure, analyzed stays false so AnalyzeAll retries the track; the calling worker's
        // finally block resets the failure text to Idle.
        if (timedOut || !response.Success)
        {
            Debug.LogWarning($"[BgMusic] Analysis failed for {track.presetName}: {(timedOut ? "Timeout" : response.ErrorMessage)}");
            StatusText = $"Analysis failed: {track.presetName}";
            return;
        }

        var analysis = ParseAnalysisResponse(response.Response);
        if (analysis == null)
        {
            Debug.LogWarning($"[BgMusic] Could not parse analysis response for {track.presetName}");
            return;
        }

        MergeAnalysisIntoMetadata(track, analysis);

        // If the reply had no genre, the previous value, such as "Unknown" after import, is kept.
        track.genre = analysis.genre ?? track.genre;
        track.analyzed = true;
        Debug.Log($"[BgMusic] Analysis complete: {track.presetName} → genre={analysis.genre}, mood={analysis.mood}, loopable={analysis.isLoopable}");
    }

    private AudioAnalysisResult ParseAnalysisResponse(string responseBody)
    {
        try
        {
            var root = JObject.Parse(responseBody);
            // Only the first candidate is read. The first part with non-blank text is the only one
            // tried, and if it fails to deserialize the exception is caught and null is returned.
            var partsArray = root.SelectToken("candidates[0].content.parts");
            if (partsArray == null) return null;

            foreach (var part in partsArray)
            {
                var text = part["text"]?.ToString();
                if (string.IsNullOrWhiteSpace(text)) continue;

                text = text.Trim();
                // Removes a markdown fence: "```json\n{...}\n```" loses its first line, then its
                // trailing three backticks, leaving "{...}". Fenced text with no newline is left
                // unchanged.
                if (text.StartsWith("```"))
                    text = text.Split('\n', 2).Length > 1 ? text.Split('\n', 2)[1] : text;
                if (text.EndsWith("```"))
                    text = text[..^3];
                text = text.Trim();

                return JsonConvert.DeserializeObject<AudioAnalysisResult>(text);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[BgMusic] Analysis parse error: {ex.Message}");
        }

        return null;
    }

    private void MergeAnalysisIntoMetadata(GeneratedTrack track, AudioAnalysisResult analysis)
    {
        // With no sidecar nothing is merged, yet DoAnalyze still marks the track analyzed.
        if (!File.Exists(track.localJsonPath)) return;

        var jsonText = File.ReadAllText(track.localJsonPath, Encoding.UTF8);
        var jObj = JObject.Parse(jsonText);

        // Each aiAnalysis_* key is written only when it has a value, except isLoopable, which is
        // always written and is false when the reply omitted it.
        if (!string.IsNullOrEmpty(analysis.genre))
            jObj["aiAnalysis_genre"] = analysis.genre;
        if (!string.IsNullOrEmpty(analysis.assetDescription))
            jObj["aiAnalysis_description"] = analysis.assetDescription;
        if (!string.IsNullOrEmpty(analysis.mood))
            jObj["aiAnalysis_mood"] = analysis.mood;
        if (analysis.keywords != null && analysis.keywords.Count > 0)
            jObj["aiAnalysis_keywords"] = JArray.FromObject(analysis.keywords);
        if (analysis.instruments != null && analysis.instruments.Count > 0)
            jObj["aiAnalysis_instruments"] = JArray.FromObject(analysis.instruments);
        jObj["aiAnalysis_isLoopable"] = analysis.isLoopable;
        if (!string.IsNullOrEmpty(analysis.loopQualityNotes))
            jObj["aiAnalysis_loopNotes"] = analysis.loopQualityNotes;

        // The description and keywords also replace the top-level fields written at import,
        // including the "imported" and "background-music" tags.
        if (!string.IsNullOrEmpty(analysis.assetDescription))
            jObj["assetDescription"] = analysis.assetDescription;
        if (analysis.keywords != null && analysis.keywords.Count > 0)
            jObj["keywords"] = JArray.FromObject(analysis.keywords);
        // The flag is added only when absent, so an existing false value stays false.
        if (jObj["generationIsValidated"] == null)
            jObj["generationIsValidated"] = true;

        var jsonBytes = Encoding.UTF8.GetBytes(jObj.ToString(Formatting.Indented));
        FileUtils.WriteAllBytesWithDirectory(track.localJsonPath, jsonBytes);
    }
}

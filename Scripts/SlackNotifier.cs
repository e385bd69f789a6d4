/*
 * Builds Slack block messages about games and hands them to the backend, which delivers them, so
 * the client never calls Slack directly. Each public method gathers the current player, device,
 * app version and game details, and resolves asset URLs through GamePersistenceClient. It then
 * assembles a list of anonymous block objects, serializes it with Newtonsoft.Json and passes the
 * string to SendToBackend. Creation and failure notices delegate layout to the two private Format
 * methods, while completion and slow-generation notices build their blocks inline. TryGetAssetUrl
 * and ReadLocalGenerationSummary turn errors into null, so a missing log drops only a link or
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using Gameplay;
using Newtonsoft.Json;
using UnityEngine;

public static class SlackNotifier
{
    /// <summary>
    /// Lifetime argument passed with every asset URL request in this class: 60 * 24 * 365 =
    /// 525,600, the same for covers and logs.
    /// </summary>
    private const int AssetTimeToLive = 60 * 24 * 365;

    /// <summary>
    /// Optional arguments left null omit their fields from the message. Log URLs are resolved
    /// first, then the method waits before reading the cost, so a call always takes at least five
    /// seconds.
    /// </summary>
    public static async UniTask SendGameCreatedNotification(AIGameDefinition game, TimeSpan? titleDisplayTime = null, int? creditCost = null)
    {
        // Games without a cover image produce no message at all, since every creation message
        // carries an image or video block built from this path.
        if (!TextUtils.IsSet(game.CoverImagePath)) { return; }
        Player player = PlayerManager.Obj.CurrentPlayer;
        string playerName = player.name;
        string playerEmail = player.email;
        TimeSpan forgeSessionLength = CompanionManager.Obj.ForgeConversationEndTime - CompanionManager.Obj.ForgeConversationStartTime;
        // Measured against DateTime.Now, so it covers everything from GeneratedAt to the moment
        // this notice is built.
        TimeSpan generationTime = DateTime.Now - game.GenerationInfo.GeneratedAt;
        string device = SystemInfo.deviceModel;
        string appVersion = AppVersion.Label;
        string playLink = DeepLinkManager.GetShareUrlForGame(game.GameId);
        // Unlike the log URLs below, an exception here is not caught and ends the notification
        // before anything is sent.
        string coverImageUrl = await GamePersistenceClient.GetAssetUrl(game.CoverImagePath, AssetTimeToLive);
        string coverVideoUrl = TextUtils.IsSet(game.CoverVideoPath) ? await GamePersistenceClient.GetAssetUrl(game.CoverVideoPath, AssetTimeToLive) : null;
        // These go through TryGetAssetUrl, so a log that was never uploaded yields null rather
        // than an exception.
        string forgeConversationUrl = await TryGetAssetUrl($"{game.GameId}/ForgeConversation.txt");
        string generationSummaryUrl = await TryGetAssetUrl($"{game.GameId}/GenerationLog.txt");
        // Extract metadata from GameDefinition
        var prompt = game.Prompt;
        string genre = prompt?.GameFictionGenre.DisplayName();
        // Each level may be null; a missing prompt, inspiration or list counts as 0.
        int pictureCount = prompt?.Inspiration?.InspirationImages?.Count ?? 0;
        int voiceCount = prompt?.Inspiration?.InspirationVoices?.Count ?? 0;
        // Delay to give the generation summary log time to be uploaded
        await UniTask.Delay(5000);
        // Read only after the delay; a null result just leaves the cost field out of the message.
        decimal? generationCostUsd = await TryGetGenerationCostUsd(game.GameId);
        string message = FormatSlackMessage(game.GameId, game.StoryBrief.StoryTitle, playerName, playerEmail, coverImageUrl, coverVideoUrl, forgeConversationUrl, generationSummaryUrl, forgeSessionLength, generationTime, titleDisplayTime, device, appVersion, creditCost, generationCostUsd, playLink, genre, pictureCount, voiceCount);
        await SendToBackend(message);
    }

    /// <summary>
    /// Builds its blocks inline and posts to the completed-games channel rather than going through
    /// a formatter.
    /// </summary>
    public static async UniTask SendGameCompletedNotification(AIGameDefinition game, TimeSpan playDuration)
    {
        // Short sessions are skipped: 2 min 59 s sends nothing, while exactly 3 min 0 s is not
        // below 3 and sends.
        if (playDuration.TotalMinutes < 3) { return; }
        Player player = PlayerManager.Obj.CurrentPlayer;
        // The title is also embedded in the video block, so the "Unknown" fallback keeps both
        // header and title text non-null.
        string gameTitle = game.StoryBrief?.StoryTitle ?? "Unknown";
        string playLink = DeepLinkManager.GetShareUrlForGame(game.GameId);
        string coverImageUrl = await GamePersistenceClient.GetAssetUrl(game.CoverImagePath, AssetTimeToLive);
        string coverVideoUrl = TextUtils.IsSet(game.CoverVideoPath) ? await GamePersistenceClient.GetAssetUrl(game.CoverVideoPath, AssetTimeToLive) : null;

        var blocks = new List<object>();
        // TypeNameHandling.None keeps $type metadata out of the serialized block JSON.
        var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
        blocks.Add(new { type = "header", text = new { type = "plain_text", text = $":trophy: Game Completed: {gameTitle} - {game.GameId}", emoji = true } });
        // A cover video becomes a video block with the cover image as its thumbnail; otherwise a
        // plain image block is used.
        if (coverVideoUrl != null)
            blocks.Add(new { type = "video", title = new { type = "plain_text", text = gameTitle, emoji = true }, title_url = playLink, video_url = coverVideoUrl, thumbnail_url = coverImageUrl, alt_text = "Game Cover Video" });
        else
            blocks.Add(new { type = "image", image_url = coverImageUrl, alt_text = "Game Cover Image" });
        // The mm\:ss format prints only the minutes and seconds components of the span, so 1 h 5
        // min 30 s appears as 05:30.
        blocks.Add(new
        {
            type = "section",
            fields = new[]
            {
                new { type = "mrkdwn", text = $"*Player:* {player.name}" },
                new { type = "mrkdwn", text = $"*Email:* {player.email}" },
                new { type = "mrkdwn", text = $"*Play Duration:* {playDuration:mm\\:ss}" },
                new { type = "mrkdwn", text = $"*Device:* {SystemInfo.deviceModel}" },
                new { type = "mrkdwn", text = $"*Version:* v{AppVersion.Label}" }
            }
        });
        // Slack mrkdwn renders <url|label> as the label linked to the url.
        blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = $"<{playLink}|Play Game>" } });

        // The channel goes at the top level of the payload beside blocks.
        string message = JsonConvert.SerializeObject(new { blocks, channel = "#completed-games" }, jsonSettings);
        await SendToBackend(message);
    }

    /// <summary>
    /// elapsedMinutes appears only in the header as a lower bound, e.g. 15 renders "(15+ min)"; the
    /// warning goes to the failed-games channel.
    /// </summary>
    public static async UniTask SendSlowGenerationWarning(AIGameDefinition game, GamePrompt prompt, int elapsedMinutes, string progressSummary)
    {
        Player player = PlayerManager.Obj.CurrentPlayer;
        // Title falls back from the story brief to the prompt title to "Unknown", so a game with
        // no story brief still gets a title.
        string gameTitle = game.StoryBrief?.StoryTitle ?? prompt?.GameTitle ?? "Unknown";
        string currentPhase = game.DetermineGenerationPhase();

        var blocks = new List<object>();
        var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
        blocks.Add(new { type = "header", text = new { type = "plain_text", text = $":hourglass: Slow Generation ({elapsedMinutes}+ min): {gameTitle} - {game.GameId}", emoji = true } });
        blocks.Add(new
        {
            type = "section",
            fields = new[]
            {
                new { type = "mrkdwn", text = $"*Player:* {player.name}" },
                new { type = "mrkdwn", text = $"*Email:* {player.email}" },
                new { type = "mrkdwn", text = $"*Current Phase:* {currentPhase}" },
                new { type = "mrkdwn", text = $"*Device:* {SystemInfo.deviceModel}" },
                new { type = "mrkdwn", text = $"*Version:* v{AppVersion.Label}" }
            }
        });

        // The progress block is added only when a summary is set; triple backticks render it as a
        // monospace code block.
        if (TextUtils.IsSet(progressSummary))
            blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = $"*Generation Progress:*\n```{progressSummary}```" } });

        string message = JsonConvert.SerializeObject(new { blocks, channel = "#failed-games" }, jsonSettings);
        await SendToBackend(message);
    }

    /// <summary>
    /// Log URLs come through TryGetAssetUrl and the inline summary from the local file, so a failed
    /// upload still yields a message with the generation details.
    /// </summary>
    public static async UniTask SendGameFailedNotification(AIGameDefinition game, GamePrompt prompt, Exception ex, string phase)
    {
        Player player = PlayerManager.Obj.CurrentPlayer;
        string gameTitle = game.StoryBrief?.StoryTitle ?? prompt?.GameTitle ?? "Unknown";
        TimeSpan forgeSessionLength = CompanionManager.Obj.ForgeConversationEndTime - CompanionManager.Obj.ForgeConversationStartTime;
        TimeSpan generationTime = DateTime.Now - game.GenerationInfo.GeneratedAt;

        // Try to get log URLs from backend (for full details)
        string generationSummaryUrl = await TryGetAssetUrl($"{game.GameId}/GenerationLog.txt");
        // Each lookup returns null on failure, and the formatter then omits the matching link.
        string forgeConversationUrl = await TryGetAssetUrl($"{game.GameId}/ForgeConversation.txt");
        // Always read local generation summary for inline Slack display (works even if upload failed)
        string inlineSummary = ReadLocalGenerationSummary();
        // Build compact error summary from the error log
        string errorSummary = GenerationErrorLog.BuildCompactSummary();

        // prompt may be null, in which case genre and room are null and their fields are omitted.
        string message = FormatFailureSlackMessage(
            game.GameId, gameTitle, player.name, player.email,
            prompt?.GameFictionGenre.DisplayName(),
            prompt?.Room,
            forgeConversationUrl, generationSummaryUrl,
            forgeSessionLength, generationTime,
            ex, phase, inlineSummary, errorSummary);
        await SendToBackend(message);
    }

    /// <summary>
    /// Lays out the creation message: a header, a cover video or image, one fields section and a
    /// links section. Optional fields are skipped when null or unset, so the fields section varies
    /// in length.
    /// </summary>
    private static string FormatSlackMessage(
        string gameId,
        string gameName,
        string playerName,
        string playerEmail,
        string coverImageUrl,
        string coverVideoUrl,
        string forgeConversationUrl,
        string generationSummaryUrl,
        TimeSpan forgeSessionLength,
        TimeSpan generationTime,
        TimeSpan? titleDisplayTime,
        string device,
        string appVersion,
        int? creditCost,
        decimal? generationCostUsd,
        string playLink,
        string genre,
        int pictureCount,
        int voiceCount)
    {
        var blocks = new List<object>();
        var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
        blocks.Add(new { type = "header", text = new { type = "plain_text", text = $"New Game Created: {gameName} - {gameId}" } });
        // Same choice as the completion notice: video with image thumbnail when a cover video URL
        // exists, else image only.
        if (coverVideoUrl != null)
        {
            // Using video instead of image for cover video https://api.slack.com/reference/messaging/blocks#video
            blocks.Add(new { type = "video", title = new { type = "plain_text", text = gameName, emoji = true }, title_url = playLink, video_url = coverVideoUrl, thumbnail_url = coverImageUrl, alt_text = "Game Cover Video" });
        }
        else
        {
            blocks.Add(new { type = "image", image_url = coverImageUrl, alt_text = "Game Cover Image" });
        }
        var fields = new List<object>
        {
            new { type = "mrkdwn", text = $"*Player:* {playerName}" },
            new { type = "mrkdwn", text = $"*Email:* {playerEmail}" },
            new { type = "mrkdwn", text = $"*Forge Session Length:* {forgeSessionLength:mm\\:ss}" },
            new { type = "mrkdwn", text = $"*Game Generation Time:* {generationTime:mm\\:ss}" }
        };
        // Add title display time if tracked
        if (titleDisplayTime.HasValue) 
            fields.Add(new { type = "mrkdwn", text = $"*Title Display Time:* {titleDisplayTime.Value:mm\\:ss}" });
        // Add creative features
        if (TextUtils.IsSet(genre)) fields.Add(new { type = "mrkdwn", text = $"*Genre:* {genre}" });
        // Picture and voice counts are always shown, even when 0.
        fields.Add(new { type = "mrkdwn", text = $"*Pictures:* {pictureCount}" });
        fields.Add(new { type = "mrkdwn", text = $"*Voices:* {voiceCount}" });
        // Add device and version info
        if (TextUtils.IsSet(device)) fields.Add(new { type = "mrkdwn", text = $"*Device:* {device}" });
        if (TextUtils.IsSet(appVersion)) fields.Add(new { type = "mrkdwn", text = $"*Version:* v{appVersion}" });
        // Add credit cost if available
        if (creditCost.HasValue) fields.Add(new { type = "mrkdwn", text = $"*Credits:* {creditCost.Value}" });
        // Add generation cost if available
        if (generationCostUsd.HasValue) fields.Add(new { type = "mrkdwn", text = $"*Generation Cost:* ${generationCostUsd.Value:F2}" });
        // The list is serialized under the property name fields, matching the inline arrays used
        // elsewhere.
        blocks.Add(new { type = "section", fields });
        // All three links are written whether or not each URL was resolved.
        blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = $"<{playLink}|Play Game> | <{forgeConversationUrl}|Forge Conversation> | <{generationSummaryUrl}|Generation Summary>" } });
        // No channel property is set here, unlike the other payloads in this class.
        var payload = new { blocks };
        return JsonConvert.SerializeObject(payload, jsonSettings);
    }
    
    /// <summary>
    /// Blocks appear in a fixed order: header, error section, optional error breakdown, player
    /// fields, optional inline summary, optional links.
    /// </summary>
    private static string FormatFailureSlackMessage(
        string gameId,
        string gameTitle,
        string playerName,
        string playerEmail,
        string genre,
        string room,
        string forgeConversationUrl,
        string generationSummaryUrl,
        TimeSpan forgeSessionLength,
        TimeSpan generationTime,
        Exception ex,
        string phase,
        string inlineSummary,
        string errorSummary)
    {
        var blocks = new List<object>();
        var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
        blocks.Add(new { type = "header", text = new { type = "plain_text", text = $":x: Generation Failed: {gameTitle} - {gameId}", emoji = true } });
        // Long messages are cut to 200 characters plus "...": a 250-character message keeps its
        // first 200 and the ellipsis, while a 200-character one is unchanged.
        string shortMessage = ex.Message.Length > 200 ? ex.Message.Substring(0, 200) + "..." : ex.Message;
        blocks.Add(new
        {
            type = "section",
            fields = new[]
            {
                new { type = "mrkdwn", text = $"*Phase:* {phase}" },
                new { type = "mrkdwn", text = $"*Error:* `{ex.GetType().Name}`" },
                new { type = "mrkdwn", text = $"*Message:* {shortMessage}" }
            }
        });
        // Add compact error breakdown if available
        if (TextUtils.IsSet(errorSummary))
            blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = $"*Generation Errors:*\n```{errorSummary}```" } });
        var fields = new List<object>
        {
            new { type = "mrkdwn", text = $"*Player:* {playerName}" },
            new { type = "mrkdwn", text = $"*Email:* {playerEmail}" },
            new { type = "mrkdwn", text = $"*Forge Session:* {forgeSessionLength:mm\\:ss}" },
            new { type = "mrkdwn", text = $"*Time to Failure:* {generationTime:mm\\:ss}" }
        };
        if (TextUtils.IsSet(genre)) fields.Add(new { type = "mrkdwn", text = $"*Genre:* {genre}" });
        if (TextUtils.IsSet(room)) fields.Add(new { type = "mrkdwn", text = $"*Setting:* {room}" });
        // The version is read from AppVersion.Label directly rather than passed in, and is always
        // shown.
        fields.Add(new { type = "mrkdwn", text = $"*Version:* v{AppVersion.Label}" });
        blocks.Add(new { type = "section", fields });
        // Inline the generation summary directly (works even if log upload failed)
        if (TextUtils.IsSet(inlineSummary))
            blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = $"*Generation Summary:*\n```{inlineSummary}```" } });
        // Add links section
        var links = new List<string>();
        // Only resolved URLs become links; if neither is set, no links section is added.
        if (TextUtils.IsSet(generationSummaryUrl)) links.Add($"<{generationSummaryUrl}|Full Generation Log>");
        if (TextUtils.IsSet(forgeConversationUrl)) links.Add($"<{forgeConversationUrl}|Forge Conversation>");
        if (links.Count > 0)
            blocks.Add(new { type = "section", text = new { type = "mrkdwn", text = string.Join(" | ", links) } });
        var payload = new { blocks, channel = "#failed-games" };
        return JsonConvert.SerializeObject(payload, jsonSettings);
    }

    /// <summary>
    /// Reads the generation summary from the local cache file, starting at the "GAME GENERATION RESULTS" marker line.
    /// Falls back to the tail of the file if the "GAME GENERATION RESULTS" marker isn't found.
    /// </summary>
    private static string ReadLocalGenerationSummary()
    {
        // Any file or string exception returns null, so the failure notice is still sent, just
        // without the inline summary.
        try
        {
            string cacheRoot = PathLocations.GenerationCacheRoot;
            string summaryPath = Path.Combine(cacheRoot, "LastGameGenSummary.txt");
            // No cached summary means null, and the caller then skips the inline block.
            if (!File.Exists(summaryPath)) { return null; }
            string content = File.ReadAllText(summaryPath);
            // Skip past the timing breakdown (ends at "GAME GENERATION RESULTS" marker)
            const string marker = "GAME GENERATION RESULTS";
            // LastIndexOf picks the final marker when the file holds several.
            int markerIdx = content.LastIndexOf(marker);
            if (markerIdx >= 0)
            {
                // Start at the beginning of the marker line
                int lineEnd = content.LastIndexOf('\n', markerIdx);
                // Backing up to the newline before the marker keeps the whole marker line: marker
                // at 120 with newline at 100 starts the result at 101, and no newline starts at 0.
                // After the 2800 cap, 3,000 characters become the first 2,800 plus a newline and
                // "...".
                string result = content.Substring(lineEnd >= 0 ? lineEnd + 1 : 0);
                // Cap at ~2800 chars to stay within Slack section block limits
                if (result.Length > 2800) result = result.Substring(0, 2800) + "\n...";
                return result;
            }
            // Fallback: show the tail of the file
            if (content.Length > 1500)
                return "..." + content.Substring(content.Length - 1500);
            // Without the marker, content of 1,500 characters or fewer returns whole; longer
            // content returns "..." plus its last 1,500 characters.
            return content;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns any exception from the URL request into null so callers can treat an unavailable asset
    /// as a missing link.
    /// </summary>
    private static async UniTask<string> TryGetAssetUrl(string assetPath)
    {
        try
        {
            return await GamePersistenceClient.GetAssetUrl(assetPath, AssetTimeToLive);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null response or an absent generationCostUsd property gives null; exceptions from the
    /// request or from parsing reach the caller.
    /// </summary>
    private static async UniTask<decimal?> TryGetGenerationCostUsd(string gameId)
    {
        // The game ID is escaped before being placed in the request path.
        string json = await BackendUtils.GetAsync<string>($"games/{BackendNetworkUtils.Escape(gameId)}/detail", false);
        if (json == null) { return null; }

        var root = Newtonsoft.Json.Linq.JObject.Parse(json);
        return root.Value<decimal?>("generationCostUsd");
    }
    
    /// <summary>
    /// Every notification ends here: the serialized JSON is posted with a bearer token to the
    /// slack/send-message route under the API base URL.
    /// </summary>
    private static async UniTask SendToBackend(string messageJson)
    {
        string url = $"{BackendAuthProvider.Obj.ApiBaseUrl}/slack/send-message";
        await BackendNetworkUtils.HttpPostJsonWithBearer(url, messageJson);
    }
}

/*
 * Dev commands that drive the Dream Score and level-up flow by hand. Each command asks for a value
 * through a popup where needed, validates it, and either calls a dev method on PlayerManager or,
 * for the level-up trigger, passes fabricated rows straight to LevelUpCelebrationUI. Commands that
 * award or seed score read the player's level before the await and compare it with the returned
 * Player, so the celebration opens only when the level actually rose. Any exception or null result
 * is logged and ends the command early; successes are logged in cyan.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Backend;
using PelnoRo.Models;
using UI.NewUI.LevelUp;
using UnityEngine;

/// <summary>
/// Dream Score / level dev commands, backed by the internal-user dev endpoints.
/// </summary>
[DevCommands]
public class DreamScoreDevCommands
{
    [DevCommand("Trigger Level Up Sequence", "Dream Score")]
    public static async Task TriggerLevelUpSequence()
    {
        // The default is the current level plus one, capped at 100. With no manager or no player
        // the level counts as 1, so the suggestion is 2; at level 100 it is min(101, 100) = 100.
        int suggested = Mathf.Min((Singleton<PlayerManager>.Obj?.CurrentPlayer?.dreamLevel ?? 1) + 1,
                                  100);

        var input = await UIInterface.PopupInput("Play the Level Up sequence ending on which level? (1-100)",
                                                 "Trigger Level Up", null, suggested.ToString());
        // Empty or whitespace input, such as a cancelled popup, ends the command without a
        // warning.
        if (string.IsNullOrWhiteSpace(input.Item1)) return;

        if (!int.TryParse(input.Item1.Trim(), out int requested))
        {
            Debug.LogWarning($"[DreamScore] '{input.Item1}' is not a number");
            return;
        }
        // For example, input 1 becomes 2 and 250 becomes 100, so fakeFrom below stays between 1
        // and 99.
        requested = Mathf.Clamp(requested, 2, 100); // animation shows newLevel >= 2

        int fakeFrom = requested - 1; // recent LEVELs always span exactly two levels
        // The credits for the fabricated span go to Show as its fourth argument, which the award
        // and seed commands leave out.
        int fakeCredits = DreamLevelConfig.CreditsForLevelRange(fakeFrom, requested);
        var breakdown = BuildFakeBreakdown();

        Debug.Log($"<color=cyan>[DreamScore] Trigger Level Up sequence {fakeFrom} -> {requested} " +
                  $"({DreamLevelConfig.TitleForLevel(requested)}) — fake +{fakeCredits} credits, {breakdown.Count} breakdown row(s)</color>");

        // No PlayerManager call is made here; the sequence plays only from the values computed
        // above.
        LevelUpCelebrationUI.Show(fakeFrom, requested, breakdown, fakeCredits);
    }

    // Fabricated rows in the server's entry shape, dev/demo content only. Two games
    // is enough to show the breakdown block's rhythm (summary row → its detail row →
    // next game) without burying the celebration under a wall of text.
    private static List<DreamScoreEntry> BuildFakeBreakdown()
    {
        const string devGameA = "demo-game-a", gameAName = "Sample Game A";
        const string devGameB = "demo-game-b", gameBName = "Sample Game B";
        // Every row shares this one timestamp.
        var now = DateTime.UtcNow;

        // The five rows are grouped by game: three for game A, then two for game B, so the
        // breakdown shows one game's rows before the next.
        return new List<DreamScoreEntry>
        {
            new DreamScoreEntry { category = DreamScoreCategory.Ending,     groupKey = $"ending:{devGameA}:1", gameId = devGameA, gameName = gameAName, points = 120, count = 1, updatedUtc = now, description = "New Ending reached" },
            new DreamScoreEntry { category = DreamScoreCategory.Likes,      groupKey = $"likes:{devGameA}",    gameId = devGameA, gameName = gameAName, points = 35,  count = 7, updatedUtc = now, description = "Likes received" },
            new DreamScoreEntry { category = DreamScoreCategory.Comments,   groupKey = $"comments:{devGameA}", gameId = devGameA, gameName = gameAName, points = 20, count = 2, updatedUtc = now, description = "Comments received" },

            new DreamScoreEntry { category = DreamScoreCategory.Inspired,   groupKey = "inspiration:demo-b", gameId = devGameB, gameName = gameBName, points = 240, count = 1, updatedUtc = now, description = "Inspiration on creation" },
            new DreamScoreEntry { category = DreamScoreCategory.Engagement, groupKey = "players:demo-b",     gameId = devGameB, gameName = gameBName, points = 60,  count = 4, updatedUtc = now, description = "Unique players" },
        };
    }

    [DevCommand("Award Dream Score", "Dream Score")]
    public static async Task AwardDreamScore()
    {
        // The player reference is captured before the prompt and is used for the before-snapshot
        // after it.
        var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
        if (player == null)
        {
            Debug.LogWarning("[DreamScore] No current player");
            return;
        }

        var input = await UIInterface.PopupInput("How much Dream Score to award?", "Award Dream Score", null, "500");
        if (string.IsNullOrWhiteSpace(input.Item1)) return;

        // Non-numbers, zero and negatives are rejected. No upper clamp is applied, and a value
        // beyond the int range fails TryParse.
        if (!int.TryParse(input.Item1.Trim(), out int amount) || amount <= 0)
        {
            Debug.LogWarning($"[DreamScore] '{input.Item1}' is not a positive number");
            return;
        }

        // The snapshot is taken before the await, so the log and the level check compare pre-award
        // values with the returned Player.
        int beforeLevel = player.dreamLevel;
        long beforeScore = player.dreamScore;

        Player result;
        try
        {
            result = await Singleton<PlayerManager>.Obj.AwardDreamScoreDev(amount);
        }
        catch (Exception e)
        {
            // Any exception from the call, including a rejection for a non-internal user, is
            // logged and ends the command.
            Debug.LogError($"[DreamScore] Award failed (are you an internal user?): {e.Message}");
            return;
        }

        if (result == null)
        {
            Debug.LogError("[DreamScore] Award returned null");
            return;
        }

        Debug.Log($"<color=cyan>[DreamScore] +{amount} → score {beforeScore} -> {result.dreamScore}, level {beforeLevel} -> {result.dreamLevel}</color>");

        // The text is placed at the horizontal centre, 60% of the way up the screen. The ?. call
        // skips it when no handler is assigned.
        UIInterface.CreateFloatingText?.Invoke($"+{amount} Dream Score", new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0f, true, 3f);

        // The celebration runs only on a strict rise, for example from level 3 to 5, and uses the
        // returned recentScoreEntries as its breakdown.
        if (result.dreamLevel > beforeLevel)
            LevelUpCelebrationUI.Show(beforeLevel, result.dreamLevel, result.recentScoreEntries);
    }

    [DevCommand("Random Social Award (Toast Test)", "Dream Score")]
    public static async Task RandomSocialAward()
    {
        var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
        if (player == null)
        {
            Debug.LogWarning("[DreamScore] No current player");
            return;
        }

        var prompt = await UIInterface.PopupInput("How many random social events? (1-10)",
                                                  "Random Social Award", null, "3");
        if (string.IsNullOrWhiteSpace(prompt.Item1)) return;

        if (!int.TryParse(prompt.Item1.Trim(), out int count) || count <= 0)
        {
            Debug.LogWarning($"[DreamScore] '{prompt.Item1}' is not a positive number");
            return;
        }
        // Values are already positive at this point, so only the upper cap applies: 25 becomes 10.
        count = Mathf.Clamp(count, 1, 10);

        Player updated;
        try
        {
            updated = await Singleton<PlayerManager>.Obj.AwardRandomSocialDev(count);
        }
        catch (Exception e)
        {
            Debug.LogError($"[DreamScore] Social award failed (no games yet, or not internal?): {e.Message}");
            return;
        }

        if (updated == null)
        {
            Debug.LogError("[DreamScore] Social award returned null");
            return;
        }

        // The updated player is only null-checked; this command shows nothing besides this log.
        Debug.Log($"<color=cyan>[DreamScore] Simulated {count} social event(s). " +
                  $"Watch the bottom-right for the toast. " +
                  $"(Subsequent calls within the cooldown window batch into one aggregated toast.)</color>");
    }

    [DevCommand("Seed Point Sources", "Dream Score")]
    public static async Task SeedPointSources()
    {
        var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
        if (player == null)
        {
            Debug.LogWarning("[DreamScore] No current player");
            return;
        }

        // Only the level is captured, because the log below reports the seeded totals rather than
        // a delta.
        int beforeLevel = player.dreamLevel;

        Player updated;
        try
        {
            updated = await Singleton<PlayerManager>.Obj.SeedPointSourcesDev();
        }
        catch (Exception e)
        {
            Debug.LogError($"[DreamScore] Seed failed (are you an internal user?): {e.Message}");
            return;
        }

        if (updated == null)
        {
            Debug.LogError("[DreamScore] Seed returned null");
            return;
        }

        // A null entries list is reported as 0 rows.
        Debug.Log($"<color=cyan>[DreamScore] Seeded {updated.recentScoreEntries?.Count ?? 0} point-source rows → " +
                  $"score {updated.dreamScore}, level {updated.dreamLevel}. Open Profile to view.</color>");

        UIInterface.CreateFloatingText?.Invoke("Seeded point sources",
                                               new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0f, true, 3f);

        if (updated.dreamLevel > beforeLevel)
            UI.NewUI.LevelUp.LevelUpCelebrationUI.Show(beforeLevel, updated.dreamLevel, updated.recentScoreEntries);
    }
}

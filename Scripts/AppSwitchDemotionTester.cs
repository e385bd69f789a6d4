/*
 * Drives Play Mode checks of the switchboard's demotion behaviour from the component's context
 * menu entries. Each menu item first checks that the game is in Play Mode and that
 * AISwitchboard.Obj exists, then starts a fire-and-forget UniTask routine. The normal-timeout
 * routine runs one image-to-mesh generation and counts the demotion log entries added around it.
 * The quorum and vote-window routines read the current quorum and window, post a temporary config
 * to the backend, send votes to switchboard/demote, read switchboard/votes, and then post the
 * original values back. Results go to the Unity console through Log, and the normal-timeout
 * routine also stores them in the serialized fields below.
 */
using System;
using System.Diagnostics;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Runtime test component for validating the switchboard's app-switch detection
/// and demotion mechanism. Attach to a GameObject in a scene (Play Mode).
///
/// Usage: Select the GameObject, right-click the component header → Context Menu items.
/// </summary>
public class AppSwitchDemotionTester : MonoBehaviour
{
    /// <summary>
    /// Sent as the category of every demotion vote and matched against vote entries; the
    /// normal-timeout routine only prints it, since its generation always goes through the mesh
    /// generator.
    /// </summary>
    [Header("Test Config")]
    [Tooltip("Category to test with (must exist in switchboard config)")]
    public string testCategory = "ObjectMesh";

    /// <summary>
    /// Together with testCategory, this forms the key that votes are posted under and that
    /// CheckVoteCount searches for.
    /// </summary>
    [Tooltip("Provider to test demotion voting against")]
    public string testProvider = "Fal:Trellis";

    [Tooltip("Drag a real image here for mesh tests. Falls back to a gray dummy if unassigned.")]
    public Texture2D testImage;

    /// <summary>
    /// Only RunNormalTimeoutTest writes these fields; the quorum routines report only through the
    /// console.
    /// </summary>
    [Header("Last Test Results (read-only)")]
    [SerializeField] private int lastDemotionCount;
    /// <summary>
    /// The normal-timeout run simulates no app-switch, so it always stores 0 here.
    /// </summary>
    [SerializeField] private int lastAppSwitchDemotionCount;
    [SerializeField] private bool lastTestHadDemotion;
    [SerializeField] private string lastTestSummary;

    // ─── Context Menu Items ──────────────────────────────────────

    [ContextMenu("2. Test Normal Timeout (No App-Switch)")]
    private void TestNormalTimeout()
    {
        // The check runs before any async work starts, so a call outside Play Mode or without a
        // switchboard only logs an error; Forget discards the returned task.
        if (!ValidateSwitchboard()) return;
        RunNormalTimeoutTest().Forget();
    }

    private async UniTaskVoid RunNormalTimeoutTest()
    {
        Log("═══ Normal Timeout Test (No App-Switch) ═══");
        Log("This test runs a normal generation without simulating app-switch.");
        Log("If a timeout occurs, it SHOULD trigger a demotion report.");

        // Only the usage log is cleared. The demotion log keeps its earlier events, which is why
        // its count is taken before the run and subtracted afterwards.
        AISwitchboard.ResetUsageLog();
        var demotionsBefore = AISwitchboard.GetDemotionLog().Count;

        Log($"Starting {testCategory} generation through switchboard...");
        var sw = Stopwatch.StartNew();

        try
        {
            // The last three strings label this run and give the path of its .glb output.
            var result = await AISwitchboard.Obj.ObjectMeshGenerator.ImageToGameObject(
                GetTestImage().ToImageData(), LogProgress, default, "NormalTimeoutTest",
                "timeout-test", "NormalTimeoutTest/Object/timeout-test.glb");
            sw.Stop();

            // A null result and a result with Success false both take the yellow branch.
            if (result?.Success == true)
                Log($"<color=green>Generation succeeded</color> in {sw.Elapsed.TotalSeconds:F1}s");
            else
                Log($"<color=yellow>Generation failed/null</color> in {sw.Elapsed.TotalSeconds:F1}s");
        }
        catch (Exception ex)
        {
            sw.Stop();
            Log($"<color=red>Generation failed:</color> {ex.GetType().Name}: {ex.Message}");
        }

        var demotionsAfter = AISwitchboard.GetDemotionLog().Count;
        // The result is the number of events added during this run, for example 5 after minus 4
        // before gives 1.
        var newDemotions = demotionsAfter - demotionsBefore;

        lastDemotionCount = newDemotions;
        lastAppSwitchDemotionCount = 0;
        lastTestHadDemotion = newDemotions > 0;

        // ShowDemotionLog prints every recorded event, including those from before this run.
        Log($"Results: {newDemotions} demotion events (all should be normal, none app-switch)");
        ShowDemotionLog();
    }

    [ContextMenu("3. Show Demotion + Error Logs")]
    private void ShowLogs()
    {
        ShowDemotionLog();
        ShowErrorLog();
        ShowUsageLog();
    }

    private void ShowDemotionLog()
    {
        var demotions = AISwitchboard.GetDemotionLog();
        if (demotions.Count == 0)
        {
            Log("No demotion events recorded.");
            return;
        }

        Log($"═══ Demotion Log ({demotions.Count} events) ═══");
        foreach (var d in demotions)
        {
            // App-switch events are tagged as not demoted, and the arrow to a replacement appears
            // only when ReplacedBy is set.
            var appSwitch = d.WasAppSwitch ? " [APP-SWITCH — not demoted]" : "";
            var replacement = d.ReplacedBy != null ? $" → {d.ReplacedBy}" : "";
            // The timeout is printed in minutes and the measured run time in seconds.
            Log($"  {d.Timestamp:HH:mm:ss} {d.Category}/{d.Provider}: {d.TimeoutMinutes:F1}min timeout, ran {d.ActualElapsedSeconds:F1}s{replacement}{appSwitch}");
        }
    }

    private void ShowErrorLog()
    {
        // Prints only a pointer to the console; no error entries are read here.
        Log("═══ Error Log ═══ (check Unity console for [GenerationErrorLog] entries)");
    }

    private void ShowUsageLog()
    {
        var records = AISwitchboard.GetUsageLog();
        if (records.Count == 0)
        {
            Log("No usage records.");
            return;
        }

        Log($"═══ Usage Log ({records.Count} records) ═══");
        foreach (var r in records)
        {
            var fallback = r.WasFallback ? $" (fallback from {r.PrimaryProvider})" : "";
            // Milliseconds become seconds with one decimal, for example 2500 ms prints as 2.5s.
            Log($"  {r.Category}/{r.Provider}: {r.WinningElapsedMs / 1000f:F1}s{fallback}");
        }
    }

    // ─── Quorum Test Actions ──────────────────────────────────────

    [ContextMenu("4. Test Quorum=1 (Instant Demotion)")]
    private void TestQuorum1()
    {
        if (!ValidateSwitchboard()) return;
        RunQuorumConfigTest(quorum: 1, voteWindowMinutes: 5.0).Forget();
    }

    [ContextMenu("5. Test Quorum=3 (Same User Can't Trigger)")]
    private void TestQuorum3()
    {
        if (!ValidateSwitchboard()) return;
        RunQuorumConfigTest(quorum: 3, voteWindowMinutes: 5.0).Forget();
    }

    [ContextMenu("6. Test Vote Window Expiry")]
    private void TestVoteWindowExpiry()
    {
        if (!ValidateSwitchboard()) return;
        RunVoteWindowExpiryTest().Forget();
    }

    private async UniTaskVoid RunQuorumConfigTest(int quorum, double voteWindowMinutes)
    {
        Log($"═══ Quorum Config Test (quorum={quorum}, window={voteWindowMinutes}min) ═══");

        // The original values are read from the local config before any change, so the restore
        // step at the end can post them back.
        var config = AISwitchboard.Obj.Config;
        var originalQuorum = config.DemotionQuorum;
        var originalWindow = config.DemotionVoteWindowMinutes;

        Log($"Current config: quorum={originalQuorum}, window={originalWindow}min");
        Log($"Changing to: quorum={quorum}, window={voteWindowMinutes}min");

        // If the GET or the POST fails, the routine returns before any vote is sent, so there is
        // nothing to restore.
        if (!await TrySetQuorumConfig(quorum, voteWindowMinutes))
        {
            Log("<color=red>Failed to update switchboard config — aborting test</color>");
            return;
        }

        // Pauses for 2 seconds before the local config is read back and logged.
        await UniTask.Delay(2000);

        Log($"Config after update: quorum={AISwitchboard.Obj.Config.DemotionQuorum}, window={AISwitchboard.Obj.Config.DemotionVoteWindowMinutes}min");
        Log("Sending 3 demotion votes from same user...");

        // Sends three votes about 500 ms apart; a failed or null vote is logged and the loop goes
        // on to the next one.
        for (var i = 1; i <= 3; i++)
        {
            try
            {
                var response = await BackendUtils.PostAsync<QuorumResponse>("switchboard/demote",
                    new { category = testCategory, provider = testProvider });
                if (response != null)
                {
                    var color = response.demoted ? "green" : "yellow";
                    Log($"  Vote {i}/3: <color={color}>demoted={response.demoted}</color>, votes={response.votes}, quorum={response.quorum}");
                }
                else
                {
                    Log($"  Vote {i}/3: <color=red>null response</color>");
                }
            }
            catch (Exception ex)
            {
                Log($"  Vote {i}/3: <color=red>ERROR: {ex.Message}</color>");
            }

            if (i < 3)
                await UniTask.Delay(500);
        }

        // The expected outcome is only printed for comparison with the vote lines above; nothing
        // here checks it.
        if (quorum == 1)
        {
            Log("<color=cyan>Expected: Vote 1 should show demoted=true (quorum=1 = instant demotion)</color>");
            Log("<color=cyan>Votes 2-3 should also show demoted=true (idempotent) or start a new window</color>");
        }
        else
        {
            Log("<color=cyan>Expected: All 3 votes should show demoted=false (same user can't inflate past 1)</color>");
            Log("<color=cyan>votes should stay at 1/3 because it's the same JWT sub claim</color>");
        }

        Log($"Restoring original config: quorum={originalQuorum}, window={originalWindow}min");
        // The result of the restore is not checked, so a failed restore shows up only as the error
        // logged inside TrySetQuorumConfig.
        await TrySetQuorumConfig(originalQuorum, originalWindow);
        await UniTask.Delay(1000);
        Log("Config restored.");
    }

    private async UniTaskVoid RunVoteWindowExpiryTest()
    {
        Log("═══ Vote Window Expiry Test ═══");

        var config = AISwitchboard.Obj.Config;
        var originalQuorum = config.DemotionQuorum;
        var originalWindow = config.DemotionVoteWindowMinutes;

        // 0.2 minutes is 12 seconds, and the 14-second wait below leaves a 2-second margin after
        // the window closes.
        const double shortWindowMinutes = 0.2;
        Log($"Setting quorum=2, window={shortWindowMinutes}min ({shortWindowMinutes * 60:F0}s) — vote window expires in {shortWindowMinutes * 60:F0}s");

        // A quorum of 2 keeps the single vote below from demoting the provider, so the vote count
        // can be watched while the window expires.
        if (!await TrySetQuorumConfig(2, shortWindowMinutes))
        {
            Log("<color=red>Failed to update switchboard config — aborting test</color>");
            return;
        }

        await UniTask.Delay(2000);

        Log("Step 1: Sending vote...");
        try
        {
            var r1 = await BackendUtils.PostAsync<QuorumResponse>("switchboard/demote",
                new { category = testCategory, provider = testProvider });
            Log($"  Vote result: demoted={r1?.demoted}, votes={r1?.votes}, quorum={r1?.quorum}");
        }
        catch (Exception ex)
        {
            Log($"  <color=red>ERROR: {ex.Message}</color>");
        }

        await CheckVoteCount("After vote — expect 1");

        Log("Waiting 14s for the 12s vote window to expire...");
        await UniTask.Delay(14000);

        await CheckVoteCount("After expiry — expect 0");

        Log("Step 3: Sending vote again (new window)...");
        try
        {
            var r2 = await BackendUtils.PostAsync<QuorumResponse>("switchboard/demote",
                new { category = testCategory, provider = testProvider });
            Log($"  Vote result: demoted={r2?.demoted}, votes={r2?.votes}, quorum={r2?.quorum}");
            // A count of 1 means the earlier vote expired and a new window started; a null
            // response also counts as a failure.
            if (r2 != null && r2.votes == 1)
                Log("<color=green>✓ Window expired correctly — vote count reset to 1</color>");
            else
                Log($"<color=red>✗ Expected votes=1 (fresh window) but got votes={r2?.votes}</color>");
        }
        catch (Exception ex)
        {
            Log($"  <color=red>ERROR: {ex.Message}</color>");
        }

        await CheckVoteCount("After re-vote — expect 1");

        Log($"Restoring original config: quorum={originalQuorum}, window={originalWindow}min");
        await TrySetQuorumConfig(originalQuorum, originalWindow);
        await UniTask.Delay(1000);
        Log("Config restored.");
    }

    /// <summary>
    /// Reads every active vote entry and reports the count of the first one that matches
    /// testCategory and testProvider. A missing list or no matching entry reports 0, and request
    /// errors are logged rather than thrown.
    /// </summary>
    private async UniTask CheckVoteCount(string label)
    {
        try
        {
            var votesResponse = await BackendUtils.GetAsync<VotesResponse>("switchboard/votes");
            var count = 0;
            if (votesResponse?.votes != null)
            {
                foreach (var v in votesResponse.votes)
                {
                    if (v.Category == testCategory && v.Provider == testProvider)
                    {
                        count = v.Votes;
                        break;
                    }
                }
            }
            Log($"  📊 Votes check [{label}]: <color=cyan>{count}</color>");
        }
        catch (Exception ex)
        {
            Log($"  📊 Votes check [{label}]: <color=red>ERROR: {ex.Message}</color>");
        }
    }

    /// <summary>
    /// Fetches the whole config from the backend, overwrites only the quorum and window, and posts
    /// the whole object back, so the other fields keep their server values. Returns false on a null
    /// GET or any exception; true means only that the POST did not throw, since its response is
    /// ignored.
    /// </summary>
    private async UniTask<bool> TrySetQuorumConfig(int quorum, double voteWindowMinutes)
    {
        try
        {
            var current = await BackendUtils.GetAsync<SwitchboardConfig>("switchboard");
            if (current == null) { Log("<color=red>Failed to GET switchboard config</color>"); return false; }

            var updated = current;
            updated.DemotionQuorum = quorum;
            updated.DemotionVoteWindowMinutes = voteWindowMinutes;

            await BackendUtils.PostAsync<object>("switchboard", updated);
            return true;
        }
        catch (Exception ex)
        {
            Log($"<color=red>Failed to update config: {ex.Message}</color>");
            return false;
        }
    }

    /// <summary>
    /// Field names match those read from the switchboard/demote reply: demoted, votes and quorum.
    /// </summary>
    private class QuorumResponse
    {
        public bool demoted;
        public int votes;
        public int quorum;
    }

    /// <summary>
    /// Shape of the switchboard/votes reply; only the votes array is read in this class.
    /// </summary>
    [Serializable]
    private class VotesResponse
    {
        public int quorum;
        public double windowMinutes;
        public VoteEntry[] votes;
    }

    [Serializable]
    private class VoteEntry
    {
        public string Category;
        public string Provider;
        public int Votes;
        public double RemainingSeconds;
    }

    // ─── Helpers ─────────────────────────────────────────────────

    private bool ValidateSwitchboard()
    {
        // Play Mode is checked first, so AISwitchboard.Obj is read only while the game is running.
        if (!Application.isPlaying)
        {
            Debug.LogError("[AppSwitchTester] Must be in Play Mode");
            return false;
        }

        if (AISwitchboard.Obj == null)
        {
            Debug.LogError("[AppSwitchTester] AISwitchboard.Obj is null — is the switchboard initialized?");
            return false;
        }

        return true;
    }

    private static void Log(string msg)
    {
        Debug.Log($"<color=#00CCFF>[AppSwitchTester]</color> {msg}");
    }

    /// <summary>
    /// Progress is scaled by 100 with no decimals, for example 0.423 prints as 42%.
    /// </summary>
    private static void LogProgress(float progress, string status)
    {
        Debug.Log($"<color=#00CCFF>[AppSwitchTester]</color>   {progress * 100:F0}% — {status}");
    }

    private Texture2D GetTestImage()
    {
        // An assigned texture is reused; otherwise each call builds a new gray texture.
        if (testImage != null) return testImage;
        return CreateDummyTexture();
    }

    private static Texture2D CreateDummyTexture()
    {
        // The 256×256 RGBA32 texture has no mipmaps, every pixel is opaque gray 128, and Apply
        // pushes the pixels to the GPU copy before the texture is returned.
        var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        var pixels = new Color32[256 * 256];
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(128, 128, 128, 255);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}

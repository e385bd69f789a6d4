using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Backend
{
    /// <summary>
    /// Game generation on the server: starts a job from the companion conversation, then polls it and
    /// reports progress, assets, completion and failure. Used only for signed-in players with credits
    /// when the server offers it; otherwise games are generated on this device.
    /// </summary>
    public static class BackendGenerationClient
    {
        private const float PollSeconds = 3f;

        public static event Action<string, string, GamePrompt> OnGenerationStarted;
        public static event Action<string, float, string, string> OnProgressUpdated;
        public static event Action<string, string, string, string> OnAssetReady;
        public static event Action<string, string> OnGenerationCompleted;
        public static event Action<string, string> OnGenerationFailed;

        /// <summary>Whether the server said it can generate games (asked at sign-in and when a start is checked).</summary>
        public static bool ServerGenerationAvailable { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AskAtSignIn() => BasicBackendAuthConnection.LoginSuccessful += () => GetStartBlockReason().Forget();

        private static readonly HashSet<string> polling = new HashSet<string>();

        public static bool UseBackendGeneration =>
            GameConfig.Obj != null && GameConfig.Obj.UseBackendGeneration && ServerGenerationAvailable &&
            PlayerManager.Obj?.CurrentPlayer is { availableCredits: > 0 };

        private class StartCheck { public bool available; public string reason; }
        private class StartResponse { public string jobId; public string gameId; public string error; }
        private class AssetEvent { public string step; public string message; public string path; }
        private class JobStatus
        {
            public string jobId; public string gameId; public string status; public float percent;
            public string step; public string message; public string error;
            public List<AssetEvent> assets = new List<AssetEvent>();
        }
        private class ActiveJob { public string jobId; public string gameId; public GamePrompt prompt; }

        /// <summary>
        /// Asks the server whether it can start a generation now; null when it can, else the reason. When the server
        /// does not take games now (it has no generation or its queue is full) the answer is null too: the game is
        /// then generated on this device.
        /// </summary>
        public static async UniTask<string> GetStartBlockReason()
        {
            var check = await BackendUtils.GetAsync<StartCheck>("generation/start-check", silent404: true);
            ServerGenerationAvailable = check?.available == true;
            if (check == null) return "the game server is not reachable";
            if (!check.available) Debug.Log($"[BackendGeneration] Generating on this device: {check.reason}");
            return check.available ? check.reason : null;
        }

        /// <summary>Starts a generation job; returns null when it started, else why it did not.</summary>
        public static async UniTask<string> StartRemoteGeneration(GamePrompt prompt, string conversationScript, double conversationSeconds)
        {
            var (ok, data) = await BackendUtils.PostWithResultAsync<StartResponse>("generation/start",
                new { prompt, conversationScript, conversationSeconds,
                      selections = prompt.BuildSelections().ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString()) });
            if (!ok || data == null) return "the server could not start the generation";
            if (!string.IsNullOrEmpty(data.error) || string.IsNullOrEmpty(data.jobId)) return data.error ?? "the server returned no job";
            OnGenerationStarted?.Invoke(data.jobId, data.gameId, prompt);
            Poll(data.jobId).Forget();
            return null;
        }

        public static async UniTask<bool> CancelGeneration(string jobId)
        {
            var (ok, _) = await BackendUtils.PostWithResultAsync<object>($"generation/{jobId}/cancel");
            if (ok) polling.Remove(jobId);
            return ok;
        }

        /// <summary>Picks up jobs that were running when the app last closed.</summary>
        public static async UniTask CheckAndResumeActiveGeneration()
        {
            var jobs = await BackendUtils.GetAsync<List<ActiveJob>>("generation/active", silent404: true);
            foreach (var job in jobs ?? new List<ActiveJob>())
            {
                if (string.IsNullOrEmpty(job.jobId) || polling.Contains(job.jobId)) continue;
                OnGenerationStarted?.Invoke(job.jobId, job.gameId, job.prompt);
                Poll(job.jobId).Forget();
            }
        }

        private static async UniTaskVoid Poll(string jobId)
        {
            if (!polling.Add(jobId)) return;
            var seenAssets = new HashSet<string>();
            try
            {
                while (polling.Contains(jobId))
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(PollSeconds), ignoreTimeScale: true);
                    if (!polling.Contains(jobId)) return;
                    var status = await BackendUtils.GetAsync<JobStatus>($"generation/{jobId}/status");
                    if (status == null) continue;
                    foreach (var a in status.assets ?? new List<AssetEvent>())
                        if (a.path != null && seenAssets.Add(a.path)) OnAssetReady?.Invoke(jobId, a.step, a.message, a.path);
                    switch (status.status)
                    {
                        case "completed":
                            OnGenerationCompleted?.Invoke(jobId, status.gameId);
                            return;
                        case "failed":
                        case "cancelled":
                            OnGenerationFailed?.Invoke(jobId, status.error ?? status.status);
                            return;
                        default:
                            OnProgressUpdated?.Invoke(jobId, status.percent, status.step, status.message);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[BackendGeneration] Polling {jobId} stopped: {e.Message}");
                OnGenerationFailed?.Invoke(jobId, e.Message);
            }
            finally { polling.Remove(jobId); }
        }
    }
}

/*
 * Runs a scripted fake generation through GenerationTracker so the queue panel's reactions can be
 * watched without a backend job. One TrackedGeneration object is created, put into the tracker's
 * active list and then changed in place. Each change is followed by a Fire call, so the panel's
 * handlers read the new state from that same object. Assets are stored in the generation's
 * Textures or Paths dictionaries before FireAssetReady is raised, because the panel reads those
 * dictionaries when it handles the event. The run ends by setting IsComplete and firing both an
 * update and a game-ready event.
 */
using System;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace UI.NewUI.GenerationQueue
{
    /// <summary>
    /// Dev command that walks a fake generation through the queue panel:
    /// progress steps, a cover image, a cover video and finally completion.
    /// </summary>
    [DevCommands]
    internal static class GenerationQueueDevCommands
    {
        [DevCommand("Simulate Generation", "Generation Queue")]
        private static void SimulateGeneration()
        {
            // Forget lets the async run continue without the dev command waiting on it.
            RunSimulation().Forget();
        }

        private static async UniTaskVoid RunSimulation()
        {
            GenerationTracker.Initialize();
            // The "N" format gives 32 hex digits with no dashes, so the 12-character cut keeps
            // "dev-" plus the first 8 of them.
            var jobId = $"dev-{Guid.NewGuid():N}".Substring(0, 12);
            var gen = new TrackedGeneration
            {
                JobId = jobId,
                GameId = "game-DEV001",
                Title = "Midnight at the Cotton Club",
                Description = "Solve a mobster's poisoning to save an innocent pianist.",
                Characters = "Delilah Monroe, Tommy, Malone",
                Setting = "A smoky Cotton Club back office, 1927 Harlem",
                Objective = "Clear Tommy's name before the detective arrests him.",
                StartedAt = DateTime.UtcNow
            };
            // The generation goes into ActiveGenerations before Open because a freshly opened
            // panel fills its tab bar from that list. If the panel is already open, Open returns
            // at once and the panel's added handler picks the generation up from FireAdded
            // instead.
            GenerationTracker.ActiveGenerations.Add(gen);
            GenerationTracker.FireAdded(gen);
            GenerationQueueUI.Open(gen.JobId);
            Debug.Log("<color=cyan>[GenSim] Started — placeholder video should be playing</color>");

            // Each step waits 1.5 s, then raises Progress by 0.1 and fires an update, so the bar
            // moves in 10% steps.
            for (var pct = 0.1f; pct <= 0.4f; pct += 0.1f)
            {
                await UniTask.Delay(1500);
                gen.Progress = pct;
                gen.Step = "Defs";
                gen.Message = "Generating game definitions...";
                GenerationTracker.FireUpdated(gen);
            }

            await UniTask.Delay(2000);
            gen.Progress = 0.5f;
            gen.Step = "Visuals";
            gen.Message = "Generating visuals...";
            GenerationTracker.FireUpdated(gen);
            Debug.Log("<color=cyan>[GenSim] Goal icon step — video should still be playing (no swap to icon)</color>");

            await UniTask.Delay(3000);
            gen.Progress = 0.75f;
            gen.Step = "Assets";
            gen.Message = "Preparing cover...";
            GenerationTracker.FireUpdated(gen);

            var cover = await LoadTestCoverImage();
            if (cover != null)
            {
                // The texture must be in Textures under this exact key before the event fires. The
                // panel's asset handler looks it up there to swap the placeholder video for the
                // image.
                gen.Textures["CoverImageReady"] = cover;
                GenerationTracker.FireAssetReady(gen, "CoverImageReady", "");
                Debug.Log("<color=cyan>[GenSim] Cover image arrived — video should stop, image shown</color>");
            }

            await UniTask.Delay(2000);
            gen.Progress = 0.85f;
            gen.Step = "Assets";
            gen.Message = "Preparing cover video...";
            GenerationTracker.FireUpdated(gen);

            var videoPath = "game-1A49FF/Cover Video/Shadows_at_the_Cotton_Club.mp4";
            try
            {
                // Any exception from caching is caught below, so the run goes on to completion
                // without the video. A null local path skips the video quietly.
                await DreamFile.EnsureCached(videoPath);
                var localPath = DreamFile.GetLocalPath(videoPath);
                if (localPath != null)
                {
                    gen.Paths["CoverVideoReady"] = localPath;
                    GenerationTracker.FireAssetReady(gen, "CoverVideoReady", "");
                    Debug.Log("<color=cyan>[GenSim] Cover video arrived — play button should appear</color>");
                }
            }
            catch
            {
                Debug.Log("<color=yellow>[GenSim] Cover video not available — skipping</color>");
            }

            await UniTask.Delay(2000);
            // IsComplete is set before FireUpdated so the progress area hides the bar and shows
            // the play button on this update.
            gen.IsComplete = true;
            gen.Progress = 1f;
            gen.Step = "Complete";
            gen.Message = "Game generation complete!";
            GenerationTracker.FireUpdated(gen);
            GenerationTracker.FireGameReady(gen);
            Debug.Log("<color=cyan>[GenSim] Complete — Play button should be visible</color>");
        }

        /// <summary>
        /// Returns the decoded cover image, or a flat 4x4 texture when loading or decoding fails.
        /// </summary>
        private static async UniTask<Texture2D> LoadTestCoverImage()
        {
            try
            {
                var bytes = (await DreamFile.Load("game-1A49FF/Cover Image/Shadows_at_the_Cotton_Club.jpg")).Item1;
                if (bytes != null && bytes.Length != 0)
                {
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to the decoded image.
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(bytes)) return tex;
                    // A texture that failed to decode is destroyed so it does not linger, and the
                    // flat fallback is used instead.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch
            {
                // Fall back to a flat placeholder texture below.
            }

            // 4x4 is 16 pixels, all set to one dark colour. Apply uploads them so the texture can
            // be shown.
            var fallback = new Texture2D(4, 4);
            var pixels = new Color[16];
            for (int i = 0; i < 16; i++)
                pixels[i] = new Color(0.2f, 0.1f, 0.3f);
            fallback.SetPixels(pixels);
            fallback.Apply();
            return fallback;
        }
    }
}

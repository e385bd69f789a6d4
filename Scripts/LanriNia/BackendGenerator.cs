using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using AILib;
using Newtonsoft.Json.Linq;

namespace LanriNia
{
    /// <summary>
    /// Backend game generator. Generates complete game from GamePrompt.
    /// Pure backend logic with progress reporting.
    ///
    /// Timing: See AudioGenerationLogic and CharacterGenerationLogic for detailed strategy docs.
    /// Audio tasks are fire-and-forget and poll the CancellationToken for cancellation.
    /// </summary>
    public static class BackendGenerator
    {
        /// <summary>
        /// Runs every generation stream in parallel and returns once visuals, textures, voice IDs,
        /// audio, cover, goal icon and splat have all settled. Cancellation is checked once the
        /// definition finishes, and the audio and splat tasks poll the token themselves.
        /// </summary>
        public static async Task<AIGameDefinition> GenerateGame(GameGenerationRequest request,
            IProgress<GenerationProgress> progress = null, CancellationToken cancellationToken = default)
        {
            GamePrompt prompt = request.Prompt;
            prompt.ApplyQualityToSwitchboard();

            AIGameDefinition game = AIGameDefinition.CreateNew();
            if (request.GameId != null)
            {
                game.GameId = request.GameId;
            }
            if (request.PlayerName != null)
            {
                game.GenerationInfo.GeneratedBy = request.PlayerName;
            }
            // Becomes the current game before any generator starts, so polling tasks and
            // generators that read the current game see this instance.
            AIGameDefinition.SetCurrentGame(game);
            AssetLibraryProvider.ResetUsedAssets();

            // Linked to the caller's token so a failed definition can stop the started streams.
            CancellationTokenSource generationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = generationCts.Token;

            List<ImageData> roomImages = prompt.Inspiration.InspirationImages
                .Where(x => x.ContainsLocations && x.Image != null)
                .Select(x => x.Image)
                .ToList();

            // Progress tracking
            float gameDefProgress = 0f;
            float visualsProgress = 0f;
            float audioProgress = 0f;
            float coverProgress = 0f;
            float goalIconProgress = 0f;
            float lastOverall = 0f;
            string lastMessage = "";
            string lastStep = "";

            // Weights sum to 1.0, so each stream at 1.0 gives 100%. For example, a finished
            // definition plus half the visuals gives 0.25 + 0.225 = 0.475. A new step or message
            // always goes out, but it is held at the last percent so the bar never drops.
            void ReportOverall(string step, string message, string assetPath = null)
            {
                // Overall progress: GameDef (25%) + Visuals (45%) + Audio (15%) + Cover (13%) + GoalIcon (2%)
                float overall = (gameDefProgress * 0.25f) +
                               (visualsProgress * 0.45f) +
                               (audioProgress * 0.15f) +
                               (coverProgress * 0.13f) +
                               (goalIconProgress * 0.02f);

                // Only send if progress increases or message/step changes (avoid spam)
                if (overall <= lastOverall && message == lastMessage && step == lastStep)
                    return;

                // Never send progress decrease
                if (overall < lastOverall) overall = lastOverall;

                lastOverall = overall;
                lastMessage = message;
                lastStep = step;

                Report(progress, step, overall, message, assetPath);
            }

            ReportOverall("GeneratingGameDefinition", "Creating game world...");

            // GameDef progress via event
            void OnGameDefProgress(string desc, float start, float end)
            {
                // GameDef progress is 0-45% of total (ends at 0.45)
                gameDefProgress = Math.Min(1f, end / 0.45f);
                ReportOverall("GeneratingGameDefinition", $"{desc}...");
            }
            // Unsubscribed in the finally after the definition awaits, so a failed run leaves no
            // handler on the static event.
            GameGenerator.OnGenerationProgressed += OnGameDefProgress;

            // ===== Streaming visual generation =====
            // Each visual gets its own task as soon as VisualOrchestrator dispatches it.
            //
            // OnImageReady subscriber lets us broadcast CharacterImageReady / ObjectImageReady as
            // soon as the rendered image exists; mesh-side readiness is broadcast after the
            // generation await chain resolves.

            // Completion signal — set once the game definition is complete.
            var allVisualsSignal = new TaskCompletionSource<bool>();

            GenerationPipeline pipeline = new GenerationPipeline();
            // A one-element array lets GenerateVisualSafe bump the shared count with Interlocked,
            // which a captured local cannot do across methods.
            int[] completed = { 0 };
            int lastVisualReported = -1;
            int lastDispatched = -1;

            // VisualOrchestrator owns the pump: walls/rooms/entrances/exits fire first (and
            // uncapped), then decorative objects once the final room count is known. The priority
            // + pending-cap policy lives in VisualOrchestrator — edit its constants there.
            void OnDispatchProgress(int dispatched, int active)
            {
                // No Task.WhenAll gate: total visual count isn't known up front. Track each
                // completion as it lands; the bar tops out at 95% until the loop signals drain.
                int localCompleted = completed[0];
                // Skips a repeat report when neither the completion count nor the dispatched total
                // has moved.
                if (localCompleted == lastVisualReported && dispatched == lastDispatched) return;
                // Guards the division below against zero dispatched visuals.
                if (dispatched <= 0) return;

                lastVisualReported = localCompleted;
                lastDispatched = dispatched;
                // Capped at 0.95 because more visuals can still be dispatched. For example, 19 of
                // 20 done would read 0.95 even if more were coming. Only the step after the loop
                // sets 1.0.
                visualsProgress = Math.Min(0.95f, (float)localCompleted / dispatched);
                // Once the definition is done the dispatched total is final, so the message shows
                // an X/Y count instead of an open-ended one.
                string msg = allVisualsSignal.Task.IsCompleted
                    ? $"{localCompleted}/{dispatched} visuals complete"
                    : $"{localCompleted} complete, {active} generating in parallel...";
                ReportOverall("GeneratingVisuals", msg);
            }

            Task visualLoopTask = VisualOrchestrator.RunAsync(
                game, allVisualsSignal.Task,
                element => GenerateVisualSafe(pipeline, prompt, element, roomImages, completed, ReportOverall, cancellationToken),
                OnDispatchProgress, cancellationToken);

            GenerationTimingTracker.StartGeneration();

            Task<AudioGenerationLogic.MusicGenerationResult> themeSongTask = AudioGenerationLogic.GenerateThemeSongWhenReady(game,
                () => cancellationToken.IsCancellationRequested);
            Task<AudioGenerationLogic.MusicGenerationResult> bgMusicTask = AudioGenerationLogic.GenerateBackgroundMusicWhenReady(game,
                () => cancellationToken.IsCancellationRequested);

            // Background writeable room for the player to splat on. Race own LLM call,
            // then generateObject. Pure polling — runs in parallel with the rest of
            // gen like theme/bg music do.
            Task splatTask = SplatGenerationLogic.GenerateBackgroundSplatWhenReady(game,
                () => cancellationToken.IsCancellationRequested);

            // The audio weight is set only after both songs settle. Asset paths are reported
            // afterwards, so each arrives at the same overall percent.
            async Task ReportAudioReady()
            {
                // Await both audio tasks
                await Task.WhenAll(themeSongTask, bgMusicTask);
                audioProgress = 1f;
                ReportOverall("AudioComplete", "Music generated!");

                // Report back result
                AudioGenerationLogic.MusicGenerationResult themeResult = await themeSongTask;
                if (themeResult?.AssetPath != null)
                    ReportOverall("ThemeMusicReady", "Theme music ready!", themeResult.AssetPath);

                AudioGenerationLogic.MusicGenerationResult bgResult = await bgMusicTask;
                if (bgResult?.AssetPath != null)
                    ReportOverall("BackgroundMusicReady", "Background music ready!", bgResult.AssetPath);
            }
            Task audioReportTask = ReportAudioReady();

            // Cover image - polls for CastGenerated instead of awaiting GenerateGameLogic
            Task coverImageTask = GenerateCoverWhenReady(game, cancellationToken);

            async Task ReportCoverReady()
            {
                await coverImageTask;
                coverProgress = 1f;

                // Report cover image AssetPath if generated
                if (game.CoverImagePath != null)
                    ReportOverall("CoverImageReady", "Cover image ready!", game.CoverImagePath);

                // Report cover video AssetPath if generated
                if (game.CoverVideoPath != null)
                    ReportOverall("CoverVideoReady", "Cover video ready!", game.CoverVideoPath);
            }
            Task coverReportTask = ReportCoverReady();

            // Step 1: Generate game definition via GameGenerator with progress
            try
            {
                // This await faults if generation throws. The shared token is then cancelled and
                // the visual signal set, so streams already started wind down.
                await GameGenerator.Obj.GenerateGame(prompt, game);
            }
            catch
            {
                generationCts.Cancel();
                allVisualsSignal.TrySetResult(true);
                throw;
            }
            finally
            {
                GameGenerator.OnGenerationProgressed -= OnGameDefProgress;
            }

            // Game definition complete — tell the visual loop it can exit once the
            // lists drain.
            allVisualsSignal.SetResult(true);

            cancellationToken.ThrowIfCancellationRequested();

            // Set only after the cancellation check, so a cancelled run never reports the
            // definition as complete.
            gameDefProgress = 1f;
            ReportOverall("GameDefinitionComplete", "Game world created!");

            // Goal icon generation (connects to game.GoalIconPath)
            Task goalIconTask = ReportGoalIconReady();

            // A null GoalIconTask still marks the icon complete, reporting whatever GoalIconPath
            // holds.
            async Task ReportGoalIconReady()
            {
                if (game.GoalIconTask != null)
                    await game.GoalIconTask;
                goalIconProgress = 1f;
                ReportOverall("GoalIconComplete", "Goal icon generated!", game.GoalIconPath);
            }

            // Fire off texture generation and VoiceId pre-population now that the game
            // definition is complete; they run concurrently with the visual loop.
            Task textureTask = FireTextureGeneration(game);
            Task voiceIdTask = PreGenerateVoiceIds(game);

            // Wait for the visual loop, textures and VoiceIds.
            await Task.WhenAll(visualLoopTask, textureTask, voiceIdTask);
            visualsProgress = 1f;
            // Runs after every visual task has finished.
            await LanriNia.AlternateStateMeshGenerator.SaveAlternateStateObjects(game);
            ReportOverall("VisualsComplete", "All visuals generated!");

            // Wait for audio, cover, goal icon and splat background if not already done
            await Task.WhenAll(audioReportTask, coverReportTask, goalIconTask, splatTask);

            // Sent directly rather than through ReportOverall, so 100% is reported even where
            // float rounding of the weights falls short.
            Report(progress, "Complete", 1f, "Game generation complete!");

            return game;
        }

        private static async Task GenerateVisualSafe(GenerationPipeline pipeline, GamePrompt prompt, AIElement element,
            List<ImageData> roomImages, int[] completed, Action<string, string, string> reportAsset, CancellationToken ct)
        {
            AIVisualBase visual = element.Visual;

            // Characters use the awaited pipeline's own OnImageReady; object visuals use the
            // object generator's pipeline.
            GenerationPipeline targetPipeline = visual is AIVisualCharacter ? pipeline : LanriNia.ObjectGenerator.Obj.Pipeline;

            void OnVisualImageReady(GenerationImageReadyEvent e)
            {
                // Many visuals share one pipeline, so only events for this visual are forwarded.
                if (e.Request.Visual != visual) return;

                // Character image-readies fire per character, so multi-character games get one
                // ready event per character instead of one whole-cast event.
                string reportType = visual is AIVisualCharacter ? "CharacterImageReady" : "ObjectImageReady";
                reportAsset?.Invoke(reportType, visual.Name, visual.RenderedImagePath);
            }
            targetPipeline.OnImageReady += OnVisualImageReady;

            try
            {
                if (visual is AIVisualCharacter character)
                {
                    await CharacterGenerationLogic.GenerateCharacter(pipeline, prompt, character);
                    reportAsset?.Invoke("CharacterMeshReady", character.Name, character.MeshPath);
                    return;
                }

                if (visual is AIVisualObject obj)
                {
                    CleanedMeshGenerationResult meshResult = await LanriNia.ObjectGenerator.Obj.GenerateSingleObject(prompt, obj, element.Story, roomImages);
                    // A null result marks the object Failed without throwing. Mesh and alt-state
                    // reports are then skipped.
                    obj.GenerationStatus = (meshResult != null) ? VisualGenerationStatus.Completed : VisualGenerationStatus.Failed;

                    if (meshResult != null)
                    {
                        reportAsset?.Invoke("ObjectMeshReady", obj.Name, obj.MeshPath);

                        // Alt-state meshes can be generated after first gen; failures are logged below.
                        try
                        {
                            await AlternateStateMeshGenerator.GenerateAlternateStateMeshes(LanriNia.ObjectGenerator.Obj.Pipeline, prompt, obj, meshResult.FromAssetLibrary);
                        }
                        catch (Exception ex)
                        {
                            CoreServices.Logger?.LogError($"[BackendGenerator] Alt-state meshes for '{obj.Name}' failed: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so one bad visual never faults the visual
                // loop.
                visual.GenerationStatus = VisualGenerationStatus.Failed;
                CoreServices.Logger?.LogError($"[BackendGenerator] Visual '{visual.Name}' failed: {ex.Message}");
            }
            finally
            {
                targetPipeline.OnImageReady -= OnVisualImageReady;
                // Runs on success, failure and every early return, so each dispatched visual is
                // counted exactly once.
                Interlocked.Increment(ref completed[0]);
            }
        }

        private static Task FireTextureGeneration(AIGameDefinition game)
        {
            // Catches only synchronous throws from starting the task. A task that faults later
            // still faults the WhenAll that awaits it.
            try
            {
                return Internal.WallTextureBuilder.Generate(game);
            }
            catch
            {
                return Task.CompletedTask;
            }
        }

        private static async Task PreGenerateVoiceIds(AIGameDefinition game)
        {
            // Failures are logged and swallowed, so missing voice IDs never stop the game being
            // returned.
            try
            {
                List<Task> tasks = new List<Task>();
                // Only voices with IsSet true are requested. The narrator is keyed by the fixed
                // name "Narrator".
                foreach (AIVisualCharacter c in game.Characters)
                {
                    if (c.Voice?.IsSet == true)
                        tasks.Add(c.Voice.GetVoiceIdAsync(c.Name));
                }
                DreamVoice narrator = game.StoryBrief?.Intro?.NarratorVoice;
                if (narrator?.IsSet == true)
                    tasks.Add(narrator.GetVoiceIdAsync("Narrator"));
                if (tasks.Count > 0)
                    await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                CoreServices.Logger?.LogError($"[BackendGenerator] Voice ID pre-generation failed: {ex.Message}");
            }
        }

        /// <summary>Generates cover image once CastGenerated is true.</summary>
        private static async Task GenerateCoverWhenReady(AIGameDefinition game, CancellationToken ct)
        {
            // Wait for CastGenerated
            while (!game.CastGenerated)
            {
                // Delays honour the token, so cancelling faults this task with
                // TaskCanceledException. The fault surfaces when the cover report task is awaited.
                await Task.Delay(100, ct);
            }

            // Wait for StoryBrief.StoryTitle to be filled.
            while (game.StoryBrief?.StoryTitle.IsSet() != true)
            {
                await Task.Delay(100, ct);
            }

            // Now generate - pass cover characters directly
            await CoverImageGenerator.CreateAnimatedCoverImage(game, game.Characters.ToList());
        }

        private static void Report(IProgress<GenerationProgress> progress, string step, float percent, string message, string assetPath = null)
        {
            // Progress is optional. The log line below is still written without it.
            progress?.Report(new GenerationProgress
            {
                Step = step,
                Percent = percent,
                Message = message,
                AssetPath = assetPath
            });
            CoreServices.Logger?.Log($"[BackendGenerator] [{percent:P0}] {step}: {message}");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriNia;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using Utils;
using PelnoRo;

namespace GameLogic.Internal
{
  /// <summary>
  ///   Entry point for generating the per-step cutscene media: description (panels),
  ///   panel images, voice-overs, optional panel sound effects and optional final video.
  ///   Ultra mode runs through <c>UltraCutsceneGenerator</c> instead.
  ///
  ///   <list type="bullet">
  ///     <item><description>
  ///       Images: panel visuals via <see cref="CutsceneImageGenerator.AssignImage"/>.
  ///     </description></item>
  ///     <item><description>
  ///       Voice-overs: per-line spoken audio saved under the per-cutscene asset folder.
  ///     </description></item>
  ///     <item><description>
  ///       Sound effects: panel ambient SFX via
  ///       <see cref="AudioManager.MakeCutsceneSoundEffect"/>.
  ///     </description></item>
  ///     <item><description>
  ///       Video: image-to-video clip (only for VideoModel).
  ///     </description></item>
  ///   </list>
  ///
  ///   <para>
  ///     Idempotency: cached assets on <see cref="CutsceneDescription"/> short-circuit each
  ///     sub-step, so a re-render of an already-rendered cutscene only warms the cache.
  ///   </para>
  ///
  ///   <para>
  ///     In-flight dedup: the first render for a given <c>ctx.Name</c> wins; concurrent calls
  ///     for the same name await it and adopt its artifacts via <see cref="AdoptRenderedData"/>.
  ///   </para>
  /// </summary>
  public static class CutsceneMediaRenderer
  {
    // Coalesce concurrent renders that target the same ctx.Name.
    private static readonly Dictionary<string, Task<CutsceneContext>> inFlightRenders = new();

    public static async UniTask Render(CutsceneContext ctx, AIGameDefinition pristineGame,
                                       MediaGenerationMode? mode = null)
    {
      // Loop rather than a single check: a failed winner publishes null, and its entry is removed
      // in its own finally, so the next pass either finds a newer render to await or falls through
      // and starts one here.
      while (inFlightRenders.TryGetValue(ctx.Name, out Task<CutsceneContext> pending))
      {
        CutsceneContext winner = null;
        // The winner never faults its task (failure sets null), so the empty catch only guards
        // against a faulted or cancelled task; any such outcome is treated like a failed winner
        // and retried.
        try { winner = await pending.AsUniTask(); } catch { }
        if (winner == null) continue;
        // The same ctx can arrive twice; when the winner is this very object its fields are
        // already filled, so nothing is copied.
        if (!ReferenceEquals(winner, ctx)) AdoptRenderedData(ctx, winner);
        return;
      }

      // Continuations run asynchronously so waiters resume after SetResult returns, not inline
      // inside the winner's try/finally before its entry is removed.
      TaskCompletionSource<CutsceneContext> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
      // Registered before the first await, so any later call for the same name sees this render
      // while it is still running.
      inFlightRenders[ctx.Name] = tcs.Task;
      try
      {
        await RenderInternal(ctx, pristineGame, mode);
        tcs.SetResult(ctx);
      }
      catch
      {
        // Failure is published as null, not as an exception, so waiters retry instead of
        // rethrowing the winner's error; the error is still rethrown to this caller.
        tcs.SetResult(null);
        throw;
      }
      finally
      {
        // Removal happens after the result is set; waiters that resume and loop then find either
        // no entry or a newer render.
        inFlightRenders.Remove(ctx.Name);
      }
    }

    // Copy the winner's description and Ultra description onto this (losing) ctx.
    private static void AdoptRenderedData(CutsceneContext ctx, CutsceneContext winner)
    {
      // References are shared, not cloned: both contexts then point at the same description
      // objects.
      ctx.CutsceneDescription      = winner.CutsceneDescription;
      ctx.UltraCutsceneDescription = winner.UltraCutsceneDescription;
    }

    private static async UniTask RenderInternal(CutsceneContext ctx, AIGameDefinition pristineGame,
                                                MediaGenerationMode? mode)
    {
      using IDisposable _ = AiPayloadBuilder.ScopeAsPostGeneration();
      MediaGenerationMode effectiveMode = mode ?? GenerationTierConfig.ActiveCutsceneMediaMode;

      // Ultra has its own pipeline; branch out early.
      if (effectiveMode == MediaGenerationMode.Ultra)
      {
        // Rendering as Ultra invokes OnRendered; warming an already-rendered Ultra cutscene
        // returns without invoking it.
        if (!CutsceneRenderState.IsUltraRendered(ctx))
        {
          await UltraCutsceneGenerator.GenerateUltraCutscene(ctx, pristineGame);
          ctx.OnRendered?.Invoke(ctx);
          return;
        }

        // Already rendered as Ultra: make sure every non-empty clip is cached locally.
        await UniTask.WhenAll(ctx.UltraCutsceneDescription.Clips
          .Where(clip => clip.CachedVideoPath.IsSet())
          .Select(clip => DreamFile.EnsureCached(clip.CachedVideoPath).AsUniTask()));
        // The non-Ultra cache checks below are skipped entirely in Ultra mode.
        return;
      }

      // Already fully rendered — warm the on-disk cache for every asset, then return.
      if (CutsceneRenderState.IsRendered(ctx))
      {
        // Only the cache is warmed here; OnRendered is not raised for a cutscene that was already
        // rendered.
        await UniTask.WhenAll(ctx.CutsceneDescription.AllAssetPaths
          .Select(p => DreamFile.EnsureCached(p).AsUniTask()));
        return;
      }

      // A description kept from an earlier partial render is reused, so a retry only fills the
      // missing assets.
      if (ctx.CutsceneDescription == null)
        ctx.CutsceneDescription = await GenerateDescription(ctx, pristineGame);

      // Image, voice-over and sound-effect work start together; all three read the description
      // assigned just above.
      UniTask imageTask = CutsceneImageGenerator.AssignImage(ctx, pristineGame);
      List<UniTask> voiceOverTasks = AssignVoiceOvers(ctx, pristineGame);
      UniTask sfxTask = AssignSoundEffects(ctx, pristineGame);

      // WhenAll waits for every task; each voice-over task logs its own failure, so one bad line
      // does not fail the whole set.
      UniTask parallelTask = UniTask.WhenAll(voiceOverTasks.Append(imageTask).Append(sfxTask));
      await parallelTask;

      // The video is generated from the cached panel image, so it has to run after the image task
      // has finished.
      if (effectiveMode == MediaGenerationMode.VideoModel)
        await AssignVideo(ctx, pristineGame);

      ctx.OnRendered?.Invoke(ctx);
    }

    // -----------------------------------------------------------------------------------------
    // Panel description.
    //
    // When text generation is available for the category, the LLM is asked for dialog as
    // speech bubbles in comic-book panels; otherwise for plain dialog lines.
    // -----------------------------------------------------------------------------------------

    /// <summary>LLM call that produces the panel-by-panel description on
    /// <see cref="CutsceneContext"/>. Branches its prompt on whether speech bubbles
    /// can be generated.</summary>
    private static async UniTask<CutsceneDescription> GenerateDescription(
      CutsceneContext ctx, AIGameDefinition game)
    {
      // The prompt wording depends on this switch; the parsed result type stays
      // CutsceneDescription either way.
      bool comic = AISwitchboard.Obj.CanCategoryGenerateText(MediaCategory.Text);

      string bubbleGuidance = comic
        ? "- Dialog as speech bubbles showing what characters say in that panel\n"
        : "- Dialog lines for each character in the panel\n";
      string panelHeader = comic
        ? "The panels should flow like a comic book, telling the story visually with dialog integrated into each scene.\n"
        : "The panels should flow sequentially, telling the story with clear narrative progression.\n";

      // Falls back to a generic style when the story brief leaves the style unset.
      string cutsceneStyle = game.StoryBrief.Overview.CutsceneStyle.IsSet()
        ? game.StoryBrief.Overview.CutsceneStyle
        : "cinematic with dramatic compositions";

      string request =
        $"Generate a cutscene in the style of '{cutsceneStyle}' for the following story step:\n" +
        $"Step Name: {ctx.Name}\n" +
        $"Step Description: {ctx.Description}\n\n" +
        $"Create 2-3 panels depicting key moments. Each panel has:\n" +
        $"- A vivid visual description of the scene (characters, setting, action, expressions)\n" +
        bubbleGuidance +
        $"- Sound effects if appropriate, with SoundEffectKeywords as a comma-separated string of 5-15 short search tags for the asset library\n\n" +
        $"Dialog lines should contain only the spoken words, not the character's name or colons. The CharacterName field already identifies who is speaking.\n\n" +
        panelHeader +
        $"Make it dramatic with dynamic compositions and expressive character moments, all in the '{cutsceneStyle}' aesthetic.\n\n" +
        $"Available characters: {string.Join(", ", game.Characters.Select(c => c.Name))}\n" +
        $"Story context: {game.StoryBrief.Overview.FullPlotContext}";

      // The final argument is passed as 1024 to the LLM call together with the log category.
      return await AIManager.Obj.LLM.Get<CutsceneDescription>(
        request, "Cutscene Description Generation", AILogType.Cutscene, (PelnoRo.ImageData[])null, 1024);
    }

    // -----------------------------------------------------------------------------------------
    // Voice-overs. One UniTask per (panel, line) for lines whose CharacterName resolves to
    // an AIVisualCharacter; other lines are skipped silently. Synthesis failures on one
    // line are logged and isolated so the cutscene still renders (just muted).
    // -----------------------------------------------------------------------------------------

    private static List<UniTask> AssignVoiceOvers(CutsceneContext ctx, AIGameDefinition game)
    {
      List<UniTask> tasks = new();
      string stepFolder = "Cutscenes/" + FileUtils.FileFriendlyName(ctx.Name);
      if (ctx.CutsceneDescription.Panels == null) return tasks;

      for (int panelIndex = 0; panelIndex < ctx.CutsceneDescription.Panels.Count; panelIndex++)
      {
        var panel = ctx.CutsceneDescription.Panels[panelIndex];

        // Skip the entire panel if any voice-over is already cached.
        if (panel.CachedVoiceOverPaths?.Any(p => p != null) == true) continue;

        for (int lineIndex = 0; lineIndex < panel.Lines.Count; lineIndex++)
        {
          var line = panel.Lines[lineIndex];
          // Lines whose speaker is not a visual character get no voice-over and produce no task.
          var vElement = game.GetElement(line.CharacterName.GetValue())?.Visual;
          if (vElement is not AIVisualCharacter character) continue;

          // Indices are copied so each closure keeps its own panel and line, not the loop's final
          // values.
          int capturedPanel = panelIndex;
          int capturedLine = lineIndex;

          tasks.Add(UniTask.Create(async () =>
          {
            try
            {
              string voPath = await DreamVoiceExtensions.RecordCutsceneVoice(
                character.Voice, line.Line, character.Name,
                $"panel_{capturedPanel}_line_{capturedLine}_{line.CharacterName}",
                stepFolder);
              // A null path means nothing was recorded; the line stays silent without a warning.
              if (voPath == null) return;

              // Tasks for one panel may finish in any order; sorting keeps the list in a stable
              // order independent of completion timing.
              panel.CachedVoiceOverPaths.Add(voPath);
              panel.CachedVoiceOverPaths.Sort();
            }
            catch (Exception e)
            {
              Debug.LogWarning($"[CutsceneMediaRenderer] Voice-over failed for '{character.Name}' (panel {capturedPanel}, line {capturedLine}) in '{ctx.Name}': {e.Message}. Rendering cutscene without this line's voice.");
            }
          }));
        }
      }

      return tasks;
    }

    // -----------------------------------------------------------------------------------------
    // Ambient sound effects. Uses each panel's SoundEffect, SoundEffectKeywords and
    // SoundEffectDurationSeconds from the description.
    // -----------------------------------------------------------------------------------------

    private static async UniTask AssignSoundEffects(CutsceneContext ctx, AIGameDefinition game)
    {
      string stepFolder = "Cutscenes/" + FileUtils.FileFriendlyName(ctx.Name);
      if (ctx.CutsceneDescription.Panels == null) return;
      for (int panelIndex = 0; panelIndex < ctx.CutsceneDescription.Panels.Count; panelIndex++)
      {
        var panel = ctx.CutsceneDescription.Panels[panelIndex];

        // A sound-effect path that no longer resolves to a local file is regenerated, overwriting
        // the stored path.
        if (DreamFile.GetLocalPath(panel.CachedSoundEffectPath) != null) continue;
        if (!panel.SoundEffect.IsSet()) continue;

        // For example, 0.4 s rounds to 0 and becomes 1, and 45.7 s becomes 30.
        int duration = Mathf.Clamp(Mathf.RoundToInt(panel.SoundEffectDurationSeconds), 1, 30);
        // The panel index keeps file names distinct when two panels share the same effect text.
        string fileName = $"panel_{panelIndex}_{FileUtils.FileFriendlyName(panel.SoundEffect)}";

        // Panels are processed one after another, not in parallel; an exception here ends the loop
        // for the remaining panels.
        panel.CachedSoundEffectPath = await AudioManager.Obj.MakeCutsceneSoundEffect(
          panel.SoundEffect, fileName, stepFolder, ctx.Name,
          panel.SoundEffectKeywords, duration);
      }
    }

    // -----------------------------------------------------------------------------------------
    // Optional final video. Only for the VideoModel mode.
    // -----------------------------------------------------------------------------------------

    private static async UniTask AssignVideo(CutsceneContext ctx, AIGameDefinition game)
    {
      CutsceneDescription cutscene = ctx.CutsceneDescription;
      string fileSafeName = FileUtils.FileFriendlyName(ctx.Name);

      string videoPath = GamePersistenceUtils.BuildAssetPath($"Cutscenes/{fileSafeName}", "video.mp4");
      string imagePath = GamePersistenceUtils.BuildAssetPath($"Cutscenes/{fileSafeName}", "image.jpg");

      // The cached video is checked only after the target paths are built; those paths depend on
      // ctx.Name alone.
      if (DreamFile.GetLocalPath(cutscene.CachedVideoPath) != null) return;

      string cachedImagePath = DreamFile.GetLocalPath(cutscene.CachedImagePath);
      if (cachedImagePath == null)
      {
        Debug.LogWarning($"[CutsceneMediaRenderer] Cannot generate video for '{ctx.Name}' - no image");
        return;
      }

      Texture2D imageTexture = ImageProcessingUtils.LoadTextureFromPath(cachedImagePath);
      if (imageTexture == null)
      {
        Debug.LogError($"[CutsceneMediaRenderer] Failed to load image texture: {cachedImagePath}");
        return;
      }

      string motionPrompt = "the characters are emoting and moving, the scene is animated with dynamic motion";

      AssetMetadata metadata = AssetMetadataBuilder.BuildBase(
        videoPath, ctx.Name, "Cutscene Video", MediaCategory.Cutscene, "Cutscene Video",
        ctx.Description, motionPrompt);
      // The stored image path is the conventional per-cutscene image.jpg, not the cached path that
      // was actually loaded.
      metadata.imagePath = imagePath;
      metadata.duration = 6.0;
      metadata.quality = "720";

      byte[] videoBytes = await AISwitchboard.Obj.VideoGenerator.GenerateVideo(
        imageTexture.ToImageData(), motionPrompt, metadata.assetPath);

      // The texture is released before the result check so neither the empty-result branch nor the
      // success branch keeps it.
      if (imageTexture != null) UnityEngine.Object.Destroy(imageTexture);

      if (videoBytes == null || videoBytes.Length == 0)
      {
        Debug.LogError($"[CutsceneMediaRenderer] Video generation returned null/empty for '{ctx.Name}'");
        return;
      }

      // The cached path is set only after the bytes are saved, so a failed generation leaves no
      // path behind and a later render tries again.
      DreamFile.Save(videoBytes, metadata, false);
      cutscene.CachedVideoPath = videoPath;
      Debug.Log($"<color=lime>[CutsceneMediaRenderer] Video generated for '{ctx.Name}'</color>");
    }
  }
}

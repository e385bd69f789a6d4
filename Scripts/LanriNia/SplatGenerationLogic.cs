/*
 * Polls every 100 ms until the story brief's splat background has a description or the cancel
 * callback returns true, then requests a splat world for it and stores its folder on the game. On
 * failure the game's folder is left as it was and the error is logged.
 */
using System;
using System.Threading.Tasks;
using static TextUtils;
using AILib;
using Backend;
using PelnoRo;
using static PelnoRo.CoreServices;
using static PelnoRo.FileUtils;

namespace LanriNia
{
    public static class SplatGenerationLogic
    {
        //Background Gen
        public static async Task GenerateBackgroundSplatWhenReady(AIGameDefinition game, Func<bool> cancelled)
        {
            using var _ = GenerationTimingTracker.Track("Splat Background", "Assets");

            //Wait for room image to be generated
            while (!(cancelled?.Invoke() ?? false) && !(game.StoryBrief?.SplatBackground?.Description.IsSet() ?? false))
            {
                await Task.Delay(100);
            }

            // Checked again so a cancellation during the wait returns before any generation.
            if (cancelled?.Invoke() ?? false)
                return;


            //By now, we should have the room image set, now generate the splat
            var bg = game.StoryBrief.SplatBackground;
            var result = await AISwitchboard.Obj.SplatsGenerator.GenerateSplat(bg.Description, bg.Keywords);
            if (result.Success)
            {
                game.BackgroundSplatFolder = result.WorldFolder;
                AIDebugLogger.Log($"[Splats] Background world selected: {result.WorldFolder}", AILogType.DebugSimple);
            }
            else
            {
                AIDebugLogger.Log($"[Splats] No background world ({result.Error}) - game will use the plain room.", AILogType.DebugSimple);
            }
        }

    }
}

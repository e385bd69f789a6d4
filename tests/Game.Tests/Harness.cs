using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using LanriNia;
using PelnoRo;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The engine stand-in keeps one player loop and one scene per process, as Unity does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>What the tests share: the player loop, fresh folders, the backend stand-in, sign-in and a generated game.</summary>
    static class Harness
    {
        /// <summary>Runs <paramref name="work"/> on the player loop's main thread, stepping frames of <paramref name="frame"/> game seconds until it ends.</summary>
        internal static T OnLoop<T>(Func<UniTask<T>> work, int seconds = 90, float frame = 1f / 60f)
        {
            var previous = SynchronizationContext.Current;
            try
            {
                PlayerLoopRunner.Step();
                var task = work().AsTask();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    PlayerLoopRunner.Step(1, frame);
                    Thread.Sleep(5);
                }
                Assert.True(task.IsCompleted, "timed out");
                return task.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>Takes the main scene down: the hub connections are closed, so that the backend stand-in stops at once; then speech still
        /// running is cleared while the AudioManager and the companion stand, and its loop given frames to unwind (Clear does nothing without
        /// an AudioManager, and the loop would run on into a later test's frames, calling a companion that is gone).</summary>
        internal static async UniTask TakeDown(IEnumerable<GameObject> roots)
        {
            await ((OpenAIRealTimeClient)AIManager.Obj.GetClientForTesting(LLMClient.OpenAIRealtime)).Disconnect();
            await AILib.Internal.SwitchboardSync.StopAsync();
            await PelnoRo.Shared.NotificationSync.StopAsync();
            SpeechBubbleManagerUI.Obj?.Clear();
            await UniTask.Delay(TimeSpan.FromSeconds(1), DelayType.Realtime);
            foreach (var root in roots) UnityEngine.Object.Destroy(root);
        }

        internal static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Starts the backend stand-in with <paramref name="settings"/> (read at its start), points the game at it and gives the game a fresh data folder.</summary>
        internal static BackendHost StartBackend(params (string name, string value)[] settings)
        {
            foreach (var (name, value) in settings) Environment.SetEnvironmentVariable(name, value);
            BackendHost host;
            try { host = BackendHost.Start(0, TempDir()); }
            finally { foreach (var (name, _) in settings) Environment.SetEnvironmentVariable(name, null); }
            OutsideHosts.BackendUrl = host.BaseUrl;
            Application.DataRoot = TempDir();
            return host;
        }

        /// <summary>Signs a player in as the sign-in screen does, with the core services asking this provider for tokens.</summary>
        internal static async UniTask<PelnoRo.Models.Player> SignIn()
        {
            var auth = new GameObject("auth", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
            new GameObject("players", typeof(PlayerManager));
            CoreServices.Auth = new Bridge();
            await auth.InitializeAsync();
            Assert.True(await auth.InteractiveLoginAsync());
            return await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
        }

        sealed class Bridge : ICoreAuthProvider
        {
            public string ApiBaseUrl => Singleton<BackendAuthProvider>.Obj.ApiBaseUrl;
            public async Task<string> AcquireTokenAsync() => await Singleton<BackendAuthProvider>.Obj.AcquireTokenAsync();
        }

        /// <summary>An idea that speaks of finding an item and using it on something.</summary>
        internal static GamePrompt KeyIdea() => new GamePrompt
        {
            GameTitle = "The Lost Key", GameVisualStyle = "painterly", Room = "A captain's cabin", Objective = "Open the sea chest",
            GameDescription = "Ada must find the brass key hidden in the cabin and open the sea chest with it.",
            Characters = new List<AILib.GameCharacter> { new AILib.GameCharacter { Name = "Ada", IsPlayer = true }, new AILib.GameCharacter { Name = "Bram" } },
        };

        /// <summary>Generates the lighthouse game (or <paramref name="idea"/>'s) as GlobalControl's local path does and builds its room; gives the game, its generated objects and the room.</summary>
        internal static async UniTask<(AIGameDefinition game, List<GameObject> objects, UnityRoom room)> GenerateGameAndRoom(GamePrompt idea = null)
        {
            var prompt = idea ?? new GamePrompt
            {
                GameTitle = "The Lighthouse Keeper", GameVisualStyle = "painterly", Room = "A lighthouse keeper's study",
                GameDescription = "Ada must relight the lighthouse lamp before the storm ship reaches the rocks.", Objective = "Relight the lamp",
                Characters = new List<AILib.GameCharacter> { new AILib.GameCharacter { Name = "Ada", ShortDescription = "Young keeper", IsPlayer = true },
                    new AILib.GameCharacter { Name = "Bram", ShortDescription = "Old sailor" }, new AILib.GameCharacter { Name = "Cora", ShortDescription = "Harbour master" } },
            };
            var game = AIGameDefinition.CreateNew();
            AIGameDefinition.SetCurrentGame(game);
            var jobs = new VisualJobProcessor(game, prompt);
            jobs.Start();
            await GameGenerator.Obj.GenerateGame(prompt, game);
            jobs.SignalAllVisualsAdded();
            var objects = await jobs.WaitForCompletion();
            return (game, objects, await RoomGenerator.Obj.GenerateRoom(game, objects));
        }
    }
}

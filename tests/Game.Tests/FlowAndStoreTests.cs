using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class FlowAndStoreTests
    {
        [Fact]
        public void LinesTheHostConsoleDoesNotKnowRunConsoleMethods()
        {
            PlayerLoopRunner.BindMainThread();
            SceneLoader.CreateRoots(new[] { SceneLoader.Root("IngameDebugConsole", typeof(IngameDebugConsole.DebugLogManager)) });
            var logged = new List<string>();
            Application.LogCallback onLog = (message, _, _) => logged.Add(message);
            Application.logMessageReceived += onLog;
            try
            {
                HostConsole.Execute("logstats");
                HostConsole.Execute("logpath");
            }
            finally { Application.logMessageReceived -= onLog; }

            Assert.Contains(logged, l => l.Contains("Errors:") && l.Contains("Warnings:"));
            Assert.Contains(logged, l => l.StartsWith("Logs folder:"));
        }
    }
}

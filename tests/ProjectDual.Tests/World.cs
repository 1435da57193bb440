// Test helper: runs the game in-process through the host's scene builders, a fresh data folder
// per test, ticking the player loop with a fixed step.
using System;
using System.IO;
using ProjectDual.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectDual.Tests
{
    public sealed class World : IDisposable
    {
        public const float Step = 1f / 60f;
        public string DataFolder { get; }

        private World(string dataFolder) { DataFolder = dataFolder; }

        /// <summary>Starts the program on a new data folder (or on the given one, for a second start).</summary>
        public static World Start(string dataFolder = null)
        {
            var w = new World(dataFolder ?? Path.Combine(Path.GetTempPath(), "pd-test-" + Guid.NewGuid().ToString("N")));
            Game.Start(w.DataFolder);
            return w;
        }

        public void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += Step) EngineLoop.Tick(Step);
        }

        /// <summary>Ticks until the condition holds; fails after the given game seconds.</summary>
        public void RunUntil(Func<bool> condition, float timeoutSeconds = 30f, string what = null)
        {
            for (float t = 0; t < timeoutSeconds; t += Step)
            {
                if (condition()) return;
                EngineLoop.Tick(Step);
            }
            Assert.True(condition(), "timed out waiting for " + (what ?? "condition"));
        }

        public string Do(string command)
        {
            var sw = new StringWriter();
            var wait = Commands.Run(command, sw);
            if (wait > 0) Run(wait);
            EngineLoop.Tick(Step);
            return sw.ToString();
        }

        public void Dispose() => EngineLoop.Reset(Path.Combine(Path.GetTempPath(), "pd-test-idle"));
    }
}

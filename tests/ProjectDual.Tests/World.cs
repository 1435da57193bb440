// Test helper: runs the game in-process through the host's scene builders, a fresh data folder
// per test, ticking the player loop with a fixed step.
using System;
using System.IO;
using System.Threading.Tasks;
using Firebase.Firestore;
using ProjectDual.Host;
using TMPro;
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

        /// <summary>Ticks until the task (an async call of the game) is done, and gives its result.</summary>
        public T Wait<T>(Task<T> task, float timeoutSeconds = 10f)
        {
            RunUntil(() => task.IsCompleted, timeoutSeconds, "task");
            return task.Result;
        }

        public void Wait(Task task)
        {
            RunUntil(() => task.IsCompleted, 10f, "task");
            task.GetAwaiter().GetResult();
        }

        /// <summary>A new data folder holding the given files (firestore.json, auth.json, PlayerPrefs.json...).</summary>
        public static string Folder(params (string file, string text)[] files)
        {
            var dir = Path.Combine(Path.GetTempPath(), "pd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var (file, text) in files) File.WriteAllText(Path.Combine(dir, file), text);
            return dir;
        }

        /// <summary>The text of the active object NAME (as the typed commands find it), or null.</summary>
        public static string Text(string name) => Commands.Find(name)?.GetComponent<TMP_Text>()?.text;

        /// <summary>A document as saved in the Firestore stand-in.</summary>
        public static DocumentSnapshot Stored(string path) => FirebaseFirestore.DefaultInstance.Document(path).GetSnapshotAsync().Result;

        public void Dispose() => EngineLoop.Reset(Path.Combine(Path.GetTempPath(), "pd-test-idle"));
    }
}

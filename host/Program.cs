// The start: a console program that does the engine's part. It registers the scene builders, runs
// the RuntimeInitializeOnLoadMethod methods, loads Boot and runs the player loop in real time,
// applying the typed commands from standard input between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace ProjectDual.Host
{
    /// <summary>
    /// Runs the game from the console in real time: Main parses --data and --timescale, starts the
    /// game through Game.Start, then reads standard input on a background thread into a queue. Each
    /// loop pass runs queued commands unless a wait is pending, ticks the engine one frame, and
    /// sleeps to stay on schedule. When EngineLoop reports quit, PlayerPrefs are saved.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each Tick advances the game by this fixed step, whatever real time has passed.
        /// </summary>
        private const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            string data = null;
            float timeScale = 1f;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--timescale" && i + 1 < args.Length) timeScale = float.Parse(args[++i], CultureInfo.InvariantCulture);
                else
                {
                    Console.Error.WriteLine("usage: ProjectDual.Host [--data DIR] [--timescale N]");
                    return 2;
                }
            }
            data ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectDual");

            Game.Start(data);
            Time.timeScale = timeScale;
            Console.WriteLine($"[Host] data folder: {Path.GetFullPath(data)}; type tap, click NAME, type NAME TEXT, screen, wait SECONDS, quit");

            // The reader thread adds lines while the loop takes them without blocking; as a
            // background thread it does not keep the process alive.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double next = 0;
            double waitUntil = 0;
            while (!EngineLoop.QuitRequested)
            {
                // Commands are taken only once a pending wait has passed: "wait 2" at 5 s holds
                // the queue until 7 s while frames keep ticking.
                while (clock.Elapsed.TotalSeconds >= waitUntil && lines.TryTake(out var cmd))
                {
                    var wait = Commands.Run(cmd, Console.Out);
                    if (wait > 0) { waitUntil = clock.Elapsed.TotalSeconds + wait; break; }
                    if (EngineLoop.QuitRequested) break;
                }
                if (EngineLoop.QuitRequested) break;
                EngineLoop.Tick(FrameTime);
                next += FrameTime;
                // When the loop runs behind, frames follow with no sleep until caught up; if it
                // falls more than a second behind, the schedule restarts from now.
                var sleep = next - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
                else if (sleep < -1) next = clock.Elapsed.TotalSeconds;
            }
            PlayerPrefs.Save();
            Console.WriteLine("[Host] quit");
            return 0;
        }
    }

    /// <summary>Starts the game in this process: a clean world on the data folder, the scene builders, Boot.</summary>
    public static class Game
    {
        public static void Start(string dataFolder)
        {
            // Registration comes after Reset and before Start, so Boot already has its builder
            // when Start loads it.
            EngineLoop.Reset(dataFolder);
            Scenes.Register();
            EngineLoop.Start(App.SceneRouter.BootSceneName, typeof(App.AppRoot).Assembly);
        }
    }
}

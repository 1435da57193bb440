// Stand-in for DOTween's TweenManager: the list of running tweens, advanced each frame by the engine
// stand-in's player loop (EngineLoop.AfterUpdate for Normal/Fixed tweens, AfterLateUpdate for Late
// ones) with Time.deltaTime, or Time.unscaledDeltaTime for SetUpdate(true) tweens. Safe mode: a tween
// whose target is a destroyed UnityEngine.Object is killed silently; errors in callbacks are logged.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Keeps one list of running tweens and advances it after each engine update and late update.
    /// In this stub, Fixed tweens move in the Normal pass every frame with the frame's delta time.
    /// DOTween, unlike this stub, advances Fixed tweens in FixedUpdate with the fixed time step.
    /// </summary>
    internal static class TweenManager
    {
        private static readonly List<Tween> _tweens = new List<Tween>();

        static TweenManager()
        {
            EngineLoop.AfterUpdate += () => Update(UpdateType.Normal, Time.deltaTime, Time.unscaledDeltaTime);
            EngineLoop.AfterLateUpdate += () => Update(UpdateType.Late, Time.deltaTime, Time.unscaledDeltaTime);
            EngineLoop.Resetting += Reset;
        }

        internal static void Add(Tween t) => _tweens.Add(t);
        internal static void Remove(Tween t) => _tweens.Remove(t);

        /// <summary>The running tweens that are not nested in a Sequence.</summary>
        internal static Tween[] Roots() => _tweens.ToArray();

        /// <summary>EngineLoop.Reset: every tween is dropped without callbacks and the settings go back to defaults.</summary>
        private static void Reset()
        {
            foreach (var t in _tweens.ToArray()) Kill(t, silent: true);
            _tweens.Clear();
            DOTween.ResetSettings();
        }

        internal static void Update(UpdateType type, float deltaTime, float unscaledDeltaTime)
        {
            if (_tweens.Count == 0) return;
            foreach (var t in _tweens.ToArray())
            {
                if (!t.active || t.isSequenced) continue;
                var ut = t.updateType == UpdateType.Fixed ? UpdateType.Normal : t.updateType;
                if (ut != type) continue;
                try
                {
                    if (t.TargetDestroyed) { Kill(t, silent: true); continue; }
                    if (!t.isPlaying) continue;
                    float dt = (t.isIndependentUpdate ? unscaledDeltaTime : deltaTime) * t.timeScale * DOTween.timeScale;
                    Advance(t, dt);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void Advance(Tween t, float dt)
        {
            if (!t.delayComplete)
            {
                t.elapsedDelay += dt;
                if (t.elapsedDelay < t.delay) return;
                dt = t.elapsedDelay - t.delay;
                t.elapsedDelay = t.delay;
                t.delayComplete = true;
            }
            if (dt <= 0f && t.playedOnce) return;
            if (!t.DoGoto(t.fullPos + Math.Max(0f, dt), UpdateMode.Update)) return;
            if (t.isComplete && t.autoKill) Kill(t, silent: false);
        }

        /// <summary>Kills a tween (and the tweens nested in it); OnKill fires unless silent.</summary>
        internal static void Kill(Tween t, bool silent)
        {
            if (!t.active) return;
            t.active = false;
            t.isPlaying = false;
            _tweens.Remove(t);
            if (!silent) Invoke(t.onKill);
            if (t is Sequence s)
                foreach (var it in s.items.ToArray())
                    if (it.tween != null) Kill(it.tween, silent);
        }

        /// <summary>Jumps to the end (OnComplete fires), then kills it if autoKill. Infinite loops can't complete.</summary>
        internal static void Complete(Tween t, bool withCallbacks)
        {
            if (!t.active || t.isSequenced || t.loops < 0) return;
            if (t.TargetDestroyed) { Kill(t, silent: true); return; }
            if (!t.isComplete)
            {
                t.delayComplete = true;
                t.elapsedDelay = t.delay;
                if (!t.DoGoto(t.FullDuration, withCallbacks ? UpdateMode.GotoWithCallbacks : UpdateMode.Goto)) return;
            }
            if (t.isComplete && t.autoKill) Kill(t, silent: false);
        }

        internal static void Play(Tween t)
        {
            if (!t.active || t.isSequenced || t.isPlaying || t.isComplete) return;
            t.isPlaying = true;
            if (t.playedOnce && t.delayComplete) Invoke(t.onPlay);
        }

        internal static void Pause(Tween t)
        {
            if (!t.active || t.isSequenced || !t.isPlaying) return;
            t.isPlaying = false;
            Invoke(t.onPause);
        }

        /// <summary>Back to the start values, paused (OnRewind fires).</summary>
        internal static void Rewind(Tween t, bool includeDelay)
        {
            if (!t.active || t.isSequenced) return;
            bool wasPlaying = t.isPlaying;
            t.isPlaying = false;
            bool rewound = false;
            if (t.delay > 0f)
            {
                if (includeDelay) { rewound = t.elapsedDelay > 0f; t.elapsedDelay = 0f; t.delayComplete = false; }
                else { rewound = t.elapsedDelay < t.delay; t.elapsedDelay = t.delay; t.delayComplete = true; }
            }
            if (t.fullPos > 0 || t.isComplete || !t.startupDone)
            {
                rewound = true;
                if (!t.DoGoto(0, UpdateMode.Goto)) return;
                if (wasPlaying) Invoke(t.onPause);
            }
            if (rewound) Invoke(t.onRewind);
        }

        internal static void Restart(Tween t, bool includeDelay, float changeDelayTo)
        {
            if (!t.active || t.isSequenced) return;
            bool wasPaused = !t.isPlaying;
            if (changeDelayTo >= 0f && t is Tweener) t.delay = changeDelayTo;
            Rewind(t, includeDelay);
            if (!t.active) return;
            t.isPlaying = true;
            if (wasPaused && t.playedOnce && t.delayComplete) Invoke(t.onPlay);
        }

        internal static void Invoke(TweenCallback cb)
        {
            if (cb == null) return;
            try { cb(); }
            catch (Exception e) { LogSafeModeError(e); }
        }

        internal static void LogSafeModeError(Exception e)
            => Debug.LogWarning($"DOTween: an error inside a tween was taken care of ► {e}");
    }
}

// Stand-in for DOTween's TweenExtensions: control of a tween (Kill, Complete, Play, Pause, Restart,
// Rewind), its state (IsActive, IsPlaying, IsComplete, Elapsed, Duration) and WaitForCompletion for
// coroutines. Nested tweens are controlled through their Sequence, as in DOTween.
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        /// <summary>Kills the tween (OnKill fires); complete: jumps to the end first (OnComplete fires).</summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.isSequenced) return;
            if (complete)
            {
                TweenManager.Complete(t, false);
                if (!t.active) return;
            }
            TweenManager.Kill(t, silent: false);
        }

        /// <summary>Jumps to the end values and fires OnComplete (a Sequence's inserted callbacks only withCallbacks).</summary>
        public static void Complete(this Tween t) => Complete(t, false);

        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null) return;
            TweenManager.Complete(t, withCallbacks);
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null) TweenManager.Play(t);
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null) TweenManager.Pause(t);
            return t;
        }

        public static void TogglePause(this Tween t)
        {
            if (t == null) return;
            if (t.isPlaying) TweenManager.Pause(t); else TweenManager.Play(t);
        }

        /// <summary>Back to the start values and plays again.</summary>
        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f)
        {
            if (t != null) TweenManager.Restart(t, includeDelay, changeDelayTo);
        }

        /// <summary>Back to the start values, paused.</summary>
        public static void Rewind(this Tween t, bool includeDelay = true)
        {
            if (t != null) TweenManager.Rewind(t, includeDelay);
        }

        /// <summary>True while the tween has not been killed.</summary>
        public static bool IsActive(this Tween t) => t != null && t.active;

        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying;

        public static bool IsComplete(this Tween t) => t != null && t.active && t.isComplete;

        public static bool IsInitialized(this Tween t) => t != null && t.active && t.startupDone;

        /// <summary>Time run after the delay; includeLoops: over all loops, else within the current loop.</summary>
        public static float Elapsed(this Tween t, bool includeLoops = true)
        {
            if (t == null || !t.active) return 0f;
            if (includeLoops) return (float)t.fullPos;
            t.LoopAt(t.fullPos, out _, out float time);
            return time;
        }

        public static float ElapsedPercentage(this Tween t, bool includeLoops = true)
        {
            if (t == null || !t.active) return 0f;
            if (includeLoops)
            {
                double full = t.FullDuration;
                return full <= 0 || double.IsInfinity(full) ? (t.isComplete ? 1f : 0f) : (float)(t.fullPos / full);
            }
            return t.duration <= 0f ? 1f : t.Elapsed(false) / t.duration;
        }

        /// <summary>Duration without delay; includeLoops: times the loops (Infinity for infinite loops).</summary>
        public static float Duration(this Tween t, bool includeLoops = true)
        {
            if (t == null || !t.active) return 0f;
            if (!includeLoops) return t.duration;
            return t.loops < 0 ? float.PositiveInfinity : t.duration * t.loops;
        }

        public static float Delay(this Tween t) => t != null && t.active ? t.delay : 0f;

        public static int Loops(this Tween t) => t != null && t.active ? t.loops : 0;

        public static int CompletedLoops(this Tween t) => t != null && t.active ? t.CompletedLoopsAt(t.fullPos) : 0;

        /// <summary>For a coroutine: `yield return tween.WaitForCompletion();` waits until the tween completes or is killed.</summary>
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitForTweenCompletion(t);

        private sealed class WaitForTweenCompletion : CustomYieldInstruction
        {
            private readonly Tween _t;
            internal WaitForTweenCompletion(Tween t) { _t = t; }
            public override bool keepWaiting => _t != null && _t.active && !_t.isComplete;
        }
    }
}

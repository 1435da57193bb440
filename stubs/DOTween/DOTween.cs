// Stand-in for DOTween (Demigiant): the enums and delegates of its API and the DOTween static class
// (Sequence, To, Kill, KillAll, the global time scale and defaults). The tweens themselves run in
// TweenManager, driven by the engine stand-in's player loop.
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>DOTween's ease types, in DOTween's order (serialized fields keep their numbers).</summary>
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce, Flash, InFlash, OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom,
    }

    public enum LoopType { Restart, Yoyo, Incremental }

    /// <summary>Normal and Fixed tweens advance after the scripts' Update, Late ones after LateUpdate,
    /// Manual ones only through DOTween.ManualUpdate.</summary>
    public enum UpdateType { Normal, Late, Fixed, Manual }

    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public enum ShakeRandomnessMode { Full, Harmonic }

    public enum AutoPlay { None, AutoPlaySequences, AutoPlayTweeners, All }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public static class DOTween
    {
        public static readonly string Version = "1.2.765 (stand-in)";

        /// <summary>Global time scale applied to every tween, on top of Time.timeScale for scaled tweens.</summary>
        public static float timeScale = 1f;
        public static bool useSafeMode = true;
        public static Ease defaultEaseType = Ease.OutQuad;
        public static float defaultEaseOvershootOrAmplitude = 1.70158f;
        public static float defaultEasePeriod = 0f;
        public static bool defaultAutoKill = true;
        public static AutoPlay defaultAutoPlay = AutoPlay.All;
        public static LoopType defaultLoopType = LoopType.Restart;
        public static UpdateType defaultUpdateType = UpdateType.Normal;
        public static bool defaultTimeScaleIndependent = false;

        internal static void ResetSettings()
        {
            timeScale = 1f; useSafeMode = true;
            defaultEaseType = Ease.OutQuad; defaultEaseOvershootOrAmplitude = 1.70158f; defaultEasePeriod = 0f;
            defaultAutoKill = true; defaultAutoPlay = AutoPlay.All; defaultLoopType = LoopType.Restart;
            defaultUpdateType = UpdateType.Normal; defaultTimeScaleIndependent = false;
        }

        // ---------------------------------------------------------------- creation

        public static Sequence Sequence() => new Sequence();

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new ValueTweener<float>(getter, setter, endValue, duration, ValueOps.Float);
        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => new ValueTweener<int>(getter, setter, endValue, duration, ValueOps.Int);

        // ---------------------------------------------------------------- control by target or id

        /// <summary>Kills the running (not nested) tweens whose target or id is targetOrId; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null) return 0;
            int n = 0;
            foreach (var t in TweenManager.Roots())
            {
                if (!t.active || !t.Matches(targetOrId)) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        /// <summary>Kills every running tween; returns how many.</summary>
        public static int KillAll(bool complete = false)
        {
            int n = 0;
            foreach (var t in TweenManager.Roots())
            {
                if (!t.active) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        /// <summary>Advances the tweens set to UpdateType.Manual.</summary>
        public static void ManualUpdate(float deltaTime, float unscaledDeltaTime)
            => TweenManager.Update(UpdateType.Manual, deltaTime, unscaledDeltaTime);
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

// Stand-in for DOTween's TweenSettingsExtensions: the chained settings (SetEase, SetLoops, SetDelay,
// SetUpdate, SetTarget, SetId, SetAutoKill), the callbacks (OnStart, OnPlay, OnUpdate, ...) and the
// building of Sequences (Append, Join, Insert, Prepend, intervals and callbacks).
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        // ---------------------------------------------------------------- settings

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.autoKill = autoKillOnCompletion;
            return t;
        }

        public static T SetId<T>(this T t, object objectId) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.id = objectId;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.target = target;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            if (t == null || !t.active || t.isSequenced || (t is Sequence && t.startupDone)) return t;
            t.loops = loops < -1 ? -1 : loops == 0 ? 1 : loops;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t == null || !t.active || t.isSequenced || (t is Sequence && t.startupDone)) return t;
            t.SetLoops(loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            t.easePeriod = DOTween.defaultEasePeriod;
            return t;
        }

        /// <summary>overshoot: for Back eases (default 1.70158); the number of flashes for Flash eases.</summary>
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = overshoot;
            t.easePeriod = DOTween.defaultEasePeriod;
            return t;
        }

        /// <summary>amplitude and period: for Elastic eases.</summary>
        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = amplitude;
            t.easePeriod = period;
            return t;
        }

        /// <summary>A delay before the tween starts (OnStart/OnPlay fire after it). Only before it starts.</summary>
        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t == null || !t.active || t.isSequenced || t.startupDone) return t;
            t.delay = delay > 0f ? delay : 0f;
            t.elapsedDelay = 0f;
            t.delayComplete = t.delay <= 0f;
            return t;
        }

        /// <summary>isIndependentUpdate: the tween runs on unscaled time (Time.timeScale doesn't slow or stop it).</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
            => t.SetUpdate(DOTween.defaultUpdateType, isIndependentUpdate);

        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.updateType = updateType;
            t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        // ---------------------------------------------------------------- callbacks

        /// <summary>Fires the first time the tween starts, after any delay.</summary>
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onStart = action; return t; }
        /// <summary>Fires when the tween starts playing (after any delay) and each time it resumes from a pause.</summary>
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onPlay = action; return t; }
        public static T OnPause<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onPause = action; return t; }
        public static T OnRewind<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onRewind = action; return t; }
        /// <summary>Fires every time the tween updates (each frame it moves).</summary>
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onUpdate = action; return t; }
        /// <summary>Fires at the end of each loop.</summary>
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onStepComplete = action; return t; }
        /// <summary>Fires when the tween reaches its end (loops included), and on Complete().</summary>
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onComplete = action; return t; }
        /// <summary>Fires when the tween is killed (also by auto-kill at its end); not for safe-mode kills.</summary>
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onKill = action; return t; }

        // ---------------------------------------------------------------- sequences

        /// <summary>Adds the tween at the end of the Sequence.</summary>
        public static Sequence Append(this Sequence s, Tween t)
        {
            if (s == null || !s.CanAdd(t) || t == null) return s;
            s.DoInsert(t, s.duration);
            return s;
        }

        /// <summary>Adds the tween at the start, pushing everything else later.</summary>
        public static Sequence Prepend(this Sequence s, Tween t)
        {
            if (s == null || !s.CanAdd(t) || t == null) return s;
            s.DoPrepend(t);
            return s;
        }

        /// <summary>Adds the tween at the position of the last tween or callback added.</summary>
        public static Sequence Join(this Sequence s, Tween t)
        {
            if (s == null || !s.CanAdd(t) || t == null) return s;
            s.DoInsert(t, s.lastTweenInsertTime);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (s == null || !s.CanAdd(t) || t == null) return s;
            s.DoInsert(t, atPosition);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s == null || !s.CanAdd(null)) return s;
            s.DoAppendInterval(interval);
            return s;
        }

        public static Sequence PrependInterval(this Sequence s, float interval)
        {
            if (s == null || !s.CanAdd(null)) return s;
            s.DoPrependInterval(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || !s.CanAdd(null) || callback == null) return s;
            s.DoInsertCallback(callback, s.duration);
            return s;
        }

        public static Sequence PrependCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || !s.CanAdd(null) || callback == null) return s;
            s.DoInsertCallback(callback, 0f);
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (s == null || !s.CanAdd(null) || callback == null) return s;
            s.DoInsertCallback(callback, atPosition);
            return s;
        }
    }
}

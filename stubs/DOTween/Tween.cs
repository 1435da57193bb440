// Stand-in for DOTween's Tween, Tweener and Sequence: the state of one tween (duration, delay, loops,
// ease, callbacks, play state) and the move to a position on its timeline ("Goto"), which sets the
// target's value (Tweener) or drives the nested tweens and callbacks (Sequence).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>How a move on the timeline treats callbacks: Update fires them all (and OnStart/OnPlay the
    /// first time), Goto (Complete) fires OnUpdate/OnComplete but not a sequence's inserted callbacks,
    /// GotoWithCallbacks fires those too, Rewind fires nothing.</summary>
    internal enum UpdateMode { Update, Goto, GotoWithCallbacks, Rewind }

    public abstract class Tween
    {
        public float timeScale = 1f;
        public object id;
        public string stringId;
        public int intId = -999;
        public object target;
        public TweenCallback onPlay, onPause, onRewind, onUpdate, onStepComplete, onComplete, onKill;
        internal TweenCallback onStart;

        internal bool active = true;
        internal bool isPlaying;
        internal bool isComplete;
        internal bool autoKill;
        internal bool startupDone, playedOnce;
        internal float delay, elapsedDelay;
        internal bool delayComplete = true;
        internal int loops = 1;
        internal LoopType loopType;
        internal float duration;
        /// <summary>Time after the delay, loops included: 0 .. duration * loops.</summary>
        internal double fullPos;
        internal Ease easeType;
        internal float easeOvershootOrAmplitude, easePeriod;
        internal bool isIndependentUpdate;
        internal UpdateType updateType;
        internal Sequence sequenceParent;

        internal Tween(float duration, bool isSequence)
        {
            this.duration = duration > 0f ? duration : 0f;
            autoKill = DOTween.defaultAutoKill;
            loopType = DOTween.defaultLoopType;
            easeType = isSequence ? Ease.Linear : DOTween.defaultEaseType;
            easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            easePeriod = DOTween.defaultEasePeriod;
            isIndependentUpdate = DOTween.defaultTimeScaleIndependent;
            updateType = DOTween.defaultUpdateType;
            var ap = DOTween.defaultAutoPlay;
            isPlaying = ap == AutoPlay.All || (isSequence ? ap == AutoPlay.AutoPlaySequences : ap == AutoPlay.AutoPlayTweeners);
            TweenManager.Add(this);
        }

        internal bool isSequenced => sequenceParent != null;
        internal double FullDuration => loops < 0 ? double.PositiveInfinity : (double)duration * loops;

        internal int CompletedLoopsAt(double pos)
        {
            if (loops >= 0 && pos >= FullDuration) return loops;
            if (duration <= 0f) return 0;
            return (int)Math.Floor(pos / duration);
        }

        /// <summary>Unity's null rule on the target: a destroyed UnityEngine.Object target means the tween is dead.</summary>
        internal bool TargetDestroyed => target is UnityEngine.Object o && UnityEngine.Object.IsNull(o);

        internal bool Matches(object targetOrId)
        {
            if (ReferenceEquals(target, targetOrId)) return true;
            if (id != null && (ReferenceEquals(id, targetOrId) || id.Equals(targetOrId))) return true;
            if (targetOrId is string s && stringId == s) return true;
            if (targetOrId is int i && intId == i) return true;
            return false;
        }

        /// <summary>Captures the start values (first move). False: the tween can't run and is killed.</summary>
        internal abstract bool Startup();

        /// <summary>Sets values (or drives nested tweens) for a move from one full position to another.
        /// False: the tween failed (safe mode) or was killed meanwhile.</summary>
        internal abstract bool ApplyMove(double from, double to, UpdateMode mode);

        /// <summary>Moves the tween to a full position (DOTween's DoGoto). False if it is no longer active afterwards
        /// (or, nested, failed).</summary>
        internal bool DoGoto(double to, UpdateMode mode)
        {
            if (!active) return false;
            if (!startupDone)
            {
                bool ok;
                try { ok = Startup(); }
                catch (Exception e) { TweenManager.LogSafeModeError(e); ok = false; }
                if (!ok)
                {
                    if (!isSequenced) TweenManager.Kill(this, silent: !(this is Sequence));
                    return false;
                }
                startupDone = true;
            }
            bool wasComplete = isComplete, wasPlaying = isPlaying;
            if (mode == UpdateMode.Update && !playedOnce)
            {
                playedOnce = true;
                if (!Fire(onStart)) return false;
                if (!Fire(onPlay)) return false;
            }
            double full = FullDuration;
            if (to < 0) to = 0;
            if (to > full) to = full;
            double from = fullPos;
            int prevSteps = CompletedLoopsAt(from);
            fullPos = to;
            isComplete = loops >= 0 && to >= full;
            int newSteps = CompletedLoopsAt(to);
            if (!ApplyMove(from, to, mode))
            {
                if (active && !isSequenced) TweenManager.Kill(this, silent: true);
                return false;
            }
            if (!active) return false;
            if (isComplete) isPlaying = false;
            if (mode != UpdateMode.Rewind && !Fire(onUpdate)) return false;
            if (mode == UpdateMode.Update)
                for (int i = prevSteps; i < newSteps; i++) if (!Fire(onStepComplete)) return false;
            if (isComplete && !wasComplete && mode != UpdateMode.Rewind && !Fire(onComplete)) return false;
            if (!isPlaying && wasPlaying && !(isComplete && autoKill) && mode != UpdateMode.Rewind && !Fire(onPause)) return false;
            return active;
        }

        /// <summary>Runs a callback (errors are logged, as DOTween's safe mode does); true if the tween is still active.</summary>
        internal bool Fire(TweenCallback cb)
        {
            TweenManager.Invoke(cb);
            return active;
        }

        /// <summary>The loop index and the time within that loop of a full position (the end of a loop
        /// belongs to that loop).</summary>
        internal void LoopAt(double pos, out int loop, out float time)
        {
            if (duration <= 0f) { loop = loops > 0 ? loops - 1 : 0; time = 0f; return; }
            if (pos <= 0) { loop = 0; time = 0f; return; }
            loop = (int)Math.Ceiling(pos / duration) - 1;
            if (loop < 0) loop = 0;
            if (loops > 0 && loop > loops - 1) loop = loops - 1;
            time = (float)(pos - (double)loop * duration);
            if (time > duration) time = duration;
            if (time < 0f) time = 0f;
        }

        internal bool IsBackwardLoop(int loop) => loopType == LoopType.Yoyo && (loop & 1) == 1;
    }

    public abstract class Tweener : Tween
    {
        internal Tweener(float duration) : base(duration, false) { }

        /// <summary>Sets the value: eased = ease applied to the loop time, raw = linear fraction of the loop,
        /// loop = loop index (for incremental loops).</summary>
        internal abstract void Apply(float eased, float raw, int loop);

        internal override bool ApplyMove(double from, double to, UpdateMode mode)
        {
            LoopAt(to, out int loop, out float time);
            float eased, raw;
            if (duration <= 0f)
            {
                bool back = IsBackwardLoop(loop);
                eased = raw = back ? 0f : 1f;
            }
            else
            {
                if (IsBackwardLoop(loop)) time = duration - time;
                eased = EaseManager.Evaluate(easeType, time, duration, easeOvershootOrAmplitude, easePeriod);
                raw = time / duration;
            }
            try { Apply(eased, raw, loopType == LoopType.Incremental ? loop : 0); }
            catch (Exception e) { TweenManager.LogSafeModeError(e); return false; }
            return true;
        }
    }

    public sealed class Sequence : Tween
    {
        internal sealed class Item
        {
            internal Tween tween;
            internal TweenCallback callback;
            internal float start, end;
        }

        internal readonly List<Item> items = new List<Item>();
        internal float lastTweenInsertTime;
        /// <summary>True while the timeline sits at the start of a fresh loop whose position-0 items have not run.</summary>
        private bool _atLoopStart = true;

        internal Sequence() : base(0f, true) { }

        internal bool AnyCallbackSet => onComplete != null || onKill != null || onPause != null || onPlay != null
            || onRewind != null || onStart != null || onStepComplete != null || onUpdate != null;

        internal bool CanAdd(Tween t)
        {
            if (!active) { Debug.LogWarning("DOTween: can't add to a Sequence that was killed"); return false; }
            if (startupDone || isSequenced) { Debug.LogWarning("DOTween: can't add to a Sequence that is nested, playing or complete"); return false; }
            if (t == null) return true;
            if (!t.active) { Debug.LogWarning("DOTween: can't add a killed tween to a Sequence"); return false; }
            if (t.isSequenced) { Debug.LogWarning("DOTween: can't add a tween that is already nested in a Sequence"); return false; }
            if (t == this) { Debug.LogWarning("DOTween: can't add a Sequence to itself"); return false; }
            return true;
        }

        internal void DoInsert(Tween t, float atPosition)
        {
            TweenManager.Remove(t);
            atPosition += t.delay;
            lastTweenInsertTime = atPosition;
            t.sequenceParent = this;
            if (t.loops < 0)
            {
                Debug.LogWarning("DOTween: infinite loops aren't allowed inside a Sequence; changed to 1");
                t.loops = 1;
            }
            t.autoKill = false;
            t.delay = t.elapsedDelay = 0f;
            t.delayComplete = true;
            float end = atPosition + t.duration * t.loops;
            items.Add(new Item { tween = t, start = atPosition, end = end });
            if (end > duration) duration = end;
        }

        internal void DoPrepend(Tween t)
        {
            if (t.loops < 0) t.loops = 1;
            float full = t.delay + t.duration * t.loops;
            Shift(full);
            DoInsert(t, 0f);
        }

        internal void DoInsertCallback(TweenCallback callback, float atPosition)
        {
            lastTweenInsertTime = atPosition;
            items.Add(new Item { callback = callback, start = atPosition, end = atPosition });
            if (atPosition > duration) duration = atPosition;
        }

        internal void DoAppendInterval(float interval)
        {
            lastTweenInsertTime = duration;
            duration += interval;
        }

        internal void DoPrependInterval(float interval)
        {
            lastTweenInsertTime = 0f;
            Shift(interval);
        }

        private void Shift(float by)
        {
            duration += by;
            foreach (var it in items) { it.start += by; it.end += by; }
        }

        internal override bool Startup()
        {
            if (items.Count == 0 && !AnyCallbackSet) return false;   // an empty Sequence with no callback is killed
            var sorted = items.OrderBy(i => i.start).ToList();         // stable: same position keeps insertion order
            items.Clear();
            items.AddRange(sorted);
            return true;
        }

        /// <summary>The timeline position for a loop and a time within it (yoyo loops run backwards; the
        /// sequence's own ease applies to its whole timeline).</summary>
        private double Timeline(int loop, double time)
        {
            if (IsBackwardLoop(loop)) time = duration - time;
            if (easeType == Ease.Linear || duration <= 0f) return time;
            return EaseManager.Evaluate(easeType, (float)time, duration, easeOvershootOrAmplitude, easePeriod) * (double)duration;
        }

        internal override bool ApplyMove(double from, double to, UpdateMode mode)
        {
            if (duration <= 0f)
            {
                if (_atLoopStart)
                {
                    _atLoopStart = false;
                    if (!MoveTimeline(0, 0, true, mode)) return false;
                }
                if (to <= 0 && mode != UpdateMode.Update) _atLoopStart = true;
                return active;
            }
            if (to > from || (to == from && _atLoopStart))
            {
                LoopAt(from, out int loop, out float p0);
                LoopAt(to, out int lastLoop, out float p1);
                double p = p0;
                while (true)
                {
                    bool fresh = _atLoopStart;
                    _atLoopStart = false;
                    double endTime = loop == lastLoop ? p1 : duration;
                    if (!MoveTimeline(Timeline(loop, p), Timeline(loop, endTime), fresh, mode)) return false;
                    if (loop >= lastLoop) break;
                    int next = loop + 1;
                    if (lastLoop - next > 2) next += ((lastLoop - next - 1) / 2) * 2;   // skip whole loops, keeping yoyo parity
                    if (loopType != LoopType.Yoyo)
                    {
                        if (!MoveTimeline(duration, 0, false, UpdateMode.Rewind)) return false;
                        _atLoopStart = true;
                    }
                    loop = next;
                    p = 0;
                }
            }
            else if (to < from)
            {
                LoopAt(from, out int loop, out float p0);
                LoopAt(to, out int lastLoop, out float p1);
                if (to <= 0) { lastLoop = 0; p1 = 0f; }
                double p = p0;
                while (true)
                {
                    double endTime = loop == lastLoop ? p1 : 0;
                    if (!MoveTimeline(Timeline(loop, p), Timeline(loop, endTime), false, mode)) return false;
                    if (loop <= lastLoop) break;
                    if (loopType != LoopType.Yoyo && !MoveTimeline(0, duration, false, UpdateMode.Rewind)) return false;
                    loop--;
                    p = duration;
                }
                if (to <= 0 && mode != UpdateMode.Update) _atLoopStart = true;
            }
            return active;
        }

        /// <summary>Moves the timeline from a to b: fires the callbacks passed and moves the nested tweens in range.
        /// includeFrom: items exactly at a count as reached (a fresh loop start).</summary>
        private bool MoveTimeline(double a, double b, bool includeFrom, UpdateMode mode)
        {
            bool callbacks = mode == UpdateMode.Update || mode == UpdateMode.GotoWithCallbacks;
            var snapshot = items.ToArray();
            if (b > a || (b == a && includeFrom))
            {
                foreach (var it in snapshot)
                {
                    if (it.callback != null)
                    {
                        if (callbacks && (it.start > a || (includeFrom && it.start == a)) && it.start <= b)
                            if (!Fire(it.callback)) return false;
                        continue;
                    }
                    if (it.end < a || (it.end == a && !includeFrom)) continue;
                    if (it.start > b) continue;
                    if (!MoveChild(it, b, mode)) return false;
                }
            }
            else if (b < a)
            {
                for (int i = snapshot.Length - 1; i >= 0; i--)
                {
                    var it = snapshot[i];
                    if (it.callback != null)
                    {
                        if (callbacks && it.start < a && it.start >= b)
                            if (!Fire(it.callback)) return false;
                        continue;
                    }
                    if (it.start >= a || it.end < b) continue;
                    if (!MoveChild(it, b, mode)) return false;
                }
            }
            return active;
        }

        private bool MoveChild(Item it, double timelinePos, UpdateMode mode)
        {
            var t = it.tween;
            if (!t.active) return active;
            double local = timelinePos - it.start;
            double full = t.FullDuration;
            if (local < 0) local = 0;
            if (local > full) local = full;
            bool ok = !t.TargetDestroyed && t.DoGoto(local, mode);
            if (!active) return false;
            if (!ok)
            {
                // Safe mode: a nested tween whose target is gone is dropped; a Sequence left with nothing is killed.
                bool lastOne = items.Count == 1 && !AnyCallbackSet;
                items.Remove(it);
                TweenManager.Kill(t, silent: true);
                if (lastOne) { TweenManager.Kill(this, silent: true); return false; }
            }
            return active;
        }
    }
}

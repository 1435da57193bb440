// Stand-in for DOTween's tween plugins: how a tweener gets its start value and sets the value for an
// eased fraction. Plain values (float, int, vectors, colours) interpolate unclamped (Back/Elastic
// overshoot); int values round; rotations go through Euler angles as DOTween does; punch and shake
// are a plain deterministic oscillation around the start value that ends on it.
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    internal interface IValueOps<T>
    {
        T Lerp(T a, T b, float t);
        T Add(T a, T b);
        T Sub(T a, T b);
        T Scale(T a, int k);
        T Snap(T v);
    }

    internal static class ValueOps
    {
        internal static readonly IValueOps<float> Float = new FloatOps();
        internal static readonly IValueOps<int> Int = new IntOps();
        internal static readonly IValueOps<Vector2> Vector2 = new Vector2Ops();
        internal static readonly IValueOps<Vector3> Vector3 = new Vector3Ops();
        internal static readonly IValueOps<Color> Color = new ColorOps();

        private sealed class FloatOps : IValueOps<float>
        {
            public float Lerp(float a, float b, float t) => a + (b - a) * t;
            public float Add(float a, float b) => a + b;
            public float Sub(float a, float b) => a - b;
            public float Scale(float a, int k) => a * k;
            public float Snap(float v) => (float)Math.Round(v);
        }
        private sealed class IntOps : IValueOps<int>
        {
            public int Lerp(int a, int b, float t) => (int)Math.Round(a + (double)(b - a) * t);
            public int Add(int a, int b) => a + b;
            public int Sub(int a, int b) => a - b;
            public int Scale(int a, int k) => a * k;
            public int Snap(int v) => v;
        }
        private sealed class Vector2Ops : IValueOps<UnityEngine.Vector2>
        {
            public UnityEngine.Vector2 Lerp(UnityEngine.Vector2 a, UnityEngine.Vector2 b, float t) => UnityEngine.Vector2.LerpUnclamped(a, b, t);
            public UnityEngine.Vector2 Add(UnityEngine.Vector2 a, UnityEngine.Vector2 b) => a + b;
            public UnityEngine.Vector2 Sub(UnityEngine.Vector2 a, UnityEngine.Vector2 b) => a - b;
            public UnityEngine.Vector2 Scale(UnityEngine.Vector2 a, int k) => a * k;
            public UnityEngine.Vector2 Snap(UnityEngine.Vector2 v) => new UnityEngine.Vector2((float)Math.Round(v.x), (float)Math.Round(v.y));
        }
        private sealed class Vector3Ops : IValueOps<UnityEngine.Vector3>
        {
            public UnityEngine.Vector3 Lerp(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float t) => UnityEngine.Vector3.LerpUnclamped(a, b, t);
            public UnityEngine.Vector3 Add(UnityEngine.Vector3 a, UnityEngine.Vector3 b) => a + b;
            public UnityEngine.Vector3 Sub(UnityEngine.Vector3 a, UnityEngine.Vector3 b) => a - b;
            public UnityEngine.Vector3 Scale(UnityEngine.Vector3 a, int k) => a * k;
            public UnityEngine.Vector3 Snap(UnityEngine.Vector3 v) => new UnityEngine.Vector3((float)Math.Round(v.x), (float)Math.Round(v.y), (float)Math.Round(v.z));
        }
        private sealed class ColorOps : IValueOps<UnityEngine.Color>
        {
            public UnityEngine.Color Lerp(UnityEngine.Color a, UnityEngine.Color b, float t)
                => new UnityEngine.Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            public UnityEngine.Color Add(UnityEngine.Color a, UnityEngine.Color b) => a + b;
            public UnityEngine.Color Sub(UnityEngine.Color a, UnityEngine.Color b) => new UnityEngine.Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
            public UnityEngine.Color Scale(UnityEngine.Color a, int k) => a * k;
            public UnityEngine.Color Snap(UnityEngine.Color v) => v;
        }
    }

    /// <summary>A tween of one value through a getter and a setter (DOTween.To and most shortcuts).</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly DOGetter<T> _getter;
        private readonly DOSetter<T> _setter;
        private readonly IValueOps<T> _ops;
        private readonly T _endValue;
        private T _start, _end;
        internal bool snapping;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, IValueOps<T> ops) : base(duration)
        {
            _getter = getter; _setter = setter; _endValue = endValue; _ops = ops;
        }

        internal override bool Startup()
        {
            _start = _getter();
            _end = _endValue;
            return true;
        }

        internal override void Apply(float eased, float raw, int loop)
        {
            T a = _start, b = _end;
            if (loop > 0)
            {
                var offset = _ops.Scale(_ops.Sub(b, a), loop);
                a = _ops.Add(a, offset);
                b = _ops.Add(b, offset);
            }
            var v = _ops.Lerp(a, b, eased);
            if (snapping) v = _ops.Snap(v);
            _setter(v);
        }
    }

    /// <summary>DORotate / DOLocalRotate: Euler angles from the start rotation, by RotateMode.</summary>
    internal sealed class RotationTweener : Tweener
    {
        private readonly DOGetter<Quaternion> _getter;
        private readonly DOSetter<Quaternion> _setter;
        private readonly Vector3 _endValue;
        private readonly RotateMode _mode;
        private Quaternion _startRotation;
        private Vector3 _startEuler, _change;

        internal RotationTweener(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Vector3 endValue, float duration, RotateMode mode)
            : base(duration)
        {
            _getter = getter; _setter = setter; _endValue = endValue; _mode = mode;
        }

        internal override bool Startup()
        {
            _startRotation = _getter();
            _startEuler = _startRotation.eulerAngles;
            switch (_mode)
            {
                case RotateMode.Fast:
                    // The shortest way to the end angles, within 180° on each axis.
                    _change = new Vector3(Mathf.DeltaAngle(_startEuler.x, _endValue.x), Mathf.DeltaAngle(_startEuler.y, _endValue.y),
                                          Mathf.DeltaAngle(_startEuler.z, _endValue.z));
                    break;
                case RotateMode.FastBeyond360:
                    _change = _endValue - _startEuler;
                    break;
                default:
                    _change = _endValue;
                    break;
            }
            return true;
        }

        internal override void Apply(float eased, float raw, int loop)
        {
            var v = _change * (eased + loop);
            switch (_mode)
            {
                case RotateMode.LocalAxisAdd: _setter(_startRotation * Quaternion.Euler(v)); break;
                case RotateMode.WorldAxisAdd: _setter(Quaternion.Euler(v) * _startRotation); break;
                default: _setter(Quaternion.Euler(_startEuler + v)); break;
            }
        }
    }

    /// <summary>DORotateQuaternion: normalized interpolation between two rotations.</summary>
    internal sealed class QuaternionTweener : Tweener
    {
        private readonly DOGetter<Quaternion> _getter;
        private readonly DOSetter<Quaternion> _setter;
        private readonly Quaternion _endValue;
        private Quaternion _start;

        internal QuaternionTweener(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration) : base(duration)
        {
            _getter = getter; _setter = setter; _endValue = endValue;
        }

        internal override bool Startup() { _start = _getter(); return true; }

        internal override void Apply(float eased, float raw, int loop)
        {
            var a = _start; var b = _endValue;
            if (Quaternion.Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            var r = new Quaternion(a.x + (b.x - a.x) * eased, a.y + (b.y - a.y) * eased, a.z + (b.z - a.z) * eased, a.w + (b.w - a.w) * eased);
            float m = (float)Math.Sqrt(Quaternion.Dot(r, r));
            _setter(m > 1e-6f ? new Quaternion(r.x / m, r.y / m, r.z / m, r.w / m) : b);
        }
    }

    /// <summary>Punch and shake: the start value plus an offset over the linear time (0..1) of the tween;
    /// the offset is zero at both ends, so the value ends where it started.</summary>
    internal sealed class OscillationTweener : Tweener
    {
        private readonly DOGetter<Vector3> _getter;
        private readonly DOSetter<Vector3> _setter;
        private readonly Func<float, Vector3> _offset;
        private readonly bool _snapping;
        private Vector3 _base;

        internal OscillationTweener(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Func<float, Vector3> offset, float duration, bool snapping)
            : base(duration)
        {
            _getter = getter; _setter = setter; _offset = offset; _snapping = snapping;
        }

        internal override bool Startup() { _base = _getter(); return true; }

        internal override void Apply(float eased, float raw, int loop)
        {
            var v = raw <= 0f || raw >= 1f ? _base : _base + _offset(raw);
            if (_snapping) v = new Vector3((float)Math.Round(v.x), (float)Math.Round(v.y), (float)Math.Round(v.z));
            _setter(v);
        }

        /// <summary>Swings toward punch first, then back and forth vibrato times, fading to nothing;
        /// elasticity (0..1) scales the swings the other way.</summary>
        internal static Func<float, Vector3> Punch(Vector3 punch, int vibrato, float elasticity)
        {
            int halfWaves = Math.Max(1, vibrato);
            float back = Mathf.Clamp01(elasticity);
            return t =>
            {
                float w = (float)Math.Sin(t * Math.PI * halfWaves);
                if (w < 0f) w *= back;
                return punch * (w * (1f - t));
            };
        }

        /// <summary>Shakes each axis up to its strength, vibrato times, the axes out of step with each other;
        /// fadeOut makes the shake die down over the tween. Randomness tilts the axes' rhythms apart.</summary>
        internal static Func<float, Vector3> Shake(Vector3 strength, int vibrato, float randomness, bool fadeOut)
        {
            // Randomness here only changes the axes' frequency ratios, the same on every run,
            // while DOTween picks a random direction for each shake.
            float k = Math.Max(1, vibrato);
            float spread = Mathf.Clamp(randomness, 0f, 180f) / 180f;
            return t =>
            {
                float a = (float)(2 * Math.PI * k * t);
                float env = fadeOut ? 1f - t : 1f;
                return new Vector3(strength.x * (float)Math.Sin(a),
                                   strength.y * (float)Math.Sin(a * (1f + 0.37f * spread) + Math.PI),
                                   strength.z * (float)Math.Sin(a * (1f - 0.29f * spread))) * env;
            };
        }
    }
}

// Stand-in for DOTween's ShortcutExtensions: the DO* shortcuts on Transform (move, rotate, scale,
// punch, shake) and DOKill on any component. Each shortcut's target is the component it is called on.
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // ---------------------------------------------------------------- helpers for every shortcut file

        internal static Tweener Value<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration,
                                         IValueOps<T> ops, bool snapping = false)
            => new ValueTweener<T>(getter, setter, endValue, duration, ops) { snapping = snapping, target = target };

        internal static Tweener Float(object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration,
                                      bool snapping = false)
            => Value(target, getter, setter, endValue, duration, ValueOps.Float, snapping);

        internal static Tweener Oscillate(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Func<float, Vector3> offset,
                                          float duration, bool snapping = false)
            => new OscillationTweener(getter, setter, offset, duration, snapping) { target = target };

        // ---------------------------------------------------------------- move

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => Value(target, () => target.position, x => target.position = x, endValue, duration, ValueOps.Vector3, snapping);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Float(target, () => target.position.y, x => { var p = target.position; p.y = x; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOMoveZ(this Transform target, float endValue, float duration, bool snapping = false)
            => Float(target, () => target.position.z, x => { var p = target.position; p.z = x; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => Value(target, () => target.localPosition, x => target.localPosition = x, endValue, duration, ValueOps.Vector3, snapping);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Float(target, () => target.localPosition.y, x => { var p = target.localPosition; p.y = x; target.localPosition = p; }, endValue, duration, snapping);

        // ---------------------------------------------------------------- rotate

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => new RotationTweener(() => target.rotation, x => target.rotation = x, endValue, duration, mode) { target = target };

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => new RotationTweener(() => target.localRotation, x => target.localRotation = x, endValue, duration, mode) { target = target };

        public static Tweener DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => new QuaternionTweener(() => target.rotation, x => target.rotation = x, endValue, duration) { target = target };

        // ---------------------------------------------------------------- scale

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => Value(target, () => target.localScale, x => target.localScale = x, endValue, duration, ValueOps.Vector3);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
            => Float(target, () => target.localScale.x, x => { var s = target.localScale; s.x = x; target.localScale = s; }, endValue, duration);

        // ---------------------------------------------------------------- punch (localScale)

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Oscillate(target, () => target.localScale, x => target.localScale = x, OscillationTweener.Punch(punch, vibrato, elasticity), duration);

        // ---------------------------------------------------------------- shake (localPosition)

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f,
                                              bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => target.DOShakePosition(duration, new Vector3(strength, strength, strength), vibrato, randomness, snapping, fadeOut, randomnessMode);

        /// <summary>
        /// randomnessMode is ignored in this stub. In DOTween, Harmonic mode gives a more balanced
        /// shake than Full.
        /// </summary>
        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f,
                                              bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Oscillate(target, () => target.localPosition, x => target.localPosition = x, OscillationTweener.Shake(strength, vibrato, randomness, fadeOut), duration, snapping);

        // ---------------------------------------------------------------- control by target

        /// <summary>Kills the tweens whose target is this component (DOTween.Kill(target)); returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}

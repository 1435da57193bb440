// Stand-in for the part of DOTween's UI module on the engine's own types: RectTransform (anchored
// position, size, shake of the anchored position) and CanvasGroup (alpha). The shortcuts on
// the UnityEngine.UI types are in DOTweenModuleUI.cs.
using UnityEngine;

namespace DG.Tweening
{
    public static partial class DOTweenModuleUI
    {
        // ---------------------------------------------------------------- CanvasGroup

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => ShortcutExtensions.Float(target, () => target.alpha, x => target.alpha = x, endValue, duration);

        // ---------------------------------------------------------------- RectTransform

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Value(target, () => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration, ValueOps.Vector2, snapping);

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Float(target, () => target.anchoredPosition.x,
                x => { var p = target.anchoredPosition; p.x = x; target.anchoredPosition = p; }, endValue, duration, snapping);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => ShortcutExtensions.Value(target, () => target.sizeDelta, x => target.sizeDelta = x, endValue, duration, ValueOps.Vector2, snapping);

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f,
                                               bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => target.DOShakeAnchorPos(duration, new Vector2(strength, strength), vibrato, randomness, snapping, fadeOut, randomnessMode);

        /// <summary>
        /// The shake here is a fixed sine pattern and randomnessMode is ignored, unlike DOTween,
        /// which shakes in random directions and treats Harmonic mode as a more balanced shake than
        /// Full.
        /// </summary>
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f,
                                               bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => ShortcutExtensions.Oscillate(target, () => target.anchoredPosition, x => target.anchoredPosition = x,
                OscillationTweener.Shake(strength, vibrato, randomness, fadeOut), duration, snapping);
    }
}

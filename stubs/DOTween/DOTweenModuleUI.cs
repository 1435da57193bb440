// Stand-in for DOTween's UI module on the UnityEngine.UI types: DOFade and DOColor on any Graphic
// (Image, Text, RawImage, and TMPro's TMP_Text, which is a MaskableGraphic) and DOFillAmount on Image.
// The RectTransform and CanvasGroup shortcuts are in DOTweenModuleUI.Core.cs.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static partial class DOTweenModuleUI
    {
        // ---------------------------------------------------------------- Graphic

        /// <summary>Tweens the colour's alpha only; the other channels stay as they are.</summary>
        public static Tweener DOFade(this Graphic target, float endValue, float duration)
            => ShortcutExtensions.Float(target, () => target.color.a, x => { var c = target.color; c.a = x; target.color = c; }, endValue, duration);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => ShortcutExtensions.Value(target, () => target.color, x => target.color = x, endValue, duration, ValueOps.Color);

        // ---------------------------------------------------------------- Image

        /// <summary>The end value is kept within 0..1, as DOTween does.</summary>
        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => ShortcutExtensions.Float(target, () => target.fillAmount, x => target.fillAmount = x, Mathf.Clamp01(endValue), duration);
    }
}

// Stand-in for DOTween's sprite module: DOFade and DOColor on a SpriteRenderer's color.
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleSprite
    {
        /// <summary>Tweens the alpha only; the other channels stay as they are.</summary>
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => ShortcutExtensions.Float(target, () => target.color.a, x => { var c = target.color; c.a = x; target.color = c; }, endValue, duration);

        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration)
            => ShortcutExtensions.Value(target, () => target.color, x => target.color = x, endValue, duration, ValueOps.Color);
    }
}

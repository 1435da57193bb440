// Stand-in for DOTween's EaseManager: the ease curves (Robert Penner's equations, as DOTween writes
// them), evaluated at a time within a duration. Flash eases are a plain on/off wave.
using System;
using UnityEngine;

namespace DG.Tweening
{
    internal static class EaseManager
    {
        private const float PiOver2 = Mathf.PI * 0.5f;
        private const float TwoPi = Mathf.PI * 2f;

        /// <summary>The eased fraction (0 at the start, 1 at the end; Back and Elastic go beyond) at time of duration.</summary>
        internal static float Evaluate(Ease ease, float time, float duration, float s, float period)
        {
            if (duration <= 0f) return 1f;
            if (time <= 0f && ease != Ease.INTERNAL_Zero) return 0f;
            if (time >= duration) time = duration;
            switch (ease)
            {
                case Ease.Linear: return time / duration;
                case Ease.InSine: return -(float)Math.Cos(time / duration * PiOver2) + 1f;
                case Ease.OutSine: return (float)Math.Sin(time / duration * PiOver2);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Mathf.PI * time / duration) - 1f);
                case Ease.InQuad: return (time /= duration) * time;
                case Ease.Unset:
                // INTERNAL_Custom is evaluated as OutQuad here, as Unset is. DOTween instead calls
                // the custom ease function or animation curve set on the tween.
                case Ease.INTERNAL_Custom:
                case Ease.OutQuad: return -(time /= duration) * (time - 2f);
                case Ease.InOutQuad:
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * time * time;
                    return -0.5f * ((--time) * (time - 2f) - 1f);
                case Ease.InCubic: return (time /= duration) * time * time;
                case Ease.OutCubic: return (time = time / duration - 1f) * time * time + 1f;
                case Ease.InOutCubic:
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * time * time * time;
                    return 0.5f * ((time -= 2f) * time * time + 2f);
                case Ease.InQuart: return (time /= duration) * time * time * time;
                case Ease.OutQuart: return -((time = time / duration - 1f) * time * time * time - 1f);
                case Ease.InOutQuart:
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * time * time * time * time;
                    return -0.5f * ((time -= 2f) * time * time * time - 2f);
                case Ease.InQuint: return (time /= duration) * time * time * time * time;
                case Ease.OutQuint: return (time = time / duration - 1f) * time * time * time * time + 1f;
                case Ease.InOutQuint:
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * time * time * time * time * time;
                    return 0.5f * ((time -= 2f) * time * time * time * time + 2f);
                case Ease.InExpo: return (float)Math.Pow(2, 10f * (time / duration - 1f));
                case Ease.OutExpo:
                    if (time == duration) return 1f;
                    return -(float)Math.Pow(2, -10f * time / duration) + 1f;
                case Ease.InOutExpo:
                    if (time == duration) return 1f;
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * (float)Math.Pow(2, 10f * (time - 1f));
                    return 0.5f * (-(float)Math.Pow(2, -10f * --time) + 2f);
                case Ease.InCirc: return -((float)Math.Sqrt(1f - (time /= duration) * time) - 1f);
                case Ease.OutCirc: return (float)Math.Sqrt(1f - (time = time / duration - 1f) * time);
                case Ease.InOutCirc:
                    if ((time /= duration * 0.5f) < 1f) return -0.5f * ((float)Math.Sqrt(1f - time * time) - 1f);
                    return 0.5f * ((float)Math.Sqrt(1f - (time -= 2f) * time) + 1f);
                case Ease.InElastic:
                {
                    if ((time /= duration) == 1f) return 1f;
                    if (period == 0f) period = duration * 0.3f;
                    float s0 = ElasticShift(ref s, period);
                    return -(s * (float)Math.Pow(2, 10f * (time -= 1f)) * (float)Math.Sin((time * duration - s0) * TwoPi / period));
                }
                case Ease.OutElastic:
                {
                    if ((time /= duration) == 1f) return 1f;
                    if (period == 0f) period = duration * 0.3f;
                    float s0 = ElasticShift(ref s, period);
                    return s * (float)Math.Pow(2, -10f * time) * (float)Math.Sin((time * duration - s0) * TwoPi / period) + 1f;
                }
                case Ease.InOutElastic:
                {
                    if ((time /= duration * 0.5f) == 2f) return 1f;
                    if (period == 0f) period = duration * (0.3f * 1.5f);
                    float s0 = ElasticShift(ref s, period);
                    if (time < 1f)
                        return -0.5f * (s * (float)Math.Pow(2, 10f * (time -= 1f)) * (float)Math.Sin((time * duration - s0) * TwoPi / period));
                    return s * (float)Math.Pow(2, -10f * (time -= 1f)) * (float)Math.Sin((time * duration - s0) * TwoPi / period) * 0.5f + 1f;
                }
                case Ease.InBack: return (time /= duration) * time * ((s + 1f) * time - s);
                case Ease.OutBack: return (time = time / duration - 1f) * time * ((s + 1f) * time + s) + 1f;
                case Ease.InOutBack:
                    if ((time /= duration * 0.5f) < 1f) return 0.5f * (time * time * (((s *= 1.525f) + 1f) * time - s));
                    return 0.5f * ((time -= 2f) * time * (((s *= 1.525f) + 1f) * time + s) + 2f);
                case Ease.InBounce: return BounceIn(time, duration);
                case Ease.OutBounce: return BounceOut(time, duration);
                case Ease.InOutBounce:
                    if (time < duration * 0.5f) return BounceIn(time * 2f, duration) * 0.5f;
                    return BounceOut(time * 2f - duration, duration) * 0.5f + 0.5f;
                // The period argument is ignored for every flash ease here. In DOTween it is the
                // ease's power in time, from -1 to 1, which weakens the flashes toward the end or
                // the start.
                case Ease.Flash: return FlashWave(time / duration, s);
                case Ease.InFlash: return FlashWave(time / duration, s) * (time / duration);
                case Ease.OutFlash: { float k = time / duration; return FlashWave(k, s) * (1f - k) + k; }
                case Ease.InOutFlash: return FlashWave(time / duration, s) * Mathf.SmoothStep(0f, 1f, time / duration);
                case Ease.INTERNAL_Zero: return 1f;
                default: return time / duration;
            }
        }

        private static float ElasticShift(ref float amplitude, float period)
        {
            if (amplitude < 1f) { amplitude = 1f; return period / 4f; }
            return period / TwoPi * (float)Math.Asin(1f / amplitude);
        }

        private static float BounceOut(float time, float duration)
        {
            if ((time /= duration) < 1f / 2.75f) return 7.5625f * time * time;
            if (time < 2f / 2.75f) return 7.5625f * (time -= 1.5f / 2.75f) * time + 0.75f;
            if (time < 2.5f / 2.75f) return 7.5625f * (time -= 2.25f / 2.75f) * time + 0.9375f;
            return 7.5625f * (time -= 2.625f / 2.75f) * time + 0.984375f;
        }

        private static float BounceIn(float time, float duration) => 1f - BounceOut(duration - time, duration);

        /// <summary>A plain flash: the value goes 0→1→0... over round(flashes) half-waves and ends on 1.</summary>
        private static float FlashWave(float k, float flashes)
        {
            int n = Math.Max(1, (int)Math.Round(flashes));
            if (n % 2 == 0) n++;
            if (k >= 1f) return 1f;
            return Math.Abs((float)Math.Sin(k * n * PiOver2));
        }
    }
}

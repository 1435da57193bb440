using TMPro;
using UnityEngine;

namespace ProjectDual.Localization
{
    /// <summary>
    /// 언어별 TMP 폰트 글로벌 설정 (FontSwitcher, LocalizedFont에서 사용).
    /// Resources/LocaleFontConfig 경로에서 자동 로드됨.
    /// </summary>
    public class LocaleFontConfig : ScriptableObject
    {
        [Header("Fonts")]
        [SerializeField] private TMP_FontAsset koreanFont;
        [SerializeField] private TMP_FontAsset englishFont;

        [Header("Size")]
        [Tooltip("영어 전환 시 폰트 크기 배율 (LocalizedFont adjustSize)")]
        [SerializeField] private float englishSizeMultiplier = 1f;

        public TMP_FontAsset KoreanFont => koreanFont;
        public TMP_FontAsset EnglishFont => englishFont;

        /// <summary>현재 언어의 폰트 (Ko 외의 언어는 영어 폰트)</summary>
        public TMP_FontAsset GetCurrentFont()
        {
            return Loc.IsKo ? koreanFont : englishFont;
        }

        /// <summary>현재 언어의 크기 배율 (한국어는 원래 크기)</summary>
        public float GetCurrentSizeMultiplier()
        {
            return Loc.IsKo ? 1f : englishSizeMultiplier;
        }

        // 싱글톤 (Resources 로드용)
        private static LocaleFontConfig _instance;
        public static LocaleFontConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load<LocaleFontConfig>("LocaleFontConfig");
                }
                return _instance;
            }
        }
    }
}

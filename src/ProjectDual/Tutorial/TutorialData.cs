using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Tutorial
{
    /// <summary>
    /// 단일 페이지 (판넬 내용)
    /// </summary>
    [System.Serializable]
    public class TutorialPage
    {
        public string title;       // 제목 (예: "적을 공격해 보세요!") — null이면 생략
        public string body;        // 본문
        public Sprite image;       // 참고 이미지
        public string imageName;   // Resources 이미지 이름

        private Sprite _cached;
        private bool _loaded;

        /// <summary>페이지 이미지 반환 (Resources 지연 로드 지원)</summary>
        public Sprite GetImage()
        {
            // A directly assigned sprite wins over imageName and is never cached.
            if (image != null) return image;
            // _loaded makes the Resources lookup run once per page instance, so a missing image
            // warns only once and then returns null.
            if (!string.IsNullOrEmpty(imageName) && !_loaded)
            {
                // Loaded from a Resources folder under "Tutorial/", e.g. imageName "hand" loads
                // "Tutorial/hand".
                _cached = Resources.Load<Sprite>("Tutorial/" + imageName);
                _loaded = true;
                if (_cached == null)
                    Debug.LogWarning($"[Tutorial] Image not found: Tutorial/{imageName}");
            }
            return _cached;
        }

        /// <summary>간편 생성 (제목/이미지 선택적)</summary>
        public static TutorialPage Create(string body, string imageName = null, string title = null)
        {
            return new TutorialPage { title = title, body = body, imageName = imageName };
        }
    }

    /// <summary>
    /// 튜토리얼 단계 정의
    ///
    /// ■ 판넬 설정 워크플로우
    ///   1. pages 리스트에 판넬 페이지 추가 → 모달 팝업
    ///   2. missionText + highlightTarget 설정 → 작은 토스트
    /// </summary>
    [System.Serializable]
    public class TutorialStep
    {
        [Header("Modal Pages (슬라이드)")]
        public List<TutorialPage> pages = new List<TutorialPage>();

        [Header("Mission Toast")]
        public string missionText;             // 예: "1라운드 끝내기"

        [Header("Highlight (토스트 단계)")]
        public HighlightTarget highlightTarget;
        /// <summary>
        /// -1 is the default; the overlay does not use this index to pick a target.
        /// </summary>
        public int highlightIndex = -1;

        // 레거시 호환 (Inspector에서 숨김)
        [HideInInspector] public string instructionText;     // 구이름: 판넬 제목
        [HideInInspector] public string subText;             // 구이름: 판넬 본문
        [HideInInspector] public Sprite tutorialImage;       // 구이름: 판넬 이미지
        [HideInInspector] public string tutorialImageName;   // 구이름: 판넬 이미지 이름

        [Header("Completion")]
        public TutorialTrigger trigger;
        public TutorialAction allowedActions;

        [Header("Card Type Filter")]
        public bool blockSpells;
        public bool blockUnits;

        [Header("Timing")]
        public float delayBefore = 0.3f;
        public bool waitForMyTurn = true;

        // ── 편의 프로퍼티 ──
        /// <summary>판넬 페이지가 있는지 (수동 단계)</summary>
        public bool HasModal => pages != null && pages.Count > 0;

        /// <summary>미션 텍스트가 있는지 (자동완료 단계)</summary>
        public bool HasMission => !string.IsNullOrEmpty(missionText);

        /// <summary>자동 완료 단계 여부</summary>
        public bool IsActionStep => trigger != TutorialTrigger.Manual;

        /// <summary>첫 페이지의 이미지 (하위 호환)</summary>
        public Sprite GetImage()
        {
            // Only the first page's image is returned; later pages are not consulted.
            if (pages != null && pages.Count > 0) return pages[0].GetImage();
            return tutorialImage; // 레거시 폴백
        }

        /// <summary>페이지 수</summary>
        public int PageCount => pages?.Count ?? 0;
    }
}

/*
 * Draws one chapter node on the campaign map and reports clicks with that chapter's id. Awake
 * wires the button to raise OnClicked with the chapter id stored by the latest Setup, so a click
 * before Setup carries null. Setup redraws the node from its arguments: the element sprite from
 * GetElementSprite, a localized or fallback title, the star text, three star images, the lock,
 * current and cleared overlays, button interactivity and a gray or white tint. Each visual is set
 * in both its on and off state, so Setup can be called again on the same node when progress
 * changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Cards;

namespace ProjectDual.UI.Campaign
{
    /// <summary>
    /// 캠페인 맵의 챕터 노드. 속성 아이콘 + 별 표시.
    /// </summary>
    public class ChapterNodeUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Button button;
        [SerializeField] private Image elementIcon;
        [SerializeField] private TMPro.TextMeshProUGUI chapterLabel;
        [SerializeField] private TMPro.TextMeshProUGUI starsText;
        [SerializeField] private GameObject lockOverlay;
        [SerializeField] private GameObject currentIndicator;
        [SerializeField] private GameObject clearedCheckmark;

        [Header("★ Star Images (3개, 순서대로)")]
        [SerializeField] private Image[] starImages = new Image[3];
        [SerializeField] private Sprite starFilledSprite;
        [SerializeField] private Sprite starEmptySprite;
        /// <summary>
        /// Four stage stars make one filled chapter star in the image row.
        /// </summary>
        private const int STAGE_STARS_PER_CHAPTER_STAR = 4; // 4스테이지 = 1챕터별

        [Header("Element Sprites (Inspector)")]
        [SerializeField] private Sprite fireSprite;
        [SerializeField] private Sprite waterSprite;
        [SerializeField] private Sprite natureSprite;
        [SerializeField] private Sprite darkSprite;
        [SerializeField] private Sprite lightSprite;

        private string _chapterId;

        public event Action<string> OnClicked;

        private void Awake()
        {
            // The lambda reads _chapterId when the click happens, not when Awake runs, so it
            // follows later Setup calls.
            button?.onClick.AddListener(() => OnClicked?.Invoke(_chapterId));
        }

        private void OnDestroy()
        {
            button?.onClick.RemoveAllListeners();
        }

        public void Setup(string chapterId, Element element, int stars, int maxStars,
                          bool unlocked, bool isCurrent, bool isCleared)
        {
            _chapterId = chapterId;
            gameObject.SetActive(true);

            // Element sprite
            if (elementIcon != null)
            {
                elementIcon.sprite = GetElementSprite(element);
            }

            // Label — 챕터 이름
            if (chapterLabel != null)
            {
                // The chapter title is looked up under a key built from the id. For "ch3" the key
                // is "campaign.ch3.title", and the fallback is "Chapter 3".
                string chLabel = chapterId.Replace("ch", "");
                string chTitle = Loc.Has($"campaign.{chapterId}.title")
                    ? Loc.Get($"campaign.{chapterId}.title") : $"Chapter {chLabel}";
                chapterLabel.text = chTitle;
            }

            // Stars text — "* 12/12" 형식
            if (starsText != null)
            {
                // maxStars is used only in this text; the star images below depend on stars alone.
                starsText.text = $"* {stars}/{maxStars}";
            }

            // ★ 별 이미지 — 획득한 만큼 채움 (스테이지 4개 = 별 1개)
            int filledCount = Mathf.Min(stars / STAGE_STARS_PER_CHAPTER_STAR, 3);
            for (int i = 0; i < starImages.Length; i++)
            {
                if (starImages[i] != null)
                {
                    // Locked nodes hide their star images entirely instead of showing them empty.
                    if (unlocked)
                    {
                        starImages[i].gameObject.SetActive(true);
                        starImages[i].sprite = (i < filledCount) ? starFilledSprite : starEmptySprite;
                    }
                    else
                    {
                        starImages[i].gameObject.SetActive(false); // 잠금 시 숨김
                    }
                }
            }

            // Lock
            if (lockOverlay != null) lockOverlay.SetActive(!unlocked);

            // Current indicator
            if (currentIndicator != null) currentIndicator.SetActive(isCurrent && unlocked && !isCleared);

            // Cleared checkmark
            if (clearedCheckmark != null) clearedCheckmark.SetActive(isCleared);

            // Interaction
            if (button != null) button.interactable = unlocked;

            // Gray if locked
            if (!unlocked)
            {
                if (elementIcon != null) elementIcon.color = Color.gray;
                if (starsText != null) starsText.color = Color.gray;
                if (chapterLabel != null) chapterLabel.color = Color.gray;
            }
            else
            {
                if (elementIcon != null) elementIcon.color = Color.white;
                if (starsText != null) starsText.color = Color.white;
                if (chapterLabel != null) chapterLabel.color = Color.white;
            }
        }

        /// <summary>
        /// An element with no case returns null, which leaves the icon without a sprite.
        /// </summary>
        private Sprite GetElementSprite(Element element)
        {
            switch (element)
            {
                case Element.Fire: return fireSprite;
                case Element.Water: return waterSprite;
                case Element.Nature: return natureSprite;
                case Element.Dark: return darkSprite;
                case Element.Light: return lightSprite;
                default: return null;
            }
        }
    }
}

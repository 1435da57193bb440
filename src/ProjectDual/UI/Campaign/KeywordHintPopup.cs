/*
 * Shows a keyword hint popup once per hint key and remembers it in PlayerPrefs. TryShow skips keys
 * whose flag is already set, looks up the name and description under the key plus ".name" and
 * ".desc", and shows the popup and writes the flag only when a description exists. Show fills the
 * texts, binds both buttons to Dismiss and plays fade and scale tweens. Dismiss fades the popup
 * out, deactivates it and raises OnDismissed. ResetAllHints clears the flags for a fixed list of
 * keyword keys.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Campaign
{
    /// <summary>
    /// 카드 최초 사용 시 키워드 힌트 팝업.
    /// 속성 상성 힌트 팝업(TutorialUI.elementHintPopup)과 동일한 스타일.
    /// 1회만 표시(PlayerPrefs), "알겠어요!" 버튼 또는 어둡게 된 배경 탭으로 닫기.
    /// </summary>
    public class KeywordHintPopup : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TextMeshProUGUI keywordNameText;
        [SerializeField] private TextMeshProUGUI keywordDescText;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button dimBackground;
        [SerializeField] private RectTransform popupBody;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.3f;
        [SerializeField] private float scaleFrom = 0.8f;
        public event Action OnDismissed;

        /// <summary>
        /// 힌트가 아직 표시되지 않았으면 표시.
        /// 표시했으면 PlayerPrefs에 기록하여 2회부터 스킵.
        /// </summary>
        public bool TryShow(string keywordHintKey)
        {
            // A null or empty key returns false and writes no flag.
            if (string.IsNullOrEmpty(keywordHintKey)) return false;

            string prefKey = "hint_shown_" + keywordHintKey;
            // A stored value of 1 means the hint was already shown; the default 0 covers keys that
            // have never been saved.
            if (PlayerPrefs.GetInt(prefKey, 0) == 1) return false;

            string nameKey = keywordHintKey + ".name";
            string descKey = keywordHintKey + ".desc";
            // A missing name falls back to the raw hint key. A missing description becomes empty,
            // and the next check then rejects it.
            string name = Loc.Has(nameKey) ? Loc.Get(nameKey) : keywordHintKey;
            string desc = Loc.Has(descKey) ? Loc.Get(descKey) : "";

            // Nothing is shown and no flag is saved, so a later call can still show the hint once
            // a description exists.
            if (string.IsNullOrEmpty(desc)) return false;

            Show(name, desc);
            // The flag is written only after the popup is shown, and it is saved at once.
            PlayerPrefs.SetInt(prefKey, 1);
            PlayerPrefs.Save();
            return true;
        }

        /// <summary>강제 표시 (테스트/시연용)</summary>
        public void Show(string keywordName, string description)
        {
            gameObject.SetActive(true);

            if (keywordNameText != null)
                keywordNameText.text = keywordName;
            if (keywordDescText != null)
                keywordDescText.text = description;

            // 버튼 리스너
            confirmButton?.onClick.RemoveAllListeners();
            confirmButton?.onClick.AddListener(Dismiss);
            dimBackground?.onClick.RemoveAllListeners();
            dimBackground?.onClick.AddListener(Dismiss);

            // 페이드 인 애니메이션
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                // SetUpdate(true) runs the tween on unscaled time, so it still plays when
                // Time.timeScale is 0.
                canvasGroup.DOFade(1f, fadeInDuration).SetUpdate(true);
            }
            if (popupBody != null)
            {
                // With scaleFrom 0.8, the body starts at 80% size and grows to full size,
                // overshooting slightly because of OutBack.
                popupBody.localScale = Vector3.one * scaleFrom;
                popupBody.DOScale(1f, fadeInDuration).SetEase(Ease.OutBack).SetUpdate(true);
            }
        }

        public void Dismiss()
        {
            // 페이드 아웃
            if (canvasGroup != null)
            {
                // Deactivation and OnDismissed wait for the 0.2-second fade; without a CanvasGroup
                // they happen at once.
                canvasGroup.DOFade(0f, 0.2f).SetUpdate(true).OnComplete(() =>
                {
                    gameObject.SetActive(false);
                    OnDismissed?.Invoke();
                });
            }
            else
            {
                gameObject.SetActive(false);
                OnDismissed?.Invoke();
            }
        }

        /// <summary>
        /// 모든 키워드 힌트를 다시 볼 수 있도록 PlayerPrefs 초기화 (개발/시연용).
        /// </summary>
        public static void ResetAllHints()
        {
            string[] keys = { "rush", "stealth", "taunt", "death_rattle", "provoke", "ranged", "airdrop", "fury" };
            foreach (var k in keys)
            {
                // These keys match TryShow's flags only for hint keys of the form "keyword." plus
                // the name, such as "hint_shown_keyword.rush"; flags for other hint keys stay set.
                PlayerPrefs.DeleteKey("hint_shown_keyword." + k);
            }
            PlayerPrefs.Save();
            Debug.Log("[KeywordHint] All hints reset");
        }
    }
}

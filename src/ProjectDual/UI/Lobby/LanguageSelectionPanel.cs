using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Localization;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// Language selection panel shown on first game startup.
    /// Saves selection to PlayerPrefs and applies via LocaleManager.
    /// </summary>
    public class LanguageSelectionPanel : MonoBehaviour
    {
        [Header("Visual")]
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI subtitleText;

        private const string LOCALE_PREF_KEY = "ProjectDual_Locale";

        public event System.Action OnLanguageSelected;

        /// <summary>
        /// Check if language has already been selected.
        /// </summary>
        public static bool NeedsLanguageSelection()
        {
            // An empty or missing value counts as unselected; any non-empty string saved under the
            // key skips the panel.
            return string.IsNullOrEmpty(PlayerPrefs.GetString(LOCALE_PREF_KEY, ""));
        }

        /// <summary>
        /// Show the selection panel.
        /// </summary>
        public void Show()
        {
            // Activated first so the text updates apply to a live panel.
            gameObject.SetActive(true);
            if (titleText != null)
                titleText.text = "언어 선택 / Select Language";
            if (subtitleText != null)
                subtitleText.text = "게임에서 사용할 언어를 선택하세요\nPlease select your preferred language";
        }

        /// <summary>
        /// Called by the Korean button.
        /// </summary>
        public void SelectKorean()
        {
            SelectLanguage(GameLanguage.Ko);
        }

        /// <summary>
        /// Called by the English button.
        /// </summary>
        public void SelectEnglish()
        {
            SelectLanguage(GameLanguage.En);
        }

        private void SelectLanguage(GameLanguage lang)
        {
            Debug.Log($"[LanguageSelection] Selected: {lang}");

            // Save to PlayerPrefs
            string langStr = lang == GameLanguage.Ko ? "ko" : "en";
            // Saved explicitly so the choice survives a crash before the normal PlayerPrefs flush.
            PlayerPrefs.SetString(LOCALE_PREF_KEY, langStr);
            PlayerPrefs.Save();

            // Apply to LocaleManager
            LocaleManager.Instance?.SetLocale(lang);

            // LocaleManager may be absent; the choice is still saved and applied on a later launch
            // from PlayerPrefs.
            gameObject.SetActive(false);
            OnLanguageSelected?.Invoke();
        }
    }
}

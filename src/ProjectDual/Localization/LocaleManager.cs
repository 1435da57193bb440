using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Localization
{
    /// <summary>
    /// 언어별 Locale 테이블 관리.
    /// 저장된 언어(PlayerPrefs "ProjectDual_Locale")를 읽고 Resources/Locale/{code}.json 테이블을 로드함.
    /// Boot 씬 AppRoot 하위에 배치 (AppRoot와 함께 유지됨).
    /// </summary>
    public class LocaleManager : MonoBehaviour
    {
        public static LocaleManager Instance { get; private set; }

        /// <summary>언어 변경 시 호출 (LocalizedText, LocalizedFont, FontSwitcher 갱신)</summary>
        public static event Action<GameLanguage> OnLocaleChanged;

        private const string LOCALE_PREF_KEY = "ProjectDual_Locale";
        private const string TABLE_PATH = "Locale/";

        [Serializable]
        private class LocaleEntry
        {
            public string key;
            public string value;
        }

        [Serializable]
        private class LocaleTable
        {
            public List<LocaleEntry> entries;
        }

        private readonly Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        private Dictionary<string, string> _current;

        /// <summary>현재 언어</summary>
        public GameLanguage CurrentLanguage { get; private set; } = GameLanguage.Ko;

        /// <summary>현재 언어 코드 ("ko" / "en")</summary>
        public string CurrentLanguageCode => CurrentLanguage == GameLanguage.En ? "en" : "ko";

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // 저장된 언어 (LanguageSelectionPanel이 "ko"/"en"으로 저장), 없으면 한국어
            CurrentLanguage = PlayerPrefs.GetString(LOCALE_PREF_KEY, "") == "en" ? GameLanguage.En : GameLanguage.Ko;
            _current = GetTable(CurrentLanguageCode);
            Debug.Log($"[LocaleManager] Locale: {CurrentLanguageCode} ({_current.Count} keys)");
        }

        /// <summary>언어 변경 후 테이블 교체, OnLocaleChanged 발생</summary>
        public void SetLocale(GameLanguage lang)
        {
            CurrentLanguage = lang;
            _current = GetTable(CurrentLanguageCode);
            Debug.Log($"[LocaleManager] Locale changed: {CurrentLanguageCode}");
            OnLocaleChanged?.Invoke(lang);
        }

        /// <summary>현재 언어로 조회. 없으면 키값 자체를 반환.</summary>
        public string Get(string key)
        {
            return _current.TryGetValue(key, out var value) ? value : key;
        }

        /// <summary>지정한 언어 코드로 조회. 없으면 키값 자체를 반환.</summary>
        public string Get(string key, string langCode)
        {
            return GetTable(langCode).TryGetValue(key, out var value) ? value : key;
        }

        /// <summary>조회한 메시지를 string.Format으로 포맷 ({0}, {1} ...)</summary>
        public string Format(string key, params object[] args)
        {
            return string.Format(Get(key), args);
        }

        public bool HasKey(string key)
        {
            return _current.ContainsKey(key);
        }

        private Dictionary<string, string> GetTable(string langCode)
        {
            if (_tables.TryGetValue(langCode, out var table))
                return table;

            table = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>(TABLE_PATH + langCode);
            if (asset == null)
            {
                Debug.LogWarning($"[LocaleManager] Locale table not found: Resources/{TABLE_PATH}{langCode}");
            }
            else
            {
                foreach (var entry in JsonUtility.FromJson<LocaleTable>(asset.text).entries)
                    table[entry.key] = entry.value;
            }

            _tables[langCode] = table;
            return table;
        }
    }
}

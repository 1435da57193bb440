/*
 * Keeps an ordered list of profile icons whose array index serves as the icon ID, and turns IDs
 * into sprites or full icon records. The lookups share one bounds check (null array, negative ID,
 * or ID past the end) and fall back to the fallback sprite or a placeholder record. Instance loads
 * the asset from Resources by name on first access and caches it.
 */
using UnityEngine;
using System;

namespace ProjectDual.Data
{
    /// <summary>
    /// 프로필 아이콘 목록 데이터베이스
    /// Resources/ProfileIconDatabase 경로에서 자동 로드됨
    /// </summary>
    [CreateAssetMenu(menuName = "ProjectDual/Profile Icon Database", fileName = "ProfileIconDatabase")]
    public class ProfileIconDatabaseSO : ScriptableObject
    {
        [Serializable]
        public struct ProfileIcon
        {
            [Tooltip("아이콘 이름 (표시용)")]
            public string name;

            [Tooltip("아이콘 스프라이트")]
            public Sprite sprite;

            [Tooltip("해금 조건 설명 (빈 문자열 = 기본 해금)")]
            public string unlockDescription;

            [Tooltip("기본 해금 여부")]
            public bool unlockedByDefault;
        }

        /// <summary>
        /// The default array holds one entry, so ID 0 exists on a newly created asset.
        /// </summary>
        [Header("Icons")]
        [Tooltip("인덱스 0 = 기본 아이콘. 나머지는 순서대로 ID 할당")]
        [SerializeField]
        private ProfileIcon[] icons = new ProfileIcon[]
        {
            new ProfileIcon { name = "기본", sprite = null, unlockedByDefault = true }
        };

        [Header("Fallback")]
        [Tooltip("아이콘을 찾지 못했을 때 사용할 기본 스프라이트")]
        [SerializeField]
        private Sprite fallbackSprite;

        // 프로필 아이콘 개수
        public int Count => icons?.Length ?? 0;

        // 폴백 스프라이트
        public Sprite FallbackSprite => fallbackSprite;

        /// <summary>
        /// ID로 아이콘 스프라이트 가져오기
        /// </summary>
        public Sprite GetSprite(int iconId)
        {
            if (icons == null || iconId < 0 || iconId >= icons.Length)
                return fallbackSprite;

            // An in-range ID whose sprite is unassigned also gets the fallback; the default entry
            // at ID 0 has a null sprite, so GetSprite(0) returns fallbackSprite.
            if (icons[iconId].sprite != null)
                return icons[iconId].sprite;

            return fallbackSprite;
        }

        /// <summary>
        /// ID로 아이콘 전체 정보 가져오기
        /// </summary>
        public ProfileIcon GetIcon(int iconId)
        {
            // Out-of-range IDs get a placeholder named "Unknown" that is marked unlocked, so
            // callers always receive a usable struct.
            if (icons == null || iconId < 0 || iconId >= icons.Length)
                return new ProfileIcon { name = "Unknown", sprite = fallbackSprite, unlockedByDefault = true };
            return icons[iconId];
        }

        /// <summary>
        /// 전체 아이콘 목록 가져오기
        /// </summary>
        public ProfileIcon[] GetAllIcons()
        {
            // This returns the serialized array itself, so a caller that writes into it changes
            // this asset's data.
            return icons ?? Array.Empty<ProfileIcon>();
        }

        /// <summary>
        /// 해금 아이콘 목록 가져오기 (전체 아이콘 반환)
        /// </summary>
        public ProfileIcon[] GetUnlockedIcons()
        {
            // No unlockedByDefault filtering happens here; the result matches GetAllIcons.
            if (icons == null) return Array.Empty<ProfileIcon>();
            return icons;
        }

        /// <summary>
        /// 유효한 아이콘 ID인지 확인
        /// </summary>
        public bool IsValidId(int iconId)
        {
            return icons != null && iconId >= 0 && iconId < icons.Length;
        }

        // 싱글톤 (Resources 로드용)
        private static ProfileIconDatabaseSO _instance;
        public static ProfileIconDatabaseSO Instance
        {
            get
            {
                if (_instance == null)
                {
                    // If no asset exists at that path, Load gives null, _instance stays null, and
                    // each later access tries the load again.
                    _instance = Resources.Load<ProfileIconDatabaseSO>("ProfileIconDatabase");
                }
                return _instance;
            }
        }
    }
}

using System;
using ProjectDual.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 개별 보상 아이템 슬롯 (아이콘 + 수량).
    /// UIReward 공통 컴포넌트. 이후 데일리퀘/이벤트 보상에도 재사용.
    ///
    /// 프리팹 구조:
    ///   [Root] RewardItemSlot
    ///     └ [Icon] Image
    ///     └ [Amount] TMP_Text
    ///     └ [Button] (optional, 툴팁/상세용)
    /// </summary>
    public class RewardItemSlot : MonoBehaviour
    {
        [SerializeField] private Image iconImage;
        [SerializeField] private TMPro.TMP_Text amountText;
        [SerializeField] private Button slotButton;

        [Header("Reward Type Sprites (프리팹에 1회 설정)")]
        [SerializeField] private Sprite goldSprite;
        [SerializeField] private Sprite dustSprite;
        [SerializeField] private Sprite gemsSprite;
        [SerializeField] private Sprite packSprite;
        [SerializeField] private Sprite cardSprite;

        private RewardItemInfo _info;
        public event Action<RewardItemInfo> OnClicked;

        /// <summary>
        /// 보상 정보로 슬롯 초기화.
        /// UIReward에서 RewardType + amount로 자동 매핑.
        /// </summary>
        public void Setup(RewardItemInfo info)
        {
            _info = info;

            // A null icon leaves whatever sprite the image already had.
            if (iconImage != null && info.Icon != null)
                iconImage.sprite = info.Icon;

            if (amountText != null)
                amountText.text = $"x{info.Amount:N0}";

            if (slotButton != null)
            {
                // All listeners are removed first, so repeated Setup calls on a pooled slot leave
                // exactly one click handler.
                slotButton.onClick.RemoveAllListeners();
                // The lambda reads _info when clicked, so it always passes the latest Setup data.
                slotButton.onClick.AddListener(() => OnClicked?.Invoke(_info));
            }
        }

        /// <summary>편의 메서드: RewardType + amount → 자동 Setup</summary>
        public void Setup(RewardType type, int amount)
        {
            var sprite = GetRewardSprite(type);
            var info = new RewardItemInfo(
                type.ToString(),
                $"{type} x{amount}",
                sprite,
                amount
            );
            Setup(info);
        }

        /// <summary>
        /// Each sprite is null unless assigned on the prefab, and a null sprite leaves the icon
        /// unchanged.
        /// </summary>
        public Sprite GetRewardSprite(RewardType type)
        {
            return type switch
            {
                RewardType.Gold => goldSprite,
                RewardType.Dust => dustSprite,
                RewardType.Gems => gemsSprite,
                RewardType.Pack => packSprite,
                RewardType.Card => cardSprite,
                _ => goldSprite
            };
        }
    }

    /// <summary>
    /// 보상 아이템 슬롯에 표시할 데이터.
    /// 추후 퀘스트/이벤트에서도 동일 구조로 사용.
    /// </summary>
    [System.Serializable]
    public class RewardItemInfo
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public int Amount;

        public RewardItemInfo(string name, string desc, Sprite icon, int amount)
        {
            Name = name;
            Description = desc;
            Icon = icon;
            Amount = amount;
        }
    }
}

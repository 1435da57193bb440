/*
 * Shows one face-down card slot in a gacha result screen and turns it face up to show the drawn
 * card. The expected order is Initialize, then SetCardResult, then SetInteractable(true) by the
 * caller. A click raises OnClicked with SlotIndex, and the caller then uses ShowFront and
 * optionally the rarity effects. ShowFront reads the stored CardResult's card definition and
 * fills, in turn, the artwork, name, cost, effect text, rarity visuals, element background, tribe
 * badge, unit stats and the new or duplicate status. Every serialized reference is null-checked
 * before use, so any of them can be left unassigned.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using ProjectDual.Cards;
using ProjectDual.Gacha;
using ProjectDual.Units;

namespace ProjectDual.UI.Shop
{
    /// <summary>
    /// 단일 가챠 카드 슬롯
    /// 뒷면(Back) + 앞면(Front) 상태를 가짐
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class GachaCardSlot : MonoBehaviour
    {
        /// <summary>
        /// backRoot and frontRoot are switched in opposite directions by ShowBack and ShowFront.
        /// </summary>
        [Header("Card Back (뒷면)")]
        [SerializeField] private GameObject backRoot;
        [SerializeField] private Image backImage;

        [Header("Card Front (앞면)")]
        [SerializeField] private GameObject frontRoot;
        [SerializeField] private Image artworkImage;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text effectText;   // 효과 설명 텍스트

        [Header("Stats Panel (소환 카드용)")]
        [SerializeField] private GameObject statsPanel;
        [SerializeField] private TMP_Text atkText;
        [SerializeField] private TMP_Text hpText;

        [Header("Rarity")]
        [SerializeField] private Image rarityGlow;
        [SerializeField] private Image rarityGemImage;      // 등급 보석 이미지
        [SerializeField] private Image rarityBorderImage;   // 카드 테두리 프레임

        /// <summary>
        /// A rarity not listed in GetGemSprite falls back to gemCommon.
        /// </summary>
        [Header("Rarity Gem Sprites")]
        [SerializeField] private Sprite gemCommon;
        [SerializeField] private Sprite gemRare;
        [SerializeField] private Sprite gemEpic;
        [SerializeField] private Sprite gemLegendary;

        /// <summary>
        /// The defaults use the same RGB values as GetGlowColor, so frame and glow match, but the
        /// glow uses its own alpha per rarity.
        /// </summary>
        [Header("Rarity Border Colors")]
        [SerializeField] private Color borderCommon = new Color(0.6f, 0.6f, 0.6f, 1f);
        [SerializeField] private Color borderRare = new Color(0.2f, 0.5f, 1f, 1f);
        [SerializeField] private Color borderEpic = new Color(0.7f, 0.3f, 0.9f, 1f);
        [SerializeField] private Color borderLegendary = new Color(1f, 0.8f, 0.2f, 1f);

        [Header("Element Background (속성)")]
        [SerializeField] private Image elementBackgroundImage;  // 속성 배경 이미지
        [SerializeField] private Sprite bgLight;
        [SerializeField] private Sprite bgDark;
        [SerializeField] private Sprite bgWater;
        [SerializeField] private Sprite bgFire;
        [SerializeField] private Sprite bgNature;
        [SerializeField] private Sprite bgNone;

        [Header("Tribe Badge (종족)")]
        [SerializeField] private Image tribeBadgeImage;     // 종족 뱃지 이미지
        [SerializeField] private Sprite tribeHuman;
        [SerializeField] private Sprite tribeMachine;
        [SerializeField] private Sprite tribeBeast;
        [SerializeField] private Sprite tribeDragon;
        [SerializeField] private Sprite tribeUndead;
        [SerializeField] private Sprite tribeElemental;
        [SerializeField] private Sprite tribeDemon;

        [Header("Status")]
        [SerializeField] private GameObject newBadge;           // NEW 배지
        /// <summary>
        /// Shows the localized new label in green for new cards, or "+" plus the dust value in gold
        /// for duplicates.
        /// </summary>
        [SerializeField] private TMP_Text statusText;           // +50 등 중복 표시

        // 상태
        private Button _button;
        private RectTransform _rectTransform;
        /// <summary>
        /// Set only by Initialize; it is the value passed to OnClicked.
        /// </summary>
        public int SlotIndex { get; private set; }
        /// <summary>
        /// Becomes true only when ShowFront finds a valid card definition. Initialize resets it,
        /// but ShowBack does not.
        /// </summary>
        public bool IsRevealed { get; private set; }
        public GachaCardResult CardResult { get; private set; }

        // 이벤트
        public event Action<int> OnClicked;

        /// <summary>
        /// Resolved lazily so callers get the component even before Awake has cached it.
        /// </summary>
        public RectTransform RectTransform
        {
            get
            {
                if (_rectTransform == null)
                    _rectTransform = GetComponent<RectTransform>();
                return _rectTransform;
            }
        }

        public Button Button
        {
            get
            {
                if (_button == null)
                    _button = GetComponent<Button>();
                return _button;
            }
        }

        /// <summary>
        /// The click listener added here is removed in OnDestroy, which keeps the pair balanced for
        /// the slot's lifetime.
        /// </summary>
        private void Awake()
        {
            _button = GetComponent<Button>();
            _rectTransform = GetComponent<RectTransform>();

            if (_button != null)
            {
                _button.onClick.AddListener(HandleClick);
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(HandleClick);
            }
        }

        private void HandleClick()
        {
            OnClicked?.Invoke(SlotIndex);
        }

        /// <summary>
        /// 슬롯 초기화 (뒷면 상태)
        /// </summary>
        public void Initialize(int index)
        {
            // Clears any previous result so the slot can be reused for a new draw.
            SlotIndex = index;
            IsRevealed = false;
            CardResult = default;

            ShowBack();
            // Clicks are blocked until the caller enables the slot.
            SetInteractable(false);
            HideStatus();
        }

        /// <summary>
        /// 카드 결과 설정 (아직 뒤집지 않음)
        /// </summary>
        public void SetCardResult(GachaCardResult result)
        {
            // Only stores the result; nothing visible changes until ShowFront.
            CardResult = result;
        }

        /// <summary>
        /// 뒷면 표시
        /// </summary>
        public void ShowBack()
        {
            if (backRoot != null) backRoot.SetActive(true);
            if (frontRoot != null) frontRoot.SetActive(false);
            // Glow, stats panel and tribe badge GameObjects are deactivated here; ApplyRarity,
            // ApplyUnitStats and ApplyTribeBadge turn them back on when the front is shown.
            if (rarityGlow != null) rarityGlow.gameObject.SetActive(false);
            if (statsPanel != null) statsPanel.SetActive(false);
            if (tribeBadgeImage != null) tribeBadgeImage.gameObject.SetActive(false);
            HideStatus();
        }

        /// <summary>
        /// 앞면 표시 (정적 - 애니메이션 없이)
        /// </summary>
        public void ShowFront()
        {
            var cardDef = CardResult.GetCardDef();
            // An invalid definition returns before any visual change, so the slot stays face down
            // and IsRevealed stays false.
            if (!cardDef.IsValid) return;

            IsRevealed = true;

            if (backRoot != null) backRoot.SetActive(false);
            if (frontRoot != null) frontRoot.SetActive(true);

            // 카드 정보 채우기
            if (artworkImage != null && cardDef.artwork != null)
            {
                artworkImage.sprite = cardDef.artwork;
            }

            if (nameText != null)
            {
                nameText.text = cardDef.LocalizedName;
            }

            if (costText != null)
            {
                costText.text = cardDef.cost.ToString();
            }

            // 효과 설명 표시
            ApplyEffectText(cardDef);

            // 등급에 따른 효과
            ApplyRarity(CardResult.rarity);

            // 속성 배경 표시
            ApplyElementBackground(cardDef.GetElement());

            // 종족 뱃지 표시
            ApplyTribeBadge(cardDef.GetTribe());

            // 유닛 스탯 표시 (소환 카드인 경우)
            ApplyUnitStats(cardDef);

            // 상태 표시 (NEW / 중복)
            ShowStatus();
        }

        /// <summary>
        /// 카드 효과 설명 텍스트 적용
        /// </summary>
        private void ApplyEffectText(CardDef cardDef)
        {
            if (effectText == null) return;

            string effectDesc = GetEffectDescription(cardDef);
            effectText.text = effectDesc;
            // An empty description hides the text object rather than showing a blank area.
            effectText.gameObject.SetActive(!string.IsNullOrEmpty(effectDesc));
        }

        /// <summary>
        /// 카드의 효과 설명 텍스트 생성
        /// </summary>
        private string GetEffectDescription(CardDef cardDef)
        {
            // Lines are joined with a newline only between entries. For example, two valid
            // non-summon card effects plus one unit effect give three lines and no trailing break.
            var sb = new StringBuilder();

            // 카드 자체 효과
            if (cardDef.effects != null)
            {
                foreach (var effect in cardDef.effects)
                {
                    // Summon effects and invalid effects are left out of the text.
                    if (effect.type == EffectType.Summon) continue; // 소환은 내부 효과
                    if (!effect.IsValid) continue;

                    if (sb.Length > 0) sb.Append("\n");
                    sb.Append(effect.GetDescription());
                }
            }

            // 소환 유닛 효과 (유닛에 예약된 효과)
            if (cardDef.IsSummonCard)
            {
                // A summon card's unit effects are added after the card's own effects.
                var unitEffects = UnitContent.GetEffects(cardDef.SummonUnitType);
                if (unitEffects != null)
                {
                    foreach (var effect in unitEffects)
                    {
                        if (effect.type == EffectType.Summon) continue;
                        if (!effect.IsValid) continue;

                        if (sb.Length > 0) sb.Append("\n");
                        sb.Append(effect.GetDescription());
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 등급에 따른 프레임/효과 적용
        /// </summary>
        private void ApplyRarity(Rarity rarity)
        {
            // 글로우 효과
            if (rarityGlow != null)
            {
                rarityGlow.gameObject.SetActive(true);
                rarityGlow.color = GetGlowColor(rarity);
            }

            // 등급 보석 이미지
            if (rarityGemImage != null)
            {
                rarityGemImage.gameObject.SetActive(true);
                rarityGemImage.sprite = GetGemSprite(rarity);
            }

            // 테두리 색상
            if (rarityBorderImage != null)
            {
                rarityBorderImage.color = GetBorderColor(rarity);
            }
        }

        /// <summary>
        /// 등급에 따른 보석 이미지 반환
        /// </summary>
        private Sprite GetGemSprite(Rarity rarity)
        {
            // Unlisted rarities fall back to the Common gem.
            return rarity switch
            {
                Rarity.Common => gemCommon,
                Rarity.Rare => gemRare,
                Rarity.Epic => gemEpic,
                Rarity.Legendary => gemLegendary,
                _ => gemCommon
            };
        }

        /// <summary>
        /// 등급에 따른 테두리 색상 반환
        /// </summary>
        private Color GetBorderColor(Rarity rarity)
        {
            return rarity switch
            {
                Rarity.Common => borderCommon,
                Rarity.Rare => borderRare,
                Rarity.Epic => borderEpic,
                Rarity.Legendary => borderLegendary,
                _ => borderCommon
            };
        }

        /// <summary>
        /// 등급에 따른 글로우 색상 반환
        /// </summary>
        private Color GetGlowColor(Rarity rarity)
        {
            // The glow alpha rises with rarity, from 0.3 for Common to 0.8 for Legendary. Unlisted
            // rarities get a fully transparent glow.
            return rarity switch
            {
                Rarity.Common => new Color(0.6f, 0.6f, 0.6f, 0.3f),
                Rarity.Rare => new Color(0.2f, 0.5f, 1f, 0.5f),
                Rarity.Epic => new Color(0.7f, 0.3f, 0.9f, 0.6f),
                Rarity.Legendary => new Color(1f, 0.8f, 0.2f, 0.8f),
                _ => Color.clear
            };
        }

        /// <summary>
        /// 속성에 따른 배경 이미지 적용
        /// </summary>
        private void ApplyElementBackground(Element element)
        {
            if (elementBackgroundImage == null) return;

            // inspector에서 할당된 스프라이트 선택
            Sprite sprite = element switch
            {
                Element.Light => bgLight,
                Element.Dark => bgDark,
                Element.Water => bgWater,
                Element.Fire => bgFire,
                Element.Nature => bgNature,
                _ => bgNone
            };

            // If the chosen sprite is missing, the image falls back to bgNone. If bgNone is also
            // unassigned, the image is disabled and the old sprite is left in place.
            if (sprite != null)
            {
                elementBackgroundImage.sprite = sprite;
                elementBackgroundImage.enabled = true;
            }
            else
            {
                // 등록되지 않은 경우 none 이미지 또는 완전 투명
                elementBackgroundImage.enabled = (bgNone != null);
                if (bgNone != null) elementBackgroundImage.sprite = bgNone;
            }
        }

        /// <summary>
        /// 종족에 따른 뱃지 적용
        /// </summary>
        private void ApplyTribeBadge(Tribe tribe)
        {
            if (tribeBadgeImage == null) return;

            // None and All show no badge.
            if (tribe == Tribe.None || tribe == Tribe.All)
            {
                tribeBadgeImage.enabled = false;
                return;
            }

            Sprite sprite = tribe switch
            {
                Tribe.Human => tribeHuman,
                Tribe.Machine => tribeMachine,
                Tribe.Beast => tribeBeast,
                Tribe.Dragon => tribeDragon,
                Tribe.Undead => tribeUndead,
                Tribe.Elemental => tribeElemental,
                Tribe.Demon => tribeDemon,
                _ => null
            };

            if (sprite != null)
            {
                tribeBadgeImage.sprite = sprite;
                tribeBadgeImage.enabled = true;
                // The GameObject has to be reactivated here because ShowBack deactivates it and
                // not just the Image component.
                tribeBadgeImage.gameObject.SetActive(true);
            }
            else
            {
                tribeBadgeImage.enabled = false;
            }
        }

        /// <summary>
        /// 유닛 스탯 적용 (소환 카드인 경우)
        /// </summary>
        private void ApplyUnitStats(CardDef cardDef)
        {
            if (statsPanel == null) return;

            if (!cardDef.IsSummonCard)
            {
                statsPanel.SetActive(false);
                return;
            }

            int unitType = cardDef.SummonUnitType;
            // If no unit definition is found, the panel is hidden instead of showing stale
            // numbers.
            if (UnitContent.TryGetDef(unitType, out var unitDef))
            {
                statsPanel.SetActive(true);
                if (atkText != null) atkText.text = unitDef.atk.ToString();
                if (hpText != null) hpText.text = unitDef.maxHp.ToString();
            }
            else
            {
                statsPanel.SetActive(false); // Fallback
            }
        }

        /// <summary>
        /// 상태 표시 (NEW / 중복)
        /// </summary>
        private void ShowStatus()
        {
            // isNew is checked first, so a result flagged both new and duplicate shows only the
            // new label.
            if (CardResult.isNew)
            {
                if (newBadge != null) newBadge.SetActive(true);
                if (statusText != null)
                {
                    statusText.gameObject.SetActive(true);
                    statusText.text = Loc.Get("shop.new_label");
                    statusText.color = new Color(0.2f, 1f, 0.4f);
                }
            }
            else if (CardResult.isDuplicate)
            {
                if (newBadge != null) newBadge.SetActive(false);
                if (statusText != null)
                {
                    statusText.gameObject.SetActive(true);
                    // For example, a dustValue of 50 displays "+50".
                    statusText.text = $"+{CardResult.dustValue}";
                    statusText.color = new Color(0.9f, 0.7f, 0.3f);
                }
            }
            else
            {
                // A result that is neither new nor a duplicate shows no status at all.
                HideStatus();
            }
        }

        /// <summary>
        /// 상태 표시 숨기기
        /// </summary>
        public void HideStatus()
        {
            if (newBadge != null) newBadge.SetActive(false);
            if (statusText != null) statusText.gameObject.SetActive(false);
        }

        /// <summary>
        /// 클릭 가능 상태 설정
        /// </summary>
        public void SetInteractable(bool interactable)
        {
            // Goes through the lazy Button property, so it works even if Awake has not run.
            if (Button != null)
                Button.interactable = interactable;
        }

        /// <summary>
        /// 전설 등급 특수 이펙트
        /// </summary>
        public void PlayLegendaryEffect()
        {
            // Does nothing unless the card is Legendary. The glow fades toward full alpha over
            // 0.25s, and 4 yoyo loops (up, down, up, down) take 1s and return to the alpha
            // ApplyRarity set. At the same time the slot scale is punched by 0.12 for 0.5s with
            // vibrato 3.
            if (CardResult.rarity != Rarity.Legendary) return;

            if (rarityGlow != null)
            {
                rarityGlow.DOFade(1f, 0.25f)
                    .SetLoops(4, LoopType.Yoyo)
                    .SetEase(Ease.InOutSine);
            }

            RectTransform.DOPunchScale(Vector3.one * 0.12f, 0.5f, 3, 1f);
        }

        /// <summary>
        /// 영웅 등급 특수 이펙트
        /// </summary>
        public void PlayEpicEffect()
        {
            // Does nothing unless the card is Epic. Two 0.2s yoyo loops take the glow up to 0.9
            // alpha and back to its starting value, 0.4s in all.
            if (CardResult.rarity != Rarity.Epic) return;

            if (rarityGlow != null)
            {
                rarityGlow.DOFade(0.9f, 0.2f)
                    .SetLoops(2, LoopType.Yoyo);
            }
        }
    }
}

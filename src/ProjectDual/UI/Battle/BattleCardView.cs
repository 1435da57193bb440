/*
 * Renders one card slot in a battle hand in one of three states: empty, face-down back, or face-up
 * card with name, cost, effect text, artwork, unit stats, element background, tribe icon, effect
 * icons and rarity. Callers first call Bind to attach a slot index and callbacks, then call
 * SetCard, SetBack or SetEmpty on each refresh; clicks and long presses report that slot index
 * back. OnPointerDown, OnPointerUp and Update share timing flags, so a long press fires once per
 * press and suppresses the click that follows it. Mulligan selection is a separate tint layered on
 * the card, and SetEmpty and SetBack clear it.
 */
using DG.Tweening;
using ProjectDual.Cards;
using ProjectDual.Units;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    public class BattleCardView : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [Header("Wiring")]
        [SerializeField] Button button;

        [Header("Visual")]
        [SerializeField] Image artworkImage;
        [SerializeField] Image cardBackSprite;
        [SerializeField] TMP_Text nameText;
        [SerializeField] TMP_Text costText;
        [SerializeField] TMP_Text effectText;
        [SerializeField] GameObject highlight;
        [SerializeField] CanvasGroup canvasGroup;

        [Header("Unit Stats")]
        [SerializeField] TMP_Text atkText;
        [SerializeField] TMP_Text hpText;
        [SerializeField] GameObject statsContainer;

        [Header("Mulligan")]
        [SerializeField] GameObject mulliganSelectMark;
        [SerializeField] Image mulliganBorderImage;
        /// <summary>
        /// Tint applied to mulliganBorderImage while the card is marked for replacement; the
        /// image's own color is restored on deselect.
        /// </summary>
        [SerializeField] Color mulliganSelectedColor = new Color(1f, 0.3f, 0.3f, 1f);

        [Header("Element Background")]
        [Tooltip("속성에 따라 변경되는 카드 배경")]
        [SerializeField] Image elementBackgroundImage;
        [SerializeField] Sprite bgLight;
        [SerializeField] Sprite bgDark;
        [SerializeField] Sprite bgWater;
        [SerializeField] Sprite bgFire;
        [SerializeField] Sprite bgNature;
        /// <summary>
        /// Fallback background used for unmapped elements, for missing element sprites, and for
        /// empty or face-down slots.
        /// </summary>
        [SerializeField] Sprite bgNone;

        [Header("Tribe Icon")]
        [Tooltip("종족 아이콘 (우상단)")]
        [SerializeField] Image tribeIconImage;
        [SerializeField] Sprite tribeHuman;
        [SerializeField] Sprite tribeMachine;
        [SerializeField] Sprite tribeBeast;
        [SerializeField] Sprite tribeDragon;
        [SerializeField] Sprite tribeUndead;
        [SerializeField] Sprite tribeElemental;
        [SerializeField] Sprite tribeDemon;

        [Header("Effect Icons")]
        [Tooltip("효과 아이콘 컨테이너 (하단 ATK/HP 사이)")]
        [SerializeField] GameObject effectIconsContainer;
        [SerializeField] Image effectIcon1;
        [SerializeField] Image effectIcon2;
        [SerializeField] Image effectIcon3;

        [Header("Effect Icon Sprites")]
        [SerializeField] Sprite iconPlay;
        [SerializeField] Sprite iconTestament;
        [SerializeField] Sprite iconTaunt;
        [SerializeField] Sprite iconCharge;
        [SerializeField] Sprite iconPoison;
        [SerializeField] Sprite iconDivineShield;
        [SerializeField] Sprite iconLifesteal;
        [SerializeField] Sprite iconStealth;
        [SerializeField] Sprite iconSpellDamage;

        [Header("Rarity")]
        [Tooltip("레어도 보석 이미지 (코스트 옆 또는 카드 중앙 하단)")]
        [SerializeField] Image rarityGemImage;
        [Tooltip("레어도 테두리 이미지 (카드 전체 테두리)")]
        [SerializeField] Image rarityBorderImage;

        [Header("Rarity Gem Sprites")]
        [SerializeField] Sprite gemCommon;
        [SerializeField] Sprite gemRare;
        [SerializeField] Sprite gemEpic;
        [SerializeField] Sprite gemLegendary;

        [Header("Rarity Border Colors")]
        [SerializeField] Color borderCommon = new Color(0.6f, 0.6f, 0.6f, 1f);
        [SerializeField] Color borderRare = new Color(0.2f, 0.5f, 1f, 1f);
        [SerializeField] Color borderEpic = new Color(0.7f, 0.3f, 0.9f, 1f);
        [SerializeField] Color borderLegendary = new Color(1f, 0.8f, 0.2f, 1f);

        /// <summary>
        /// Stays -1 until Bind runs, so callbacks invoked before binding would report -1.
        /// </summary>
        private int _slotIndex = -1;
        private Action<int> _onClick;
        private Action<int> _onLongPress;
        private Action _onLongPressRelease;
        private bool _isMulliganSelected = false;
        /// <summary>
        /// Captured lazily on the first mulligan selection; the default (all-zero) color is treated
        /// as "not yet captured".
        /// </summary>
        private Color _originalBorderColor;

        public Button Button => button;

        public bool IsMulliganSelected => _isMulliganSelected;

        /// <summary>
        /// Measured in seconds of unscaled time, so a paused or slowed timeScale does not delay the
        /// long press.
        /// </summary>
        const float LongPressThreshold = 0.4f;
        float _pointerDownTime;
        bool _isPointerDown;
        bool _longPressTriggered;

        // Bind
        public void Bind(int slotIndex, Action<int> onClick, Action<int> onLongPress = null, Action onLongPressRelease = null)
        {
            // Bind may be called again for the same view; the callbacks are simply overwritten.
            _slotIndex = slotIndex;
            _onClick = onClick;
            _onLongPress = onLongPress;
            _onLongPressRelease = onLongPressRelease;
            if (button != null)
            {
                // Removing listeners first keeps repeated Bind calls from stacking handlers, which
                // would make one click invoke OnButtonClick several times.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnButtonClick);
            }
        }

        void OnButtonClick()
        {
            // The flag stays true from the long press until the next pointer down, so the Button
            // click raised on release after a long press is swallowed.
            if (_longPressTriggered)
                return;
            _onClick?.Invoke(_slotIndex);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Resetting the trigger flag here is what allows a fresh short press to click again
            // after an earlier long press.
            _pointerDownTime = Time.unscaledTime;
            _isPointerDown = true;
            _longPressTriggered = false;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _isPointerDown = false;
            // The release callback runs only if a long press actually fired; a short tap calls
            // only the click path.
            if (_longPressTriggered)
                _onLongPressRelease?.Invoke();
        }

        void Update()
        {
            // Polled every frame while the pointer is held. Example: press at t=10.0, so at t=10.4
            // the difference reaches 0.4, the long press fires, and _isPointerDown is cleared so
            // it cannot fire again for this press.
            if (!_isPointerDown || _longPressTriggered)
                return;
            if (Time.unscaledTime - _pointerDownTime >= LongPressThreshold)
            {
                _longPressTriggered = true;
                _isPointerDown = false;
                _onLongPress?.Invoke(_slotIndex);
            }
        }

        // SetEmpty
        public void SetEmpty(bool selected = false)
        {
            // Blanks every visual part of the slot; the button is disabled and alpha is 0, so the
            // slot is invisible and not clickable.
            if (nameText != null)
                nameText.text = "";

            if (costText != null)
                costText.text = "";

            if (effectText != null)
                effectText.text = "";

            if (artworkImage != null)
            {
                artworkImage.sprite = null;
                artworkImage.enabled = false;
            }

            if (cardBackSprite != null)
                cardBackSprite.enabled = false;

            if (highlight != null)
                highlight.SetActive(selected);

            // The Hide helpers each return a part to its neutral state, so content from a
            // previously shown card never survives.
            HideUnitStats();

            HideElementBackground();
            HideTribeIcon();
            HideEffectIcons();
            HideRarity();

            SetMulliganSelected(false);

            if (button != null)
                button.interactable = false;

            // Alpha 0 makes the slot invisible while it still occupies its place in the layout.
            if (canvasGroup != null)
                canvasGroup.alpha = 0f;
        }

        // SetCard
        public void SetCard(in CardDef def, bool selected, bool canInteract, bool affordable)
        {
            if (nameText != null)
                nameText.text = def.LocalizedName;

            if (costText != null)
                costText.text = def.cost.ToString();

            if (effectText != null)
                effectText.text = GetEffectDescription(def);

            // The card back is turned off here because SetBack may have enabled it on an earlier
            // refresh.
            if (cardBackSprite != null)
                cardBackSprite.enabled = false;

            // Summon cards take their picture and ATK/HP from UnitContent via the summoned unit
            // type; other cards use their own artwork and hide the stats.
            if (def.IsSummonCard)
            {
                Sprite unitSprite = UnitContent.GetSprite(def.SummonUnitType);
                if (artworkImage != null)
                {
                    artworkImage.sprite = unitSprite;
                    // The image is disabled when there is no sprite, so Unity does not draw its
                    // default white rectangle.
                    artworkImage.enabled = unitSprite != null;
                }

                ShowUnitStats(def);
            }
            else
            {
                if (artworkImage != null)
                {
                    artworkImage.sprite = def.artwork;
                    artworkImage.enabled = def.artwork != null;
                }

                HideUnitStats();
            }

            // Each Apply step resets its part from the current card, so any order of SetCard calls
            // leaves no leftovers.
            ApplyElementBackground(def.GetElement());
            ApplyTribeIcon(def.GetTribe());
            ApplyEffectIcons(def);
            ApplyRarity(def.rarity);

            if (highlight != null)
                highlight.SetActive(selected);

            // Sets both clickability and dimming; see SetInteractable for the alpha levels.
            SetInteractable(canInteract, affordable);
        }

        void ApplyElementBackground(Element element)
        {
            if (elementBackgroundImage == null)
                return;

            // Any element not listed, including a "none" value, falls to bgNone.
            Sprite sprite = element switch
            {
                Element.Light => bgLight,
                Element.Dark => bgDark,
                Element.Water => bgWater,
                Element.Fire => bgFire,
                Element.Nature => bgNature,
                _ => bgNone
            };

            // If the mapped sprite is unassigned, it falls back to bgNone, and the image is hidden
            // only when bgNone is also missing.
            if (sprite != null)
            {
                elementBackgroundImage.sprite = sprite;
                elementBackgroundImage.enabled = true;
            }
            else
            {
                elementBackgroundImage.enabled = bgNone != null;
                if (bgNone != null)
                    elementBackgroundImage.sprite = bgNone;
            }
        }

        void HideElementBackground()
        {
            // Unlike the tribe icon, the background is shown with bgNone when one exists, so empty
            // and face-down slots keep a neutral frame.
            if (elementBackgroundImage != null)
            {
                if (bgNone != null)
                {
                    elementBackgroundImage.sprite = bgNone;
                    elementBackgroundImage.enabled = true;
                }
                else
                {
                    elementBackgroundImage.enabled = false;
                }
            }
        }

        void ApplyTribeIcon(Tribe tribe)
        {
            if (tribeIconImage == null)
                return;

            // Tribes not listed map to null, which hides the icon rather than showing a stale one.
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
                tribeIconImage.sprite = sprite;
                tribeIconImage.enabled = true;
            }
            else
            {
                tribeIconImage.enabled = false;
            }
        }

        void HideTribeIcon()
        {
            if (tribeIconImage != null)
                tribeIconImage.enabled = false;
        }

        /// <summary>
        /// Collects at most one icon per kind, in this order: the card's own effects, then the
        /// summoned unit's effects, then the unit's taunt, charge and stealth flags. Only the first
        /// three are shown. Example: a card with an OnPlay and an OnDeath effect whose unit has
        /// taunt and stealth yields [play, testament, taunt, stealth], and stealth is dropped.
        /// </summary>
        void ApplyEffectIcons(in CardDef def)
        {
            // Hiding first ensures icon slots from a previous card don't linger when this card has
            // fewer icons. Without a container the method stops here and no icons are shown.
            HideEffectIcons();

            if (effectIconsContainer == null)
                return;

            List<Sprite> icons = new List<Sprite>();
            bool hasPlay = false;
            bool hasTestament = false;
            bool hasTaunt = false;
            bool hasCharge = false;

            if (def.effects != null)
            {
                foreach (CardEffectEntry effect in def.effects)
                {
                    ProcessEffectForIcon(effect, ref hasPlay, ref hasTestament, ref hasTaunt, ref hasCharge, icons);
                }
            }

            if (def.IsSummonCard)
            {
                int unitType = def.SummonUnitType;
                List<CardEffectEntry> unitEffects = UnitContent.GetEffects(unitType);

                if (unitEffects != null)
                {
                    foreach (CardEffectEntry effect in unitEffects)
                    {
                        ProcessEffectForIcon(effect, ref hasPlay, ref hasTestament, ref hasTaunt, ref hasCharge, icons);
                    }
                }

                // ProcessEffectForIcon only ever sets the play and testament flags, so taunt and
                // charge are added only in this keyword section.
                if (!hasTaunt && UnitContent.HasTaunt(unitType) && iconTaunt != null)
                {
                    hasTaunt = true;
                    icons.Add(iconTaunt);
                }

                if (!hasCharge && UnitContent.HasCharge(unitType) && iconCharge != null)
                {
                    hasCharge = true;
                    icons.Add(iconCharge);
                }

                // Stealth has no flag because this is the only place that can add it.
                if (UnitContent.HasStealth(unitType) && iconStealth != null)
                {
                    icons.Add(iconStealth);
                }
            }

            if (icons.Count > 0)
            {
                effectIconsContainer.SetActive(true);

                // Each slot is filled only when both the image and enough icons exist; extra icons
                // beyond three are ignored.
                if (effectIcon1 != null && icons.Count >= 1)
                {
                    effectIcon1.sprite = icons[0];
                    effectIcon1.enabled = true;
                }
                if (effectIcon2 != null && icons.Count >= 2)
                {
                    effectIcon2.sprite = icons[1];
                    effectIcon2.enabled = true;
                }
                if (effectIcon3 != null && icons.Count >= 3)
                {
                    effectIcon3.sprite = icons[2];
                    effectIcon3.enabled = true;
                }
            }
            else
            {
                effectIconsContainer.SetActive(false);
            }
        }

        void HideEffectIcons()
        {
            if (effectIcon1 != null)
                effectIcon1.enabled = false;
            if (effectIcon2 != null)
                effectIcon2.enabled = false;
            if (effectIcon3 != null)
                effectIcon3.enabled = false;
            if (effectIconsContainer != null)
                effectIconsContainer.SetActive(false);
        }

        void ProcessEffectForIcon(in CardEffectEntry effect, ref bool hasPlay, ref bool hasTestament, ref bool hasTaunt, ref bool hasCharge, List<Sprite> icons)
        {
            // Invalid entries and the Summon effect itself produce no icon, because the summon is
            // what the card does and not an ability of the unit.
            if (!effect.IsValid)
                return;

            if (effect.type == EffectType.Summon)
                return;

            // Triggers other than OnPlay, OnAttack and OnDeath produce no icon.
            switch (effect.trigger)
            {
                case EffectTrigger.OnPlay:
                // Triggering on an attack shares the same icon as on-play effects.
                case EffectTrigger.OnAttack:
                    if (!hasPlay && iconPlay != null)
                    {
                        hasPlay = true;
                        icons.Add(iconPlay);
                    }
                    break;

                case EffectTrigger.OnDeath:
                    if (!hasTestament && iconTestament != null)
                    {
                        hasTestament = true;
                        icons.Add(iconTestament);
                    }
                    break;
            }
        }

        void ShowUnitStats(in CardDef def)
        {
            // Guards direct calls; SetCard only calls this for summon cards anyway.
            if (!def.IsSummonCard)
                return;

            // Shows the unit's base attack and maximum HP from UnitContent, not any in-battle
            // values.
            int atk = UnitContent.GetAtk(def.SummonUnitType);
            int hp = UnitContent.GetMaxHp(def.SummonUnitType);

            if (atkText != null)
                atkText.text = atk.ToString();

            if (hpText != null)
                hpText.text = hp.ToString();

            if (statsContainer != null)
                statsContainer.SetActive(true);
        }

        void HideUnitStats()
        {
            if (atkText != null)
                atkText.text = "";

            if (hpText != null)
                hpText.text = "";

            if (statsContainer != null)
                statsContainer.SetActive(false);
        }

        string GetEffectDescription(in CardDef def)
        {
            // Joins descriptions with newlines, card effects first and then the summoned unit's
            // effects, skipping invalid and Summon entries. A newline is added only between
            // entries, so two effects give "A\nB", and no effects give an empty string.
            StringBuilder sb = new StringBuilder();

            if (def.effects != null && def.effects.Count > 0)
            {
                for (int i = 0; i < def.effects.Count; i++)
                {
                    CardEffectEntry effect = def.effects[i];
                    if (!effect.IsValid || effect.type == EffectType.Summon)
                        continue;

                    if (sb.Length > 0)
                        sb.Append("\n");

                    sb.Append(effect.GetDescription());
                }
            }

            if (def.IsSummonCard)
            {
                int unitType = def.SummonUnitType;
                List<CardEffectEntry> unitEffects = UnitContent.GetEffects(unitType);
                if (unitEffects != null)
                {
                    foreach (CardEffectEntry effect in unitEffects)
                    {
                        if (!effect.IsValid || effect.type == EffectType.Summon)
                            continue;

                        if (sb.Length > 0)
                            sb.Append("\n");

                        sb.Append(effect.GetDescription());
                    }
                }
            }

            return sb.ToString();
        }

        void SetInteractable(bool canInteract, bool affordable)
        {
            // The button depends only on canInteract, so an unaffordable card is still clickable
            // and only appears dimmer.
            if (button != null)
                button.interactable = canInteract;

            if (canvasGroup != null)
            {
                // canInteract takes priority: not interactable gives 0.6 whatever the cost,
                // interactable but unaffordable gives 0.75, otherwise 1.
                if (!canInteract)
                    canvasGroup.alpha = 0.6f;
                else if (!affordable)
                    canvasGroup.alpha = 0.75f;
                else
                    canvasGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Face-down state: shows only the card back at full alpha, unlike SetEmpty's alpha 0, and
        /// the button is disabled so hidden cards cannot be played.
        /// </summary>
        public void SetBack(bool selected = false)
        {
            if (artworkImage != null)
                artworkImage.enabled = false;

            if (cardBackSprite != null)
                cardBackSprite.enabled = true;

            if (nameText != null)
                nameText.text = "";

            if (costText != null)
                costText.text = "";

            if (effectText != null)
                effectText.text = "";

            HideUnitStats();

            HideElementBackground();
            HideTribeIcon();
            HideEffectIcons();
            HideRarity();

            SetMulliganSelected(false);

            if (highlight != null)
                highlight.SetActive(selected);

            if (button != null)
                button.interactable = false;

            if (canvasGroup != null)
                canvasGroup.alpha = 1f;
        }

        public void SetMulliganSelected(bool selected)
        {
            // The flag is updated even when the mark and border images are unassigned, so
            // IsMulliganSelected always reflects the last call.
            _isMulliganSelected = selected;

            if (mulliganSelectMark != null)
                mulliganSelectMark.SetActive(selected);

            if (mulliganBorderImage != null)
            {
                if (selected)
                {
                    // The border color is stored only before the first tint, so selecting twice
                    // does not overwrite the saved color with the tint.
                    if (_originalBorderColor == default)
                        _originalBorderColor = mulliganBorderImage.color;
                    mulliganBorderImage.color = mulliganSelectedColor;
                }
                else
                {
                    // Restores only once a color has been captured; before any selection,
                    // deselecting leaves the border untouched.
                    if (_originalBorderColor != default)
                        mulliganBorderImage.color = _originalBorderColor;
                }
            }
        }

        public void SetCardForMulligan(in CardDef def, bool mulliganSelected)
        {
            // Forces full alpha and a clickable button regardless of cost, since mulligan picks
            // are toggles rather than plays; the hand highlight is off.
            SetCard(def, selected: false, canInteract: true, affordable: true);
            SetMulliganSelected(mulliganSelected);
        }

        public void ClearMulliganState()
        {
            // Same as deselecting; SetEmpty and SetBack also clear this state.
            SetMulliganSelected(false);
        }

        void ApplyRarity(Rarity rarity)
        {
            if (rarityGemImage != null)
            {
                // Unknown rarities fall back to the Common gem; the gem hides if the chosen sprite
                // is unassigned.
                Sprite gemSprite = rarity switch
                {
                    Rarity.Common => gemCommon,
                    Rarity.Rare => gemRare,
                    Rarity.Epic => gemEpic,
                    Rarity.Legendary => gemLegendary,
                    _ => gemCommon
                };
                rarityGemImage.sprite = gemSprite;
                rarityGemImage.enabled = gemSprite != null;
            }

            if (rarityBorderImage != null)
            {
                Color borderColor = rarity switch
                {
                    Rarity.Common => borderCommon,
                    Rarity.Rare => borderRare,
                    Rarity.Epic => borderEpic,
                    Rarity.Legendary => borderLegendary,
                    _ => borderCommon
                };
                // The border stays enabled for every rarity because its color always has a value.
                rarityBorderImage.color = borderColor;
                rarityBorderImage.enabled = true;
            }
        }

        void HideRarity()
        {
            // The border is recolored to the Common color rather than disabled, so empty and
            // face-down slots keep a neutral outline if it was shown before.
            if (rarityGemImage != null)
                rarityGemImage.enabled = false;

            if (rarityBorderImage != null)
                rarityBorderImage.color = borderCommon;
        }
    }
}

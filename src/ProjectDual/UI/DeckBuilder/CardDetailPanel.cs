/*
 * Shows a modal detail view for one card in the deck builder. It fills text, images and badges
 * from the card's definition and, for summon cards, from the summoned unit's data, and it offers
 * craft and disenchant actions paid in dust. Show stores the card and owned count, runs
 * RefreshDisplay, RefreshButtons and RefreshDustBalance, and then fades and scales the panel in;
 * UpdateOwnedCount reruns the same three refreshes without animation. The craft and disenchant
 * handlers call the user data manager asynchronously, adjust the stored owned count on success and
 * raise events carrying the card id. Closing fades out, deactivates the object and raises
 * OnPanelClosed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using ProjectDual.Cards;
using ProjectDual.Units;
using System.Collections.Generic;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// Each serialized object reference is null-checked before use, so a prefab may leave out any
    /// display element and the rest still fills in. _currentCard and _ownedCount are the shared
    /// state that every refresh reads.
    /// </summary>
    public class CardDetailPanel : MonoBehaviour
    {
        [Header("Panel")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform contentPanel;
        [SerializeField] private Button backgroundButton;

        [Header("Card Display")]
        [SerializeField] private Image cardImage;
        [SerializeField] private TMP_Text cardNameText;
        [SerializeField] private TMP_Text cardCostText;
        [SerializeField] private TMP_Text cardAtkText;
        [SerializeField] private TMP_Text cardHpText;
        [SerializeField] private TMP_Text cardEffectText;
        [SerializeField] private TMP_Text cardTypeText;
        [SerializeField] private TMP_Text cardRarityText;
        [SerializeField] private Image rarityGemImage;
        [SerializeField] private Image rarityBorderImage;

        [Header("Stats (Unit Only)")]
        [SerializeField] private GameObject statsPanel;
        [SerializeField] private Image statIconAtk;
        [SerializeField] private Image statIconHp;

        [Header("Rarity Gem Sprites")]
        [SerializeField] private Sprite gemCommon;
        [SerializeField] private Sprite gemRare;
        [SerializeField] private Sprite gemEpic;
        [SerializeField] private Sprite gemLegendary;

        [Header("Animation")]
        [SerializeField] private float fadeInDuration = 0.2f;
        [SerializeField] private float scaleInDuration = 0.25f;

        [Header("Owned Info")]
        [SerializeField] private TMP_Text ownedCountText;

        [Header("Effect Icons")]
        [SerializeField] private GameObject effectIconsContainer;
        [SerializeField] private Image effectIcon1;
        [SerializeField] private Image effectIcon2;
        [SerializeField] private Image effectIcon3;
        [SerializeField] private Sprite iconPlay;
        [SerializeField] private Sprite iconTestament;
        [SerializeField] private Sprite iconTaunt;
        [SerializeField] private Sprite iconCharge;
        [SerializeField] private Sprite iconStealth;

        [Header("Rarity Colors")]
        [SerializeField] private Color commonColor = new Color(0.6f, 0.6f, 0.6f);
        [SerializeField] private Color rareColor = new Color(0.2f, 0.5f, 1f);
        [SerializeField] private Color epicColor = new Color(0.6f, 0.2f, 0.8f);
        [SerializeField] private Color legendaryColor = new Color(1f, 0.7f, 0.2f);

        [Header("Element Background")]
        [SerializeField] private Image elementBackgroundImage;
        [SerializeField] private Sprite bgLight;
        [SerializeField] private Sprite bgDark;
        [SerializeField] private Sprite bgWater;
        [SerializeField] private Sprite bgFire;
        [SerializeField] private Sprite bgNature;
        [SerializeField] private Sprite bgNone;

        [Header("Tribe Badge")]
        [SerializeField] private Image tribeBadgeImage;
        [SerializeField] private Sprite tribeHuman;
        [SerializeField] private Sprite tribeMachine;
        [SerializeField] private Sprite tribeBeast;
        [SerializeField] private Sprite tribeDragon;
        [SerializeField] private Sprite tribeUndead;
        [SerializeField] private Sprite tribeElemental;
        [SerializeField] private Sprite tribeDemon;

        [Header("Buttons")]
        [SerializeField] private Button craftButton;
        [SerializeField] private TMP_Text craftButtonText;
        [SerializeField] private Button disenchantButton;
        [SerializeField] private TMP_Text disenchantButtonText;
        [SerializeField] private Button closeButton;

        [Header("Dust Display")]
        [SerializeField] private TMP_Text dustBalanceText;

        [Header("Grayscale (M2)")]
        [SerializeField] private Material grayscaleMaterial;

        /// <summary>
        /// Tinted by rarity only when rarityBorderImage is unassigned, and included in the
        /// grayscale pass.
        /// </summary>
        [SerializeField] private Image cardFrameImage;

        /// <summary>
        /// The card on display; a cardId of 0 counts as no card, and both action handlers refuse to
        /// act on it.
        /// </summary>
        private CardDef _currentCard;
        private int _ownedCount;
        private bool _isShowing;
        /// <summary>
        /// Holds each image's material and color from before grayscale was applied, so both can be
        /// put back. An image is recorded only once, so repeated grayscale passes keep its first,
        /// ungrayed state.
        /// </summary>
        private Dictionary<Image, (Material original, Color originalColor)> _originalStates = new Dictionary<Image, (Material, Color)>();

        /// <summary>
        /// Raised with the card id after a successful craft or disenchant. OnPanelClosed fires only
        /// on the animated close path, not on Hide(immediate: true).
        /// </summary>
        public event System.Action<int> OnCardCrafted;
        public event System.Action<int> OnCardDisenchanted;
        public event System.Action OnPanelClosed;

        /// <summary>
        /// Buttons are wired once here. The panel then starts deactivated without firing
        /// OnPanelClosed, so it stays hidden until Show is called.
        /// </summary>
        private void Awake()
        {
            SetupButtons();
            Hide(immediate: true);
        }

        private void SetupButtons()
        {
            backgroundButton?.onClick.AddListener(OnBackgroundClicked);
            closeButton?.onClick.AddListener(OnCloseClicked);
            craftButton?.onClick.AddListener(OnCraftClicked);
            disenchantButton?.onClick.AddListener(OnDisenchantClicked);
        }

        public void Show(int cardId, int ownedCount)
        {
            // A result whose cardId is 0 is treated as not found: an error is logged and the panel
            // and its stored card stay unchanged.
            var cardDef = CardContent.Get(cardId);
            if (cardDef.cardId == 0)
            {
                Debug.LogError($"[CardDetailPanel] Invalid cardId: {cardId}");
                return;
            }
            Show(cardDef, ownedCount);
        }

        public void Show(CardDef cardDef, int ownedCount)
        {
            // Order matters: the card and count are stored first because each refresh reads them,
            // and ShowAnimation activates the panel only after its contents are filled.
            _currentCard = cardDef;
            _ownedCount = ownedCount;

            RefreshDisplay();
            RefreshButtons();
            RefreshDustBalance();
            ShowAnimation();
        }

        public void Hide(bool immediate = false)
        {
            // The immediate path deactivates at once and skips OnPanelClosed; the default path
            // fades out and raises the event when it completes.
            if (immediate)
            {
                gameObject.SetActive(false);
                _isShowing = false;
            }
            else
            {
                HideAnimation();
            }
        }

        public void UpdateOwnedCount(int newCount)
        {
            // Replaces the stored owned count and redraws contents, buttons and the dust label
            // without replaying the open animation or changing which card is shown.
            _ownedCount = newCount;
            RefreshDisplay();
            RefreshButtons();
            RefreshDustBalance();
        }

        private void RefreshDisplay()
        {
            // Restore any previously grayscaled elements
            RestoreAllOriginals();

            // Artwork is replaced only when the card has some, so a card without artwork keeps
            // whatever sprite the image last showed.
            if (cardImage != null && _currentCard.artwork != null)
            {
                cardImage.sprite = _currentCard.artwork;
            }

            if (cardNameText != null)
            {
                cardNameText.text = _currentCard.LocalizedName;
            }

            // Cost (Mana icon is on prefab, just show number)
            if (cardCostText != null)
            {
                cardCostText.text = _currentCard.cost.ToString();
            }

            // Determine if this is a unit/summon card
            bool isUnit = _currentCard.IsSummonCard;

            // Stats visibility (ATK/HP only for unit cards)
            if (statsPanel != null)
            {
                statsPanel.SetActive(isUnit);
            }

            // Legacy separate text fields (if they exist)
            if (cardAtkText != null)
            {
                cardAtkText.gameObject.SetActive(isUnit);
                // Stat numbers come from the summoned unit's definition, not from the card. If the
                // lookup fails, the text stays visible with its previous value.
                if (isUnit && UnitContent.TryGetDef(_currentCard.SummonUnitType, out var unitDef))
                {
                    cardAtkText.text = unitDef.atk.ToString();
                }
            }
            if (cardHpText != null)
            {
                cardHpText.gameObject.SetActive(isUnit);
                if (isUnit && UnitContent.TryGetDef(_currentCard.SummonUnitType, out var unitDef))
                {
                    cardHpText.text = unitDef.maxHp.ToString();
                }
            }

            // Stat icons visibility
            if (statIconAtk != null) statIconAtk.enabled = isUnit;
            if (statIconHp != null) statIconHp.enabled = isUnit;

            // Effect text
            if (cardEffectText != null)
            {
                cardEffectText.text = GetEffectDescription();
            }

            // Type line (Element / Tribe) + Rarity
            if (cardTypeText != null)
            {
                // For a summon card with element Fire and tribe Dragon, the line reads "Fire /
                // Dragon" in localized form. Non-unit cards and Tribe.None produce an empty tribe
                // string, so only the element is shown.
                var elementStr = GetElementString(_currentCard.element);
                var tribeStr = isUnit ? GetTribeString(_currentCard.tribe) : "";
                cardTypeText.text = string.IsNullOrEmpty(tribeStr) ? elementStr : $"{elementStr} / {tribeStr}";
            }

            if (cardRarityText != null)
            {
                cardRarityText.text = GetRarityString(_currentCard.rarity);
                cardRarityText.color = GetRarityColor(_currentCard.rarity);
            }

            // Rarity gem and border
            ApplyRarity(_currentCard.rarity);

            // Owned count
            if (ownedCountText != null)
            {
                ownedCountText.text = Loc.Format("card.owned", _ownedCount);
            }

            // Effect icons
            ApplyEffectIcons();

            // Element background
            ApplyElementBackground(_currentCard.element);

            // Tribe badge
            ApplyTribeBadge(_currentCard.tribe);

            // Grayscale state (no ownership awareness yet in this panel)
            ApplyGrayscaleState(false);
        }

        private void RefreshButtons()
        {
            // hasCard only decides whether the disenchant button is visible.
            bool hasCard = _ownedCount > 0;
            var craftCost = RarityHelper.GetCraftCost(_currentCard.rarity);
            var disenchantValue = RarityHelper.GetDisenchantValue(_currentCard.rarity);

            // Dust-gate the Craft button
            int currentDust = ProjectDual.Backend.UserDataManager.Instance?.Profile?.Dust ?? 0;
            // Dust reads as 0 when the manager or its profile is missing, so crafting is then
            // disabled for any positive cost.
            bool canAffordCraft = currentDust >= craftCost;
            // Cap enforcement: can't exceed copy cap for this rarity
            int copyCap = _currentCard.rarity == Rarity.Legendary ? 1 : 2;
            // Example: an Epic card owned twice has cap 2, so atCopyCap is true; Craft stays
            // visible but is not interactable, and its label switches to the max-copies text with
            // 2. A Legendary owned once reaches its cap of 1 the same way.
            bool atCopyCap = _ownedCount >= copyCap;

            if (craftButton != null)
            {
                // Craft always stays visible and only its interactable state and label change.
                // Disenchant, by contrast, is hidden entirely when no copy is owned.
                craftButton.gameObject.SetActive(true);
                craftButton.interactable = canAffordCraft && !atCopyCap;
                if (craftButtonText != null)
                {
                    craftButtonText.text = atCopyCap
                        ? Loc.Format("card.craft_max", copyCap)
                        : Loc.Format("card.craft", craftCost);
                }
            }

            if (disenchantButton != null)
            {
                disenchantButton.gameObject.SetActive(hasCard);
                if (disenchantButtonText != null)
                {
                    disenchantButtonText.text = Loc.Format("card.disenchant", disenchantValue);
                }
            }
        }

        private void RefreshDustBalance()
        {
            if (dustBalanceText != null)
            {
                // Uses the same dust source as RefreshButtons and shows 0 when no profile is
                // loaded.
                int dust = ProjectDual.Backend.UserDataManager.Instance?.Profile?.Dust ?? 0;
                dustBalanceText.text = Loc.Format("card.dust_balance", dust);
            }
        }

        /// <summary>
        /// Builds the rules text one line per effect: first the card's own effects, then, for
        /// summon cards, the summoned unit's effects. Summon-type and invalid effects are skipped,
        /// and a newline goes only before entries after the first. Example: a card with one valid
        /// non-summon effect A and a Summon effect whose unit has one valid effect B yields "A\nB".
        /// </summary>
        private string GetEffectDescription()
        {
            var sb = new System.Text.StringBuilder();

            // Spell/Unit innate effects from CardDef (excludes Summon)
            if (_currentCard.effects != null && _currentCard.effects.Count > 0)
            {
                foreach (var effect in _currentCard.effects)
                {
                    // Skip Summon effects - they're internal implementation details
                    if (effect.type == EffectType.Summon) continue;

                    if (effect.IsValid)
                    {
                        if (sb.Length > 0) sb.Append("\n");
                        sb.Append(effect.GetDescription());
                    }
                }
            }

            // Unit effects from UnitContent (for summoned units)
            if (_currentCard.IsSummonCard)
            {
                var unitEffects = UnitContent.GetEffects(_currentCard.SummonUnitType);
                if (unitEffects != null)
                {
                    foreach (var effect in unitEffects)
                    {
                        // Skip Summon effects - they're internal implementation details
                        if (effect.type == EffectType.Summon) continue;

                        if (effect.IsValid)
                        {
                            if (sb.Length > 0) sb.Append("\n");
                            sb.Append(effect.GetDescription());
                        }
                    }
                }
            }

            return sb.ToString();
        }

        private string GetElementString(Element element)
        {
            // Unlisted enum values fall back to the localized None label instead of failing.
            return element switch
            {
                Element.Light => Loc.Get("element.light"),
                Element.Dark => Loc.Get("element.dark"),
                Element.Water => Loc.Get("element.water"),
                Element.Fire => Loc.Get("element.fire"),
                Element.Nature => Loc.Get("element.nature"),
                Element.None => Loc.Get("element.none"),
                _ => Loc.Get("element.none")
            };
        }

        private string GetTribeString(Tribe tribe)
        {
            // Tribe.None and unknown values return an empty string, which RefreshDisplay uses to
            // drop the tribe part of the type line.
            return tribe switch
            {
                Tribe.Human => Loc.Get("tribe.human"),
                Tribe.Machine => Loc.Get("tribe.machine"),
                Tribe.Beast => Loc.Get("tribe.beast"),
                Tribe.Dragon => Loc.Get("tribe.dragon"),
                Tribe.Undead => Loc.Get("tribe.undead"),
                Tribe.Elemental => Loc.Get("tribe.elemental"),
                Tribe.Demon => Loc.Get("tribe.demon"),
                Tribe.None => "",
                _ => ""
            };
        }

        private string GetRarityString(Rarity rarity)
        {
            // Unknown rarities display as Common.
            return rarity switch
            {
                Rarity.Common => Loc.Get("rarity.common"),
                Rarity.Rare => Loc.Get("rarity.rare"),
                Rarity.Epic => Loc.Get("rarity.epic"),
                Rarity.Legendary => Loc.Get("rarity.legendary"),
                _ => Loc.Get("rarity.common")
            };
        }

        private Color GetRarityColor(Rarity rarity)
        {
            // Unknown rarities take the Common color.
            return rarity switch
            {
                Rarity.Common => commonColor,
                Rarity.Rare => rareColor,
                Rarity.Epic => epicColor,
                Rarity.Legendary => legendaryColor,
                _ => commonColor
            };
        }

        /// <summary>
        /// Collects at most one sprite per kind in a fixed order: play, death (testament), taunt,
        /// charge, stealth. Card effects are checked before unit effects, and the flags drop
        /// duplicates across both lists. A kind is skipped when its sprite is unassigned. Only the
        /// first three collected fill slots; for example, a unit with an OnPlay effect, Taunt,
        /// Charge and Stealth shows play, taunt and charge, and stealth is dropped.
        /// </summary>
        private void ApplyEffectIcons()
        {
            // Hide all icons first
            HideEffectIcons();

            // HideEffectIcons has already run, so returning here leaves every slot disabled.
            if (effectIconsContainer == null) return;

            // Only show icons for unit/summon cards
            if (!_currentCard.IsSummonCard)
            {
                effectIconsContainer.SetActive(false);
                return;
            }

            var icons = new List<Sprite>();

            // Track which effect types we've already added
            bool hasPlay = false;
            bool hasTestament = false;
            bool hasTaunt = false;
            bool hasCharge = false;
            bool hasStealth = false;

            // Check CardDef innate effects (for some cards)
            // Testament is checked via OnDeath trigger
            if (_currentCard.effects != null)
            {
                foreach (var effect in _currentCard.effects)
                {
                    // Effects with any other trigger add nothing, and the else-if means one effect
                    // contributes at most one icon.
                    if (!effect.IsValid || effect.type == EffectType.Summon) continue;

                    if (effect.trigger == EffectTrigger.OnPlay && !hasPlay && iconPlay != null)
                    {
                        hasPlay = true;
                        icons.Add(iconPlay);
                    }
                    else if (effect.trigger == EffectTrigger.OnDeath && !hasTestament && iconTestament != null)
                    {
                        hasTestament = true;
                        icons.Add(iconTestament);
                    }
                }
            }

            // Check UnitContent effects for summoned units
            int unitTypeId = _currentCard.SummonUnitType;
            // Unit effects are scanned even when the card-level list already supplied both trigger
            // icons; the flags stop them from being added twice.
            var unitEffects = UnitContent.GetEffects(unitTypeId);
            if (unitEffects != null)
            {
                foreach (var effect in unitEffects)
                {
                    if (!effect.IsValid || effect.type == EffectType.Summon) continue;

                    if (effect.trigger == EffectTrigger.OnPlay && !hasPlay && iconPlay != null)
                    {
                        hasPlay = true;
                        icons.Add(iconPlay);
                    }
                    else if (effect.trigger == EffectTrigger.OnDeath && !hasTestament && iconTestament != null)
                    {
                        hasTestament = true;
                        icons.Add(iconTestament);
                    }
                }
            }

            // Check for Taunt
            if (!hasTaunt && UnitContent.HasTaunt(unitTypeId) && iconTaunt != null)
            {
                hasTaunt = true;
                icons.Add(iconTaunt);
            }

            // Check for Charge
            if (!hasCharge && UnitContent.HasCharge(unitTypeId) && iconCharge != null)
            {
                hasCharge = true;
                icons.Add(iconCharge);
            }

            // Check for Stealth
            if (!hasStealth && UnitContent.HasStealth(unitTypeId) && iconStealth != null)
            {
                hasStealth = true;
                icons.Add(iconStealth);
            }

            // Show container if any icons
            if (icons.Count > 0)
            {
                // Slots beyond icons.Count stay disabled from HideEffectIcons, so with two icons
                // the third slot remains hidden.
                effectIconsContainer.SetActive(true);

                // Assign to icon slots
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

        private void HideEffectIcons()
        {
            if (effectIcon1 != null) effectIcon1.enabled = false;
            if (effectIcon2 != null) effectIcon2.enabled = false;
            if (effectIcon3 != null) effectIcon3.enabled = false;
            if (effectIconsContainer != null) effectIconsContainer.SetActive(false);
        }

        /// <summary>
        /// The gem is shown only when the chosen sprite is assigned, and its color is reset to
        /// white so no earlier tint lingers. The rarity color goes to rarityBorderImage when
        /// present; otherwise the whole card frame is tinted instead, never both.
        /// </summary>
        private void ApplyRarity(Rarity rarity)
        {
            if (rarityGemImage != null)
            {
                var gemSprite = rarity switch
                {
                    Rarity.Common => gemCommon,
                    Rarity.Rare => gemRare,
                    Rarity.Epic => gemEpic,
                    Rarity.Legendary => gemLegendary,
                    _ => gemCommon
                };
                rarityGemImage.sprite = gemSprite;
                rarityGemImage.enabled = gemSprite != null;
                if (gemSprite != null)
                {
                    rarityGemImage.color = Color.white;
                }
            }

            if (rarityBorderImage != null)
            {
                var borderColor = rarity switch
                {
                    Rarity.Common => commonColor,
                    Rarity.Rare => rareColor,
                    Rarity.Epic => epicColor,
                    Rarity.Legendary => legendaryColor,
                    _ => commonColor
                };
                rarityBorderImage.color = borderColor;
            }
            else if (cardFrameImage != null)
            {
                // Tint the full-card frame art by rarity
                var frameColor = rarity switch
                {
                    Rarity.Common => commonColor,
                    Rarity.Rare => rareColor,
                    Rarity.Epic => epicColor,
                    Rarity.Legendary => legendaryColor,
                    _ => commonColor
                };
                cardFrameImage.color = frameColor;
            }
        }

        /// <summary>
        /// Element.None and any unlisted value map to bgNone. When the mapped sprite is unassigned,
        /// the image falls back to bgNone, or is hidden if that is missing too; for example, Fire
        /// with no bgFire but an assigned bgNone shows the None background.
        /// </summary>
        private void ApplyElementBackground(Element element)
        {
            if (elementBackgroundImage == null) return;

            var bgSprite = element switch
            {
                Element.Light => bgLight,
                Element.Dark => bgDark,
                Element.Water => bgWater,
                Element.Fire => bgFire,
                Element.Nature => bgNature,
                _ => bgNone
            };

            if (bgSprite != null)
            {
                elementBackgroundImage.sprite = bgSprite;
                elementBackgroundImage.enabled = true;
            }
            else
            {
                // No specific background for this element - use None or hide
                elementBackgroundImage.enabled = bgNone != null;
                if (bgNone != null)
                {
                    elementBackgroundImage.sprite = bgNone;
                }
            }
        }

        /// <summary>
        /// The badge shows only for summon cards whose tribe has an assigned sprite. In every other
        /// case it is disabled and keeps its old sprite.
        /// </summary>
        private void ApplyTribeBadge(Tribe tribe)
        {
            if (tribeBadgeImage == null) return;

            // Only show badge for unit cards with a tribe
            if (!_currentCard.IsSummonCard || tribe == Tribe.None)
            {
                tribeBadgeImage.enabled = false;
                return;
            }

            var badgeSprite = tribe switch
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

            if (badgeSprite != null)
            {
                tribeBadgeImage.sprite = badgeSprite;
                tribeBadgeImage.enabled = true;
            }
            else
            {
                tribeBadgeImage.enabled = false;
            }
        }

        /// <summary>
        /// Runs at the start of each RefreshDisplay so that any grayscale left from the previous
        /// card is undone before new values are written. Entries whose image has been destroyed are
        /// skipped, and the map is emptied either way.
        /// </summary>
        private void RestoreAllOriginals()
        {
            foreach (var kvp in _originalStates)
            {
                if (kvp.Key != null)
                {
                    kvp.Key.material = kvp.Value.original;
                    kvp.Key.color = kvp.Value.originalColor;
                }
            }
            _originalStates.Clear();
        }

        /// <summary>
        /// With grayscale on, the listed images get the grayscale material (if assigned) and a 0.7
        /// gray tint, and texts get 0.5 gray. With it off, images return to their recorded state
        /// only if one was recorded, and texts are set to white. cardRarityText is not in the list,
        /// so the rarity color set earlier in RefreshDisplay survives.
        /// </summary>
        private void ApplyGrayscaleState(bool grayscale)
        {
            Material mat = grayscale && grayscaleMaterial != null ? grayscaleMaterial : null;
            Color tint = grayscale ? new Color(0.7f, 0.7f, 0.7f, 1f) : Color.white;

            ApplyGrayscaleToImage(cardImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(cardFrameImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(rarityBorderImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(elementBackgroundImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(rarityGemImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(tribeBadgeImage, mat, tint, grayscale);
            ApplyGrayscaleToImage(effectIcon1, mat, tint, grayscale);
            ApplyGrayscaleToImage(effectIcon2, mat, tint, grayscale);
            ApplyGrayscaleToImage(effectIcon3, mat, tint, grayscale);
            ApplyGrayscaleToImage(statIconAtk, mat, tint, grayscale);
            ApplyGrayscaleToImage(statIconHp, mat, tint, grayscale);

            // Text colors
            Color textTint = grayscale ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            if (cardNameText != null) cardNameText.color = textTint;
            if (cardCostText != null) cardCostText.color = textTint;
            if (cardAtkText != null) cardAtkText.color = textTint;
            if (cardHpText != null) cardHpText.color = textTint;
            if (cardEffectText != null) cardEffectText.color = textTint;
        }

        /// <summary>
        /// Recording happens only on an image's first grayscale pass, so the stored state is always
        /// the pre-grayscale one. Turning grayscale off restores and forgets that entry, and an
        /// image that was never recorded is left untouched.
        /// </summary>
        private void ApplyGrayscaleToImage(Image img, Material mat, Color tint, bool grayscale)
        {
            if (img == null) return;

            if (grayscale)
            {
                if (!_originalStates.ContainsKey(img))
                {
                    _originalStates[img] = (img.material, img.color);
                }
                if (mat != null) img.material = mat;
                img.color = tint;
            }
            else
            {
                if (_originalStates.TryGetValue(img, out var original))
                {
                    img.material = original.original;
                    img.color = original.originalColor;
                    _originalStates.Remove(img);
                }
            }
        }

        // === Button Handlers ===

        private void OnBackgroundClicked()
        {
            // Clicking the background and the close button both take the animated close path.
            Hide();
        }

        private void OnCloseClicked()
        {
            Hide();
        }

        /// <summary>
        /// Runs as async void from the button listener. The copy cap is checked again here in case
        /// the button state is stale. The card is captured before the await, so if another card is
        /// on display when the call returns, that card's owned count is not bumped; the dust label
        /// and the event still update.
        /// </summary>
        private async void OnCraftClicked()
        {
            if (_currentCard.cardId == 0)
            {
                return;
            }

            // Enforce copy cap: Legendary = 1, everything else = 2
            int copyCap = _currentCard.rarity == Rarity.Legendary ? 1 : 2;
            if (_ownedCount >= copyCap)
            {
                Debug.Log($"[CardDetailPanel] Already at max ({copyCap}) for {_currentCard.name}");
                return;
            }

            var cost = RarityHelper.GetCraftCost(_currentCard.rarity);
            var card = _currentCard;
            bool success = await ProjectDual.Backend.UserDataManager.Instance.CraftCardAsync(
                card.cardId,
                card.rarity);

            if (success)
            {
                // Update owned count immediately for UI feedback
                if (_currentCard.cardId == card.cardId)
                {
                    // Adjusts the count locally instead of re-reading ownership; a caller that
                    // knows the real count can correct it through UpdateOwnedCount.
                    _ownedCount++;
                    RefreshDisplay();
                    RefreshButtons();
                }
                RefreshDustBalance();
                OnCardCrafted?.Invoke(card.cardId);
                Debug.Log($"[CardDetailPanel] Crafted {card.name} for {cost} dust");
            }
            else
            {
                Debug.LogWarning($"[CardDetailPanel] Failed to craft {card.name}");
            }
        }

        /// <summary>
        /// Mirrors OnCraftClicked. It requires a valid card and at least one owned copy, and it
        /// captures the card before the await so that only a card still on display has its count
        /// reduced.
        /// </summary>
        private async void OnDisenchantClicked()
        {
            if (_currentCard.cardId == 0 || _ownedCount <= 0)
            {
                return;
            }

            var value = RarityHelper.GetDisenchantValue(_currentCard.rarity);
            var card = _currentCard;
            bool success = await ProjectDual.Backend.UserDataManager.Instance.DisenchantCardAsync(
                card.cardId,
                card.rarity);

            if (success)
            {
                // Update owned count immediately for UI feedback
                if (_currentCard.cardId == card.cardId)
                {
                    _ownedCount--;
                    RefreshDisplay();
                    RefreshButtons();
                }
                RefreshDustBalance();
                OnCardDisenchanted?.Invoke(card.cardId);
                Debug.Log($"[CardDetailPanel] Disenchanted {card.name} for {value} dust");
            }
            else
            {
                Debug.LogWarning($"[CardDetailPanel] Failed to disenchant {card.name}");
            }
        }

        // === Animations ===

        private void ShowAnimation()
        {
            // The object is activated first, and the starting alpha of 0 and scale of 0.8 are set
            // explicitly, so every opening animates from the same point whatever a previous close
            // left behind. Scale eases to 1 with OutBack, which briefly overshoots.
            gameObject.SetActive(true);
            _isShowing = true;

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.DOFade(1f, fadeInDuration);
            }

            if (contentPanel != null)
            {
                contentPanel.localScale = Vector3.one * 0.8f;
                contentPanel.DOScale(1f, scaleInDuration).SetEase(Ease.OutBack);
            }
        }

        private void HideAnimation()
        {
            // _isShowing clears at once, before the fade finishes. Without a CanvasGroup the panel
            // closes instantly but still raises OnPanelClosed.
            _isShowing = false;

            if (canvasGroup != null)
            {
                canvasGroup.DOFade(0f, fadeInDuration * 0.5f).OnComplete(() =>
                {
                    gameObject.SetActive(false);
                    OnPanelClosed?.Invoke();
                });
            }
            else
            {
                gameObject.SetActive(false);
                OnPanelClosed?.Invoke();
            }
        }
    }
}

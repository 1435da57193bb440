/*
 * Displays a card or unit as a battle info card. Each Show entry point fills in the artwork, name,
 * cost, effect text, tribe, element background, effect icons, rarity and stats, then reveals the
 * object through either an Animator or a DOTween fade and scale. The display mode decides what
 * follows the reveal: Info stays until it is hidden or toggled, while PlayedCard and Overflow hold
 * for a while and then leave. With an Animator, those follow-up steps start only when the public
 * completion callbacks are invoked; without one, coroutines started at show time drive them. All
 * paths share _isShowing, _currentMode, the stored tweens and the auto-hide coroutine handle, so
 * every show entry stops the pending coroutine first.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Cards;
using ProjectDual.Units;
using DG.Tweening;
using System.Collections;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// 유닛/카드 정보 표시 UI + Rarity 시스템
    /// - 일반 Canvas UI
    /// - CanvasGroup + DOTween 페이드 애니메이션
    /// - DisplayMode에 따른 애니메이션 분기 (Info/PlayedCard/Overflow)
    /// </summary>
    public class UnitInfoCardView : MonoBehaviour
    {
        /// <summary>
        /// Chosen by the Show entry point, this mode decides whether Hide is honoured, whether the
        /// card blocks raycasts, and which delayed animator trigger or coroutine follows the
        /// reveal.
        /// </summary>
        public enum DisplayMode
        {
            Info,           // 기본 정보 표시 (탭 시)
            PlayedCard,     // 카드 사용 공개
            Overflow        // Overflow 연출
        }

        #region Serialized Fields
        [Header("Card Visual")]
        [SerializeField] private Image artworkImage;
        [SerializeField] private Image cardFrame;

        [Header("Element Background")]
        [SerializeField] private Image elementBackgroundImage;
        /// <summary>
        /// Each element sprite is picked by ApplyElementBackground; bgNone covers Element values
        /// without a case and is also the fallback when the matching sprite is unassigned.
        /// </summary>
        [SerializeField] private Sprite bgLight;
        [SerializeField] private Sprite bgDark;
        [SerializeField] private Sprite bgWater;
        [SerializeField] private Sprite bgFire;
        [SerializeField] private Sprite bgNature;
        [SerializeField] private Sprite bgNone;

        [Header("Effect Icons")]
        [SerializeField] private GameObject effectIconsContainer;
        /// <summary>
        /// There are only three icon slots, so at most three of the five possible icon kinds are
        /// shown, in the order ApplyEffectIcons collects them.
        /// </summary>
        [SerializeField] private Image effectIcon1;
        [SerializeField] private Image effectIcon2;
        [SerializeField] private Image effectIcon3;

        [Header("Effect Icon Sprites")]
        [SerializeField] private Sprite iconPlay;
        [SerializeField] private Sprite iconTestament;
        [SerializeField] private Sprite iconTaunt;
        [SerializeField] private Sprite iconCharge;
        [SerializeField] private Sprite iconStealth;

        [Header("Rarity")]
        [SerializeField] private Image rarityGemImage;
        [SerializeField] private Image rarityBorderImage;

        /// <summary>
        /// An unassigned gem sprite disables the gem image for that rarity instead of showing an
        /// old sprite.
        /// </summary>
        [SerializeField] private Sprite gemCommon;
        [SerializeField] private Sprite gemRare;
        [SerializeField] private Sprite gemEpic;
        [SerializeField] private Sprite gemLegendary;

        /// <summary>
        /// Border colours are applied by ApplyRarity; borderCommon is also the default for unknown
        /// rarities and the reset value used by HideRarity.
        /// </summary>
        [SerializeField] private Color borderCommon = new Color(0.6f, 0.6f, 0.6f);
        [SerializeField] private Color borderRare = new Color(0.2f, 0.5f, 1f);
        [SerializeField] private Color borderEpic = new Color(0.7f, 0.3f, 0.9f);
        [SerializeField] private Color borderLegendary = new Color(1f, 0.8f, 0.2f);

        [Header("Card Info")]
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text effectText;

        [Header("Unit Stats")]
        [SerializeField] private TMP_Text currentHpText;
        [SerializeField] private TMP_Text currentAtkText;
        [SerializeField] private GameObject statsPanel;

        [Header("Tribe")]
        [SerializeField] private Image tribeIcon;
        [SerializeField] private GameObject tribePanel;
        [SerializeField] private Sprite tribeHuman;
        [SerializeField] private Sprite tribeMachine;
        [SerializeField] private Sprite tribeBeast;
        [SerializeField] private Sprite tribeDragon;
        [SerializeField] private Sprite tribeUndead;
        [SerializeField] private Sprite tribeElemental;
        [SerializeField] private Sprite tribeDemon;

        [Header("Animation - Basic")]
        [SerializeField] private CanvasGroup canvasGroup;
        /// <summary>
        /// This one duration drives both the alpha fade and the scale tween, in ShowInternal and
        /// Hide alike.
        /// </summary>
        [SerializeField] private float fadeDuration = 0.15f;
        [SerializeField] private bool useScaleAnimation = true;
        /// <summary>
        /// The card scales up from this factor to 1 on show and shrinks back to it on Hide; for
        /// example, 0.9 means it grows from 90% to full size.
        /// </summary>
        [SerializeField] private float scaleFrom = 0.9f;

        [Header("Animation - Overflow")]
        [SerializeField] private Animator animator;
        [SerializeField] private Transform discardTargetPoint;
        [Header("Animation - PlayedCard")]
        [SerializeField] private float playedCardHoldDuration = 1.0f;
        /// <summary>
        /// Shared by the Overflow paths: the wait before the fly-off sequence, before the Burn
        /// trigger, and before the Discard trigger in OnAppearComplete.
        /// </summary>
        [SerializeField] private float overflowHoldDuration = 0.8f;
        [SerializeField] private float discardFlyDuration = 0.4f;

        [Header("Colors - Stats")]
        [SerializeField] private Color normalStatColor = Color.white;
        /// <summary>
        /// damagedColor marks HP below max and ATK below base; buffedColor marks ATK above base.
        /// </summary>
        [SerializeField] private Color damagedColor = new Color(1f, 0.4f, 0.4f);
        [SerializeField] private Color buffedColor = new Color(0.4f, 1f, 0.4f);

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip playedCardSound;
        [SerializeField] private AudioClip overflowSound;
        #endregion

        #region Private Fields
        /// <summary>
        /// Cached in Awake along with the starting anchored position and scale, so ResetToOriginal
        /// can undo the move, rotation and scale changes made by the tweens.
        /// </summary>
        private RectTransform _rectTransform;
        private Tweener _fadeTween;
        private Tweener _scaleTween;
        private Sequence _discardSequence;
        /// <summary>
        /// Holds whichever delayed coroutine the current mode started (auto-hide, overflow sequence
        /// or animator trigger), so StopAutoHide can cancel it when a new show or hide arrives.
        /// </summary>
        private Coroutine _autoHideCoroutine;
        private bool _isShowing;
        /// <summary>
        /// Toggle compares against this id to decide whether a tap on the same card should close
        /// it.
        /// </summary>
        private CardId _currentCardId;
        private DisplayMode _currentMode = DisplayMode.Info;

        /// <summary>
        /// These are captured once in Awake, so changes to the layout after Awake are overwritten
        /// by the next ResetToOriginal.
        /// </summary>
        private Vector3 _originalPosition;
        private Vector3 _originalScale;

        // Animator Hash
        private static readonly int ANIM_TRIGGER_SHOW = Animator.StringToHash("Show");
        /// <summary>
        /// The trigger names are hashed once, and these values must match the trigger parameter
        /// names in the Animator controller.
        /// </summary>
        private static readonly int ANIM_TRIGGER_APPEAR = Animator.StringToHash("Appear");
        private static readonly int ANIM_TRIGGER_DISCARD = Animator.StringToHash("Discard");
        private static readonly int ANIM_TRIGGER_BURN = Animator.StringToHash("Burn");
        private static readonly int ANIM_TRIGGER_HIDE = Animator.StringToHash("Hide");
        #endregion

        #region Properties
        public bool IsShowing => _isShowing;
        public CardId CurrentCardId => _currentCardId;
        public DisplayMode CurrentMode => _currentMode;
        #endregion

        #region Unity Lifecycle
        private void Awake()
        {
            // The original position and scale are captured before anything runs, because later
            // tweens move and scale the same RectTransform.
            _rectTransform = GetComponent<RectTransform>();

            if (_rectTransform != null)
            {
                _originalPosition = _rectTransform.anchoredPosition;
                _originalScale = _rectTransform.localScale;
            }

            if (canvasGroup != null)
            {
                // The view starts fully transparent, ignores raycasts and is deactivated, so
                // nothing is visible or clickable until a Show method runs ShowInternal or
                // ShowWithAnimator.
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
            }

            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Tweens and the coroutine are stopped so that no callback touches this component
            // after it is destroyed.
            KillAllTweens();
            StopAutoHide();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// 카드 정보 표시 (기본 정보 전용 - 탭 시)
        /// </summary>
        public void Show(in CardDef cardDef)
        {
            // Stats come from the unit definition with current equal to base, so colours stay
            // neutral. For example, a unit with maxHp 5 and atk 2 calls SetUnitStats(5,5,2,2) and
            // both numbers use normalStatColor.
            StopAutoHide();
            _currentMode = DisplayMode.Info;
            _currentCardId = cardDef.Id;

            SetCardInfo(in cardDef);
            SetTribe(cardDef.GetTribe());
            ApplyElementBackground(cardDef.GetElement());
            ApplyEffectIcons(in cardDef);
            ApplyRarity(cardDef.rarity);

            if (cardDef.IsSummonCard && UnitContent.TryGetDef(cardDef.SummonUnitType, out var unitDef))
            {
                SetUnitStats(unitDef.maxHp, unitDef.maxHp, unitDef.atk, unitDef.atk);
            }
            else
            {
                // Non-summon cards, and summon cards whose unit definition is not found, hide the
                // stats panel entirely.
                if (statsPanel != null)
                    statsPanel.SetActive(false);
            }

            if (animator != null)
            {
                ShowWithAnimator();
            }
            else
            {
                ShowInternal();
            }
        }

        /// <summary>
        /// Same as Show(cardDef) except that with an Animator it fires only the Appear trigger and
        /// clears any pending Show trigger; without an Animator the two behave identically.
        /// </summary>
        public void ShowInstant(in CardDef cardDef)
        {
            StopAutoHide();
            _currentMode = DisplayMode.Info;
            _currentCardId = cardDef.Id;

            SetCardInfo(in cardDef);
            SetTribe(cardDef.GetTribe());
            ApplyElementBackground(cardDef.GetElement());
            ApplyEffectIcons(in cardDef);
            ApplyRarity(cardDef.rarity);

            if (cardDef.IsSummonCard && UnitContent.TryGetDef(cardDef.SummonUnitType, out var unitDef))
            {
                SetUnitStats(unitDef.maxHp, unitDef.maxHp, unitDef.atk, unitDef.atk);
            }
            else
            {
                if (statsPanel != null)
                    statsPanel.SetActive(false);
            }

            if (animator != null)
            {
                ShowWithAnimator(instant: true);
            }
            else
            {
                ShowInternal();
            }
        }

        /// <summary>
        /// Uses live unit stats, so the colours can mark damage or buffs. The stats panel is turned
        /// on even when the card is not a summon card.
        /// </summary>
        public void Show(in CardDef cardDef, int currentHp, int maxHp, int currentAtk, int baseAtk)
        {
            StopAutoHide();
            _currentMode = DisplayMode.Info;
            _currentCardId = cardDef.Id;

            SetCardInfo(in cardDef);
            SetTribe(cardDef.GetTribe());
            ApplyElementBackground(cardDef.GetElement());
            ApplyEffectIcons(in cardDef);
            ApplyRarity(cardDef.rarity);
            SetUnitStats(currentHp, maxHp, currentAtk, baseAtk);

            if (animator != null)
            {
                ShowWithAnimator();
            }
            else
            {
                ShowInternal();
            }
        }

        /// <summary>
        /// Shows a unit without a card definition. CardId.None is stored, so Toggle never treats it
        /// as the same card. The reveal always goes through the DOTween path, even when an Animator
        /// is assigned. Rarity and effect icons are cleared, the cost text is blanked, and the
        /// effect text shows the base ATK and max HP.
        /// </summary>
        public void ShowUnitOnly(string unitName, Sprite unitSprite, int currentHp, int maxHp, int currentAtk, int baseAtk, Tribe tribe = Tribe.None)
        {
            StopAutoHide();
            _currentMode = DisplayMode.Info;
            _currentCardId = CardId.None;

            if (artworkImage != null)
            {
                artworkImage.sprite = unitSprite;
                artworkImage.enabled = unitSprite != null;
            }

            if (nameText != null)
                nameText.text = unitName ?? "Unknown Unit";

            if (costText != null)
                costText.text = "";

            if (effectText != null)
                effectText.text = $"ATK:{baseAtk} HP:{maxHp}";

            SetTribe(tribe);
            SetUnitStats(currentHp, maxHp, currentAtk, baseAtk);
            HideRarity();
            HideEffectIcons();

            ShowInternal();
        }

        /// <summary>
        /// Unlike Show, this kills running tweens before filling the card, so a fade-out or discard
        /// sequence still in progress cannot finish and hide the freshly shown card.
        /// </summary>
        public void ShowAsPlayedCard(in CardDef cardDef, bool playSound = true)
        {
            StopAutoHide();
            KillAllTweens();

            _currentMode = DisplayMode.PlayedCard;
            _currentCardId = cardDef.Id;

            SetCardInfo(in cardDef);
            SetTribe(cardDef.GetTribe());
            ApplyElementBackground(cardDef.GetElement());
            ApplyEffectIcons(in cardDef);
            ApplyRarity(cardDef.rarity);

            if (cardDef.IsSummonCard && UnitContent.TryGetDef(cardDef.SummonUnitType, out var unitDef))
            {
                SetUnitStats(unitDef.maxHp, unitDef.maxHp, unitDef.atk, unitDef.atk);
            }
            else
            {
                if (statsPanel != null)
                    statsPanel.SetActive(false);
            }

            // The sound plays before the reveal starts, so it lines up with the beginning of the
            // animation and not its end.
            if (playSound)
                PlaySound(playedCardSound);

            if (animator != null)
            {
                ShowWithAnimator();
            }
            else
            {
                // Without an Animator, the hold timer starts right away; with one, OnShowComplete
                // starts it once the show animation reports completion.
                ShowInternal();
                _autoHideCoroutine = StartCoroutine(AutoHideAfterDelay(playedCardHoldDuration));
            }

            Debug.Log($"[UnitInfoCardView] ShowAsPlayedCard: {cardDef.LocalizedName}");
        }

        /// <summary>
        /// The mode is set to Overflow before the reveal, so Hide refuses to interrupt the display
        /// and ShowInternal leaves raycasts off.
        /// </summary>
        public void ShowAsOverflow(in CardDef cardDef, bool playSound = true)
        {
            StopAutoHide();
            KillAllTweens();

            _currentMode = DisplayMode.Overflow;
            _currentCardId = cardDef.Id;

            SetCardInfo(in cardDef);
            SetTribe(cardDef.GetTribe());
            ApplyElementBackground(cardDef.GetElement());
            ApplyEffectIcons(in cardDef);
            ApplyRarity(cardDef.rarity);

            if (cardDef.IsSummonCard && UnitContent.TryGetDef(cardDef.SummonUnitType, out var unitDef))
            {
                SetUnitStats(unitDef.maxHp, unitDef.maxHp, unitDef.atk, unitDef.atk);
            }
            else
            {
                if (statsPanel != null)
                    statsPanel.SetActive(false);
            }

            if (playSound)
                PlaySound(overflowSound);

            if (animator != null)
            {
                ShowWithAnimator();
            }
            else
            {
                ShowInternal();
                // Without an Animator, the coroutine waits overflowHoldDuration and then runs the
                // fly-off sequence, which ends in HideImmediate.
                _autoHideCoroutine = StartCoroutine(OverflowSequenceCoroutine());
            }

            Debug.Log($"[UnitInfoCardView] ShowAsOverflow: {cardDef.name}");
        }

        /// <summary>
        /// In animator mode this queues the exit trigger after the hold: Discard for PlayedCard,
        /// Burn for Overflow. Info mode, or having no Animator, leaves the card showing.
        /// </summary>
        public void OnShowComplete()
        {
            Debug.Log($"[UnitInfoCardView] OnShowComplete - Mode: {_currentMode}");

            if (animator == null)
                return;

            switch (_currentMode)
            {
                case DisplayMode.PlayedCard:
                    // The handle is stored so that a new show or a hide calls StopAutoHide and the
                    // trigger never fires on a different card.
                    _autoHideCoroutine = StartCoroutine(TriggerAfterDelay(ANIM_TRIGGER_DISCARD, playedCardHoldDuration));
                    break;

                case DisplayMode.Overflow:
                    _autoHideCoroutine = StartCoroutine(TriggerAfterDelay(ANIM_TRIGGER_BURN, overflowHoldDuration));
                    break;

                case DisplayMode.Info:
                default:
                    break;
            }
        }

        /// <summary>
        /// Ends the display by calling HideImmediate, which skips Hide's mode check, so PlayedCard
        /// and Overflow displays can finish here too.
        /// </summary>
        public void OnAnimationComplete()
        {
            Debug.Log($"[UnitInfoCardView] OnAnimationComplete");
            HideImmediate();
        }

        private IEnumerator TriggerAfterDelay(int triggerHash, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The _isShowing check stops a trigger from firing if the card was hidden during the
            // wait.
            if (animator != null && _isShowing)
            {
                animator.SetTrigger(triggerHash);
            }
        }

        /// <summary>
        /// Only closes Info displays. PlayedCard and Overflow displays are left to their own timed
        /// exit, which AutoHideAfterDelay reaches by switching the mode back to Info before it
        /// calls Hide.
        /// </summary>
        public void Hide()
        {
            if (!_isShowing)
                return;

            // The early return leaves _isShowing true and the card visible, so the mode's own
            // sequence still owns the exit.
            if (_currentMode == DisplayMode.PlayedCard || _currentMode == DisplayMode.Overflow)
            {
                Debug.Log($"[UnitInfoCardView] Hide ignored - Mode: {_currentMode}");
                return;
            }

            StopAutoHide();
            _isShowing = false;
            _currentCardId = CardId.None;
            KillAllTweens();

            if (animator != null)
            {
                // With an Animator, only the Hide trigger is set here; the object stays active
                // until something calls OnAnimationComplete, OnDiscardComplete or HideImmediate.
                animator.SetTrigger(ANIM_TRIGGER_HIDE);
            }
            else if (canvasGroup != null)
            {
                // The object is deactivated only in the fade's completion callback, after alpha
                // reaches 0. Killing this tween from a new show therefore keeps the card active.
                _fadeTween = canvasGroup.DOFade(0f, fadeDuration)
                    .SetEase(Ease.InQuad)
                    .OnComplete(() =>
                    {
                        ResetToOriginal();
                        gameObject.SetActive(false);
                        canvasGroup.blocksRaycasts = false;
                    });
            }
            else
            {
                ResetToOriginal();
                gameObject.SetActive(false);
            }

            // This shrink runs alongside whichever branch ran above, including the Animator
            // branch.
            if (useScaleAnimation && _rectTransform != null)
            {
                _scaleTween = _rectTransform.DOScale(scaleFrom, fadeDuration)
                    .SetEase(Ease.InQuad);
            }
        }

        /// <summary>
        /// Cancels every pending coroutine and tween, then resets alpha, icons, background and
        /// transform at once. _currentMode is left as it is, but _isShowing is false, so Hide and
        /// UpdateUnitStats do nothing until the next show sets a new mode.
        /// </summary>
        public void HideImmediate()
        {
            StopAutoHide();
            KillAllTweens();

            _isShowing = false;
            _currentCardId = CardId.None;

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
            }

            HideEffectIcons();
            // The background goes back to bgNone, or is disabled when bgNone is unassigned, so a
            // hidden card does not keep the previous element's art.
            HideElementBackground();
            ResetToOriginal();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns true when the card ends up showing. Tapping the card already shown in Info mode
        /// closes it. A different card, a hidden view, or a PlayedCard or Overflow display all lead
        /// to Show, which replaces the current content with this card in Info mode.
        /// </summary>
        public bool Toggle(in CardDef cardDef)
        {
            if (_isShowing && _currentCardId == cardDef.Id && _currentMode == DisplayMode.Info)
            {
                Hide();
                return false;
            }
            else
            {
                Show(in cardDef);
                return true;
            }
        }

        public void ForceHide()
        {
            HideImmediate();
        }

        /// <summary>
        /// Refreshes the numbers only while the card is visible. Calling it also turns the stats
        /// panel on, even if the shown card had it hidden.
        /// </summary>
        public void UpdateUnitStats(int currentHp, int maxHp, int currentAtk, int baseAtk)
        {
            if (!_isShowing)
                return;
            SetUnitStats(currentHp, maxHp, currentAtk, baseAtk);
        }
        #endregion

        /// <summary>
        /// For Overflow with an Animator, this schedules the Discard trigger after
        /// overflowHoldDuration. The coroutine handle is not kept in _autoHideCoroutine, so the
        /// _isShowing check inside the coroutine is what stops it from firing after a hide.
        /// </summary>
        public void OnAppearComplete()
        {
            Debug.Log("[UnitInfoCardView] OnAppearComplete");

            if (_currentMode == DisplayMode.Overflow && animator != null)
            {
                StartCoroutine(TriggerDiscardAfterDelay());
            }
        }

        /// <summary>
        /// Like OnAnimationComplete, this ends the display through HideImmediate, which bypasses
        /// Hide's mode check.
        /// </summary>
        public void OnDiscardComplete()
        {
            Debug.Log("[UnitInfoCardView] OnDiscardComplete");
            HideImmediate();
        }

        private IEnumerator TriggerDiscardAfterDelay()
        {
            yield return new WaitForSeconds(overflowHoldDuration);
            if (animator != null && _isShowing)
            {
                animator.SetTrigger(ANIM_TRIGGER_DISCARD);
            }
        }

        #region Private Display Methods
        /// <summary>
        /// For summon cards the artwork comes from the unit's sprite instead of the card's own
        /// artwork. If the chosen sprite is null, the image is disabled so no stale picture stays
        /// visible.
        /// </summary>
        private void SetCardInfo(in CardDef cardDef)
        {
            if (artworkImage != null)
            {
                Sprite sprite = cardDef.IsSummonCard
                    ? UnitContent.GetSprite(cardDef.SummonUnitType)
                    : cardDef.artwork;

                artworkImage.sprite = sprite;
                artworkImage.enabled = sprite != null;
            }

            if (nameText != null)
                nameText.text = cardDef.LocalizedName;

            // A negative cost is shown as 0; for example, cost -1 displays "0".
            if (costText != null)
                costText.text = $"{Mathf.Max(0, cardDef.cost)}";

            if (effectText != null)
                effectText.text = GetEffectDescription(in cardDef);
        }

        /// <summary>
        /// Tribe.None hides the whole panel. A tribe with no matching or assigned sprite keeps the
        /// panel but disables the icon.
        /// </summary>
        private void SetTribe(Tribe tribe)
        {
            bool hasTribe = tribe != Tribe.None;

            if (tribePanel != null)
                tribePanel.SetActive(hasTribe);

            if (tribeIcon != null)
            {
                var tribeSprite = GetTribeSprite(tribe);
                if (tribeSprite != null)
                {
                    tribeIcon.sprite = tribeSprite;
                    tribeIcon.enabled = true;
                }
                else
                {
                    tribeIcon.enabled = false;
                }
            }
        }

        /// <summary>
        /// HP is coloured as damaged only when below max, so currentHp above maxHp still uses the
        /// normal colour. ATK is compared with base: for example, 5 against 3 shows buffedColor, 2
        /// against 3 shows damagedColor, and 3 against 3 shows the normal colour.
        /// </summary>
        private void SetUnitStats(int currentHp, int maxHp, int currentAtk, int baseAtk)
        {
            if (statsPanel != null)
                statsPanel.SetActive(true);

            if (currentHpText != null)
            {
                currentHpText.text = currentHp.ToString();
                currentHpText.color = (currentHp < maxHp) ? damagedColor : normalStatColor;
            }

            if (currentAtkText != null)
            {
                currentAtkText.text = currentAtk.ToString();
                if (currentAtk > baseAtk)
                    currentAtkText.color = buffedColor;
                else if (currentAtk < baseAtk)
                    currentAtkText.color = damagedColor;
                else
                    currentAtkText.color = normalStatColor;
            }
        }

        /// <summary>
        /// Builds one line per visible effect, with card effects first and then, for summon cards,
        /// the unit's effects. Invalid and Summon-type effects are skipped, and any pattern other
        /// than Single appends its display name in brackets. When no effect qualifies, the result
        /// is an empty string.
        /// </summary>
        private string GetEffectDescription(in CardDef cardDef)
        {
            var sb = new System.Text.StringBuilder();

            if (cardDef.effects != null && cardDef.effects.Count > 0)
            {
                for (int i = 0; i < cardDef.effects.Count; i++)
                {
                    var effect = cardDef.effects[i];
                    if (!effect.IsValid || effect.type == EffectType.Summon)
                        continue;

                    // A newline is added only between entries, so the text never starts or ends
                    // with an empty line.
                    if (sb.Length > 0)
                        sb.Append("\n");

                    sb.Append(effect.GetDescription());

                    if (effect.pattern != PatternId.Single)
                    {
                        string patternName = PatternResolver.GetPatternDisplayName(effect.pattern);
                        sb.Append($" [{patternName}]");
                    }
                }
            }

            if (cardDef.IsSummonCard)
            {
                var unitEffects = UnitContent.GetEffects(cardDef.SummonUnitType);
                if (unitEffects != null)
                {
                    foreach (var effect in unitEffects)
                    {
                        if (!effect.IsValid || effect.type == EffectType.Summon)
                            continue;

                        if (sb.Length > 0)
                            sb.Append("\n");

                        sb.Append(effect.GetDescription());

                        if (effect.pattern != PatternId.Single)
                        {
                            string patternName = PatternResolver.GetPatternDisplayName(effect.pattern);
                            sb.Append($" [{patternName}]");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tribe.None and any tribe without a case map to null, which SetTribe treats as "no icon".
        /// </summary>
        private Sprite GetTribeSprite(Tribe tribe)
        {
            return tribe switch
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
        }
        private void ApplyElementBackground(Element element)
        {
            if (elementBackgroundImage == null)
                return;

            // Any element without a case, including none, uses bgNone.
            Sprite targetSprite = element switch
            {
                Element.Light => bgLight,
                Element.Dark => bgDark,
                Element.Water => bgWater,
                Element.Fire => bgFire,
                Element.Nature => bgNature,
                _ => bgNone
            };

            // If the mapped sprite is unassigned, the image falls back to bgNone, or is disabled
            // when bgNone is also missing.
            if (targetSprite != null)
            {
                elementBackgroundImage.sprite = targetSprite;
                elementBackgroundImage.enabled = true;
            }
            else
            {
                elementBackgroundImage.enabled = bgNone != null;
                if (bgNone != null)
                    elementBackgroundImage.sprite = bgNone;
            }
        }

        private void HideElementBackground()
        {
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

        private void ApplyEffectIcons(in CardDef cardDef)
        {
            // All slots are cleared first, so a card with fewer icons than the previous one does
            // not keep the old sprites in the unused slots.
            HideEffectIcons();

            if (effectIconsContainer == null)
                return;

            // The list order becomes the slot order: play or testament icons in the order their
            // effects first appear, then taunt, charge and stealth. For example, a card with an
            // OnDeath effect whose unit has taunt, charge and stealth fills the slots with
            // testament, taunt and charge, and stealth is dropped.
            var iconsToShow = new System.Collections.Generic.List<Sprite>();
            bool hasPlayIcon = false;
            bool hasTestamentIcon = false;
            bool hasTauntIcon = false;
            bool hasChargeIcon = false;

            // 1. 카드 효과
            if (cardDef.effects != null)
            {
                foreach (var effect in cardDef.effects)
                {
                    if (!effect.IsValid || effect.type == EffectType.Summon)
                        continue;

                    // OnPlay and OnSummoned share one icon, and each icon is added at most once
                    // across card and unit effects.
                    if (effect.trigger == EffectTrigger.OnPlay || effect.trigger == EffectTrigger.OnSummoned)
                    {
                        if (!hasPlayIcon && iconPlay != null)
                        {
                            hasPlayIcon = true;
                            iconsToShow.Add(iconPlay);
                        }
                    }
                    else if (effect.trigger == EffectTrigger.OnDeath)
                    {
                        if (!hasTestamentIcon && iconTestament != null)
                        {
                            hasTestamentIcon = true;
                            iconsToShow.Add(iconTestament);
                        }
                    }
                }
            }

            // 2. 유닛 특성 및 효과
            if (cardDef.IsSummonCard)
            {
                int unitType = cardDef.SummonUnitType;
                var unitEffects = UnitContent.GetEffects(unitType);
                if (unitEffects != null)
                {
                    foreach (var effect in unitEffects)
                    {
                        if (!effect.IsValid || effect.type == EffectType.Summon)
                            continue;

                        if (effect.trigger == EffectTrigger.OnPlay || effect.trigger == EffectTrigger.OnSummoned)
                        {
                            if (!hasPlayIcon && iconPlay != null)
                            {
                                hasPlayIcon = true;
                                iconsToShow.Add(iconPlay);
                            }
                        }
                        else if (effect.trigger == EffectTrigger.OnDeath)
                        {
                            if (!hasTestamentIcon && iconTestament != null)
                            {
                                hasTestamentIcon = true;
                                iconsToShow.Add(iconTestament);
                            }
                        }
                    }
                }

                // Taunt, charge and stealth come from unit traits, not effect triggers, so they
                // are checked once per summon card after the effect loops.
                if (!hasTauntIcon && UnitContent.HasTaunt(unitType) && iconTaunt != null)
                {
                    hasTauntIcon = true;
                    iconsToShow.Add(iconTaunt);
                }

                if (!hasChargeIcon && UnitContent.HasCharge(unitType) && iconCharge != null)
                {
                    hasChargeIcon = true;
                    iconsToShow.Add(iconCharge);
                }

                if (UnitContent.HasStealth(unitType) && iconStealth != null)
                {
                    iconsToShow.Add(iconStealth);
                }
            }

            // Only as many slots are filled as there are icons; extra slots stay disabled from the
            // HideEffectIcons call at the top.
            if (iconsToShow.Count > 0)
            {
                effectIconsContainer.SetActive(true);

                if (effectIcon1 != null && iconsToShow.Count >= 1)
                {
                    effectIcon1.sprite = iconsToShow[0];
                    effectIcon1.enabled = true;
                }
                if (effectIcon2 != null && iconsToShow.Count >= 2)
                {
                    effectIcon2.sprite = iconsToShow[1];
                    effectIcon2.enabled = true;
                }
                if (effectIcon3 != null && iconsToShow.Count >= 3)
                {
                    effectIcon3.sprite = iconsToShow[2];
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

        private void ApplyRarity(Rarity rarity)
        {
            if (rarityGemImage != null)
            {
                // A rarity without a case falls back to the Common gem and border.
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
                rarityBorderImage.color = borderColor;
            }
        }

        /// <summary>
        /// Used for unit-only displays, which have no card rarity. The gem is hidden and the border
        /// goes back to the Common colour.
        /// </summary>
        private void HideRarity()
        {
            if (rarityGemImage != null)
                rarityGemImage.enabled = false;
            if (rarityBorderImage != null)
                rarityBorderImage.color = borderCommon;
        }

        /// <summary>
        /// Restarts the DOTween reveal from alpha 0 and scale scaleFrom on every call, so
        /// re-showing a visible card replays the fade-in. Raycasts are blocked only in Info mode,
        /// so played and overflow displays do not catch input meant for the board.
        /// </summary>
        private void ShowInternal()
        {
            gameObject.SetActive(true);
            _isShowing = true;
            KillAllTweens();

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = _currentMode == DisplayMode.Info;

                _fadeTween = canvasGroup.DOFade(1f, fadeDuration)
                    .SetEase(Ease.OutQuad);
            }

            if (useScaleAnimation && _rectTransform != null)
            {
                // The tween ends at a scale of one, not at _originalScale; the OutBack ease
                // overshoots slightly before settling.
                _rectTransform.localScale = Vector3.one * scaleFrom;
                _scaleTween = _rectTransform.DOScale(Vector3.one, fadeDuration)
                    .SetEase(Ease.OutBack);
            }
        }

        /// <summary>
        /// Leaves alpha at 1 and raycasts off in every mode, so the Animator is in charge of the
        /// visuals. Discard and Hide triggers left from a previous display are reset so they cannot
        /// fire right after this reveal.
        /// </summary>
        private void ShowWithAnimator(bool instant = false)
        {
            gameObject.SetActive(true);
            _isShowing = true;

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.blocksRaycasts = false;
            }

            if (animator != null)
            {
                animator.ResetTrigger(ANIM_TRIGGER_DISCARD);
                animator.ResetTrigger(ANIM_TRIGGER_HIDE);
                
                // Instant clears any queued Show trigger and sets only Appear; the normal path
                // sets both Show and Appear.
                if (instant)
                {
                    animator.ResetTrigger(ANIM_TRIGGER_SHOW);
                    animator.SetTrigger(ANIM_TRIGGER_APPEAR);
                }
                else
                {
                    animator.SetTrigger(ANIM_TRIGGER_SHOW);
                    animator.SetTrigger(ANIM_TRIGGER_APPEAR);
                }
            }
        }

        /// <summary>
        /// The mode is switched to Info before Hide is called; otherwise Hide would ignore the
        /// request for a PlayedCard display.
        /// </summary>
        private IEnumerator AutoHideAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (_isShowing)
            {
                _currentMode = DisplayMode.Info;
                Hide();
            }
        }

        /// <summary>
        /// Waits for the hold time, then flies the card toward the discard point while rotating,
        /// shrinking and fading it. If the card was hidden during the wait, nothing is started.
        /// </summary>
        private IEnumerator OverflowSequenceCoroutine()
        {
            yield return new WaitForSeconds(overflowHoldDuration);

            if (!_isShowing)
                yield break;

            // Without a discard point, the target is 300 units left and 200 units down from the
            // card's current world position.
            Vector3 targetPos = discardTargetPoint != null
                ? discardTargetPoint.position
                : transform.position + new Vector3(-300f, -200f, 0f);

            _discardSequence = DOTween.Sequence();
            _discardSequence.Append(
                _rectTransform.DOMove(targetPos, discardFlyDuration)
                    .SetEase(Ease.InBack)
            );
            _discardSequence.Join(
                _rectTransform.DORotate(new Vector3(0f, 0f, -45f), discardFlyDuration)
            );
            _discardSequence.Join(
                _rectTransform.DOScale(0.3f, discardFlyDuration)
            );

            if (canvasGroup != null)
            {
                // The fade takes 80% of the flight time; with 0.4 seconds of flight, the card is
                // fully transparent after 0.32 seconds, before the move ends.
                _discardSequence.Join(
                    canvasGroup.DOFade(0f, discardFlyDuration * 0.8f)
                );
            }

            // HideImmediate restores position, scale and rotation through ResetToOriginal, so the
            // next show starts from the layout captured in Awake.
            _discardSequence.OnComplete(HideImmediate);
        }

        private void StopAutoHide()
        {
            if (_autoHideCoroutine != null)
            {
                // The handle is cleared after stopping, so a second call is a no-op instead of
                // stopping a coroutine that has already ended.
                StopCoroutine(_autoHideCoroutine);
                _autoHideCoroutine = null;
            }
        }

        /// <summary>
        /// All three tween handles are killed together, so a fade, a scale or a discard sequence
        /// from a previous display cannot finish on top of a new one.
        /// </summary>
        private void KillAllTweens()
        {
            _fadeTween?.Kill();
            _scaleTween?.Kill();
            _discardSequence?.Kill();
        }

        private void ResetToOriginal()
        {
            if (_rectTransform != null)
            {
                // The anchored position is restored, undoing the world-space DOMove of the
                // overflow sequence. Rotation is set to identity because DORotate tilted the card
                // by -45 degrees.
                _rectTransform.anchoredPosition = _originalPosition;
                _rectTransform.localScale = _originalScale;
                _rectTransform.rotation = Quaternion.identity;
            }
        }

        private void PlaySound(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                // PlayOneShot lets a new clip overlap one still playing on the same source.
                audioSource.PlayOneShot(clip);
            }
        }
        #endregion
    }
}

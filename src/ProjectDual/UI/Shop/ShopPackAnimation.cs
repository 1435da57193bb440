/*
 * Runs a card-pack purchase and its reveal animation on a fixed row of card slots. A purchase
 * spends a free pack or gold through UserDataManager and asks GachaSystem for a PackResult. It
 * saves the new cards and dust, then gives each slot its result, all before any animation plays. A
 * single ShopState field gates input: Idle allows buying, Shaking and Spreading play a DOTween
 * timeline, Revealing takes card clicks or open-all, FlipAnimating blocks clicks during a flip,
 * and Complete waits for confirm, which gathers the cards and returns to Idle. Button and profile
 * listeners follow OnEnable/OnDisable, so Open and Close drive setup and teardown by toggling the
 * GameObject.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using ProjectDual.Audio;
using ProjectDual.Backend;
using ProjectDual.Cards;
using ProjectDual.Gacha;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Shop
{
    /// <summary>
    /// 상점 카드팩 개봉 연출 메인 컨트롤러.
    ///
    /// [UI 구조]
    /// ShopPackAnimation (이 스크립트가 붙은 루트)
    /// ├── Cards (5개 - 각각 GachaCardSlot 컴포넌트)
    /// ├── PurchaseButton (TMP_Text "100G" / "무료 뽑기 (3회 남음)")
    /// ├── ConfirmButton (TMP_Text "확인")
    /// ├── BackButton (TMP_Text "닫기")
    /// ├── InfoTexts
    /// │   ├── GoldValue (TMP_Text "500")
    /// │   └── DustValue (TMP_Text "120")
    /// └── FreePackText (TMP_Text "무료 뽑기 3회 남음")
    /// </summary>
    public class ShopPackAnimation : MonoBehaviour
    {
        #region Inner Types

        /// <summary>
        /// These are the phases of one purchase. Handlers compare against them to ignore input that
        /// arrives in the wrong phase, such as card clicks outside Revealing.
        /// </summary>
        private enum ShopState
        {
            Idle,
            Shaking,
            Spreading,
            Revealing,
            FlipAnimating,
            Complete,
        }

        #endregion

        #region Serialized Fields

        [Header("Card Slots (5개)")]
        [Tooltip("GachaCardSlot 컴포넌트가 붙은 카드 오브젝트들")]
        [SerializeField] private List<GachaCardSlot> cardSlots;

        [Header("Buttons")]
        [SerializeField] private Button purchaseButton;
        [SerializeField] private TMP_Text purchaseButtonText;
        [SerializeField] private Button confirmButton;
        [SerializeField] private TMP_Text confirmButtonText;
        [SerializeField] private Button backButton;
        [SerializeField] private Button openAllButton;
        [SerializeField] private TMP_Text openAllButtonText;

        [Header("External - 상점 열기 버튼 (로비 등)")]
        [Tooltip("외부에서 상점을 여는 버튼 (선택사항 - 자동으로 Open() 연결)")]
        [SerializeField] private Button externalOpenButton;

        [Header("Info Texts")]
        [SerializeField] private TMP_Text goldText;
        [SerializeField] private TMP_Text dustText;
        [SerializeField] private TMP_Text freePackText;
        [SerializeField] private GameObject freePackIcon;
        [SerializeField] private TMP_Text summaryText;

        [Header("Layout - 더미 위치 (시작점)")]
        [Tooltip("카드 더미의 앵커 위치 (오른쪽)")]
        [SerializeField] private Vector2 stackPosition = new Vector2(350f, 0f);

        [Header("Layout - 펼친 위치 (도착점)")]
        [Tooltip("첫 번째 카드 X 위치")]
        [SerializeField] private float spreadStartX = -600f;
        [Tooltip("카드 간 X 간격")]
        [SerializeField] private float spreadSpacing = 300f;
        [Tooltip("펼친 카드 Y 위치")]
        [SerializeField] private float spreadY = 30f;

        [Header("Animation - 더미 흔들림")]
        [SerializeField] private float shakeDuration = 0.5f;
        [SerializeField] private float shakeStrength = 15f;
        [SerializeField] private int shakeVibrato = 20;

        [Header("Animation - 카드 펼치기")]
        [SerializeField] private float spreadDuration = 0.4f;
        /// <summary>
        /// Each slot index adds this much start delay, so the cards leave the stack one after
        /// another rather than together.
        /// </summary>
        [SerializeField] private float spreadStagger = 0.08f;
        [SerializeField] private Ease spreadEase = Ease.OutBack;

        [Header("Animation - 카드 뒤집기")]
        [SerializeField] private float flipDuration = 0.35f;
        [SerializeField] private Ease flipOutEase = Ease.InQuad;
        [SerializeField] private Ease flipInEase = Ease.OutBack;

        [Header("Animation - 모두 열기")]
        [SerializeField] private float openAllInterval = 0.12f;

        [Header("Animation - 더미 랜덤 오프셋")]
        [SerializeField] private float stackRandomOffset = 5f;

        [Header("Settings")]
        [SerializeField] private bool logStatus = true;

        #endregion

        #region Events

        public event Action OnShopClosed;
        public event Action<PackResult> OnPackPurchased;

        #endregion

        #region Fields

        private ShopState _state = ShopState.Idle;
        private PackResult _currentPack;
        /// <summary>
        /// Counts the flips finished in the current pack. CheckAllRevealed compares it with the
        /// number of cards to detect the end.
        /// </summary>
        private int _revealedCount;
        /// <summary>
        /// KillCurrentSequence stops this sequence. It holds the shake-and-spread timeline or the
        /// open-all chain, not single flips.
        /// </summary>
        private Sequence _currentSequence;
        /// <summary>
        /// Guards OnClickPurchase across its awaits. _state stays Idle until the spend and save
        /// calls finish, so without this a second click could start another purchase.
        /// </summary>
        private bool _isPurchasing;

        /// <summary>펼친 카드의 최종 위치</summary>
        private List<Vector2> _spreadPositions = new List<Vector2>();

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Registered here and removed in OnDestroy, not in OnEnable/OnDisable, so the external
            // button can still reach Open after Close has deactivated this object.
            if (externalOpenButton != null)
            {
                externalOpenButton.onClick.AddListener(Open);
            }
        }

        private void Start()
        {
        }

        private void OnEnable()
        {
            if (purchaseButton != null)
                purchaseButton.onClick.AddListener(OnClickPurchase);
            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnClickConfirm);
            if (backButton != null)
                backButton.onClick.AddListener(OnClickBack);
            if (openAllButton != null)
                openAllButton.onClick.AddListener(OnClickOpenAll);

            // Slot click events report the slot index to OnCardSlotClicked. OnDisable removes each
            // subscription, so they stay paired.
            foreach (var card in cardSlots)
            {
                if (card != null) card.OnClicked += OnCardSlotClicked;
            }

            if (UserDataManager.Instance != null)
            {
                UserDataManager.Instance.OnProfileUpdated += OnProfileUpdated;
            }

            // Every activation starts from a stacked layout, whatever phase the previous session
            // ended in.
            ResetToIdle();
        }

        private void OnDisable()
        {
            if (purchaseButton != null)
                purchaseButton.onClick.RemoveListener(OnClickPurchase);
            if (confirmButton != null)
                confirmButton.onClick.RemoveListener(OnClickConfirm);
            if (backButton != null)
                backButton.onClick.RemoveListener(OnClickBack);
            if (openAllButton != null)
                openAllButton.onClick.RemoveListener(OnClickOpenAll);

            foreach (var card in cardSlots)
            {
                if (card != null) card.OnClicked -= OnCardSlotClicked;
            }

            if (UserDataManager.Instance != null)
            {
                UserDataManager.Instance.OnProfileUpdated -= OnProfileUpdated;
            }

            // Stops a running timeline so that no callback changes state or layout while the
            // object is inactive.
            KillCurrentSequence();
        }

        private void OnDestroy()
        {
            if (externalOpenButton != null)
            {
                externalOpenButton.onClick.RemoveListener(Open);
            }
        }

        #endregion

        #region Public API

        public void Open()
        {
            // Activating an inactive object already runs OnEnable and its reset. The explicit
            // reset also covers calling Open while the shop is already visible.
            gameObject.SetActive(true);
            ResetToIdle();
        }

        public void Close()
        {
            KillCurrentSequence();
            _state = ShopState.Idle;
            _isPurchasing = false;
            // Listeners are invoked before deactivation, so they see the object still active.
            OnShopClosed?.Invoke();
            gameObject.SetActive(false);
        }

        #endregion

        #region State Management

        /// <summary>
        /// Returns to the layout before a purchase: cards stacked, slots reinitialized by index,
        /// and confirm, open-all and summary hidden. The purchase button is enabled only if
        /// GachaSystem reports that a pack can be opened.
        /// </summary>
        private void ResetToIdle()
        {
            _state = ShopState.Idle;
            _revealedCount = 0;
            _isPurchasing = false;
            KillCurrentSequence();

            // Recomputed on each reset so the list has one position per current slot.
            CalculateSpreadPositions();

            MoveAllToStack();

            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (cardSlots[i] == null) continue;
                cardSlots[i].Initialize(i);
            }

            SetPurchaseButtonState(GachaSystem.CanOpenPack());
            if (confirmButton != null) confirmButton.gameObject.SetActive(false);
            if (openAllButton != null) openAllButton.gameObject.SetActive(false);
            if (summaryText != null) summaryText.gameObject.SetActive(false);
            if (openAllButtonText != null) openAllButtonText.text = Loc.Get("shop.open_all");
            if (confirmButtonText != null) confirmButtonText.text = Loc.Get("shop.confirm");

            RefreshCurrencyUI();
        }

        #endregion

        #region UI Layout

        /// <summary>
        /// Builds one target per slot, in slot order. PlayShakeAndSpread skips any slot whose index
        /// has no entry.
        /// </summary>
        private void CalculateSpreadPositions()
        {
            _spreadPositions.Clear();
            for (int i = 0; i < cardSlots.Count; i++)
            {
                float x = spreadStartX + spreadSpacing * i;
                _spreadPositions.Add(new Vector2(x, spreadY));
            }
        }

        private void MoveAllToStack()
        {
            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (cardSlots[i] == null) continue;
                var rt = cardSlots[i].RectTransform;
                // Offsets fall within ±stackRandomOffset (±5 with the defaults) and rotation
                // within ±3 degrees, so the stack looks loosely piled.
                float ox = UnityEngine.Random.Range(-stackRandomOffset, stackRandomOffset);
                float oy = UnityEngine.Random.Range(-stackRandomOffset, stackRandomOffset);
                float rz = UnityEngine.Random.Range(-3f, 3f);
                rt.anchoredPosition = stackPosition + new Vector2(ox, oy);
                rt.localRotation = Quaternion.Euler(0, 0, rz);
                rt.localScale = Vector3.one;
                // Later slots get higher sibling indices, so they draw on top of earlier ones in
                // the pile.
                rt.SetSiblingIndex(i);
            }
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// This is async void because it is a button listener. It runs until its first await and
        /// the rest resumes later, so the _state and _isPurchasing checks guard against re-entry in
        /// between.
        /// </summary>
        private async void OnClickPurchase()
        {
            if (_state != ShopState.Idle) return;
            if (_isPurchasing) return;
            _isPurchasing = true;
            SetPurchaseButtonState(false);

            var udm = UserDataManager.Instance;
            bool isFree = false;

            // Free packs are spent before gold, so when both are available no gold is taken.
            if (GachaSystem.HasFreePacks())
            {
                bool deducted = await udm.SpendFreePackAsync();
                // When a deduction fails, the button is restored and the purchase is abandoned
                // before any pack is opened.
                if (!deducted)
                {
                    _isPurchasing = false;
                    SetPurchaseButtonState(true);
                    return;
                }
                isFree = true;
                if (logStatus) Debug.Log($"[ShopAnim] 무료팩 사용 (남은: {udm.FreePackCount})");
            }
            else if (GachaSystem.CanAffordGold())
            {
                bool deducted = await udm.SpendGoldAsync(GachaSystem.PackPrice);
                if (!deducted)
                {
                    _isPurchasing = false;
                    SetPurchaseButtonState(true);
                    return;
                }
                if (logStatus) Debug.Log($"[ShopAnim] 골드 차감: -{GachaSystem.PackPrice}");
            }
            else
            {
                if (logStatus) Debug.Log("[ShopAnim] 개봉 불가: 무료팩도 골드도 없음");
                _isPurchasing = false;
                // Nothing can pay for a pack, so the button stays disabled.
                SetPurchaseButtonState(false);
                return;
            }

            RefreshCurrencyUI();

            // The profile's pity counter and the collection are passed so that GachaSystem can
            // base the result on them.
            _currentPack = GachaSystem.OpenPack(
                udm.Profile.GachaPity,
                udm.Collection,
                isFree);

            // Cards and dust are saved before the animation starts, so closing the shop mid-reveal
            // keeps the rewards.
            await ApplyPackResult(udm);

            OnPackPurchased?.Invoke(_currentPack);

            _revealedCount = 0;
            // The loop stops at the shorter of the slot list and the pack. Slots beyond the pack
            // keep the reset from ResetToIdle and get no result.
            for (int i = 0; i < cardSlots.Count && i < _currentPack.cards.Count; i++)
            {
                cardSlots[i].Initialize(i);
                cardSlots[i].SetCardResult(_currentPack.cards[i]);
            }

            // This is set only after all awaits, and from here the click guards rely on _state
            // instead of _isPurchasing.
            _state = ShopState.Shaking;
            _isPurchasing = false;

            AudioManager.Play(SFXType.CardPlay, 1f);

            PlayShakeAndSpread();
        }

          /// <summary>
          /// Groups the pack for saving. Non-duplicate cards become a cardId-to-count map, and
          /// duplicates add their dustValue to one total. For example, two new copies of card 7
          /// plus duplicates worth 5 and 20 give {7: 2} and 25 dust. Each add call runs only when
          /// it has something to add, and the profile is saved afterwards in every case.
          /// </summary>
          private async System.Threading.Tasks.Task ApplyPackResult(UserDataManager udm)
          {
              // 신규 카드만 집계 (중복 카드는 가루로 전환되었으므로 컬렉션 추가 제외)
              var totalCards = new Dictionary<int, int>();
              int totalDust = 0;

              foreach (var card in _currentPack.cards)
              {
                  if (card.isDuplicate)
                  {
                      totalDust += card.dustValue;
                  }
                  else
                  {
                      if (totalCards.ContainsKey(card.cardId))
                          totalCards[card.cardId]++;
                      else
                          totalCards[card.cardId] = 1;
                  }
              }

              if (totalCards.Count > 0)
                  await udm.AddCardsAsync(totalCards);

              if (totalDust > 0)
                  await udm.AddDustAsync(totalDust);

              await udm.SaveProfileAsync();

              if (logStatus)
                  Debug.Log($"[ShopAnim] 팩 결과: 신규={_currentPack.NewCardCount}, 중복={_currentPack.DuplicateCount}");
          }

        #endregion

        #region Animation - Shake & Spread

        private void PlayShakeAndSpread()
        {
            KillCurrentSequence();
            _currentSequence = DOTween.Sequence();

            // Join runs every card's shake in parallel, so the shake phase lasts shakeDuration
            // however many cards there are.
            foreach (var card in cardSlots)
            {
                if (card == null) continue;
                _currentSequence.Join(
                    card.RectTransform.DOShakeAnchorPos(
                        shakeDuration, shakeStrength, shakeVibrato,
                        90f, true, true));
            }

            // Appended after the joined shakes, so it fires at shakeDuration (0.5 s by default),
            // when spreading begins.
            _currentSequence.AppendCallback(() =>
            {
                _state = ShopState.Spreading;
                AudioManager.Play(SFXType.CardDraw, 1f);
            });

            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (cardSlots[i] == null || i >= _spreadPositions.Count) continue;

                var rt = cardSlots[i].RectTransform;
                var target = _spreadPositions[i];
                // With the defaults, slot 0 starts moving at 0.5 s and slot 4 at 0.5 + 0.08 * 4 =
                // 0.82 s.
                float delay = spreadStagger * i;

                _currentSequence.Insert(shakeDuration + delay,
                    rt.DOAnchorPos(target, spreadDuration)
                        .SetEase(spreadEase));

                // Rotation clears the random stack tilt in half the move time, so each card is
                // straight before it settles.
                _currentSequence.Insert(shakeDuration + delay,
                    rt.DOLocalRotate(Vector3.zero, spreadDuration * 0.5f)
                        .SetEase(Ease.OutCubic));

                // A small scale punch lands at the midpoint of each card's move.
                _currentSequence.Insert(shakeDuration + delay + spreadDuration * 0.5f,
                    rt.DOPunchScale(Vector3.one * 0.08f, 0.2f, 2, 1f));
            }

            // This marks the end of the last card's move: 0.5 + 0.08 * 4 + 0.4 = 1.22 s with five
            // slots and the defaults. The reveal phase opens 0.1 s after that.
            float totalSpreadTime = shakeDuration +
                spreadStagger * (cardSlots.Count - 1) +
                spreadDuration;

            _currentSequence.InsertCallback(totalSpreadTime + 0.1f, () =>
            {
                _state = ShopState.Revealing;

                foreach (var card in cardSlots)
                {
                    // Cards become clickable only here, so clicks during the shake or spread do
                    // nothing.
                    card?.SetInteractable(true);
                }

                if (openAllButton != null)
                {
                    openAllButton.gameObject.SetActive(true);
                    openAllButton.interactable = true;
                    // Starts from zero scale so the button pops in.
                    openAllButton.transform.localScale = Vector3.zero;
                    openAllButton.transform.DOScale(Vector3.one, 0.25f)
                        .SetEase(Ease.OutBack);
                }

                if (logStatus) Debug.Log("[ShopAnim] 카드 펼치기 완료 → 클릭하여 뒤집기");
            });
        }

        #endregion

        #region Animation - Card Flip

        private void OnCardSlotClicked(int index)
        {
            // Clicks are taken only in Revealing, so a second card cannot start flipping while
            // FlipAnimating is set.
            if (_state != ShopState.Revealing) return;
            if (index < 0 || index >= cardSlots.Count) return;
            if (cardSlots[index].IsRevealed) return;
            FlipCard(index);
        }

        private void FlipCard(int index)
        {
            var slot = cardSlots[index];
            // Checked again because open-all calls this method directly, without the click guards.
            if (slot.IsRevealed) return;

            _state = ShopState.FlipAnimating;
            slot.SetInteractable(false);

            var rt = slot.RectTransform;
            var cardResult = slot.CardResult;

            var seq = DOTween.Sequence();

            // Squashing X to zero and back imitates a turn. The face is swapped in the callback
            // while the card is edge-on, which hides the change.
            seq.Append(rt.DOScaleX(0f, flipDuration * 0.5f).SetEase(flipOutEase));

            seq.AppendCallback(() =>
            {
                slot.ShowFront();
                PlayRevealSound(cardResult.rarity);
            });

            seq.Append(rt.DOScaleX(1f, flipDuration * 0.5f).SetEase(flipInEase));

            seq.AppendCallback(() =>
            {
                if (cardResult.rarity == Rarity.Legendary)
                    slot.PlayLegendaryEffect();
                else if (cardResult.rarity == Rarity.Epic)
                    slot.PlayEpicEffect();

                // The state goes back to Revealing after each flip, so the next click or open-all
                // flip can proceed.
                _revealedCount++;
                _state = ShopState.Revealing;
                CheckAllRevealed();
            });
        }

        #endregion

        #region Animation - Open All

        private void OnClickOpenAll()
        {
            if (_state != ShopState.Revealing) return;
            // Disabled at once so a second press cannot queue another chain of flips.
            if (openAllButton != null) openAllButton.interactable = false;

            var unrevealedIndices = new List<int>();
            for (int i = 0; i < cardSlots.Count; i++)
            {
                if (cardSlots[i] != null && !cardSlots[i].IsRevealed)
                    unrevealedIndices.Add(i);
            }

            // Sorted by the underlying Rarity value, lowest first, so cards with higher values are
            // revealed last.
            unrevealedIndices.Sort((a, b) =>
            {
                var rarityA = cardSlots[a].CardResult.rarity;
                var rarityB = cardSlots[b].CardResult.rarity;
                return rarityA.CompareTo(rarityB);
            });

            var seq = DOTween.Sequence();
            _currentSequence = seq;
            foreach (int i in unrevealedIndices)
            {
                int captured = i;
                seq.AppendCallback(() => FlipCard(captured));
                // Each interval covers a full flip plus openAllInterval, so one flip normally
                // finishes and returns the state to Revealing before the next begins.
                seq.AppendInterval(flipDuration + openAllInterval);
            }
        }

        #endregion

        #region Completion

        private void CheckAllRevealed()
        {
            // Uses the smaller of the slot and card counts, which matches how many slots received
            // a result. A null card list counts as zero.
            int cardCount = Mathf.Min(cardSlots.Count, _currentPack.cards?.Count ?? 0);
            if (_revealedCount < cardCount) return;

            _state = ShopState.Complete;

            if (openAllButton != null)
                openAllButton.gameObject.SetActive(false);

            if (summaryText != null)
            {
                summaryText.text = BuildSummaryText();
                summaryText.gameObject.SetActive(true);
                summaryText.alpha = 0f;
                // Fades the summary in from fully transparent over 0.3 s.
                DOTween.To(() => summaryText.alpha, x => summaryText.alpha = x, 1f, 0.3f);
            }

            if (confirmButton != null)
            {
                confirmButton.gameObject.SetActive(true);
                confirmButton.transform.localScale = Vector3.zero;
                confirmButton.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
            }

            RefreshCurrencyUI();
            // The purchase button is re-evaluated here because RefreshCurrencyUI only updates it
            // in Idle.
            SetPurchaseButtonState(GachaSystem.CanOpenPack());

            if (logStatus) Debug.Log("[ShopAnim] 모든 카드 공개 완료!");
        }

        #endregion

        #region Confirm (수습)

        private void OnClickConfirm()
        {
            if (_state != ShopState.Complete) return;

            var seq = DOTween.Sequence();

            // Walks the slots from last to first with delay = (Count - 1 - i) * 0.05. With five
            // slots, slot 4 starts at 0 s and slot 0 at 0.2 s.
            for (int i = cardSlots.Count - 1; i >= 0; i--)
            {
                if (cardSlots[i] == null) continue;
                var rt = cardSlots[i].RectTransform;
                int idx = i;
                float delay = (cardSlots.Count - 1 - i) * 0.05f;

                seq.Insert(delay,
                    rt.DOAnchorPos(stackPosition, 0.25f).SetEase(Ease.InBack));
                seq.Insert(delay,
                    rt.DOScale(Vector3.one, 0.25f));

                // Each card turns face down 0.1 s into its 0.25 s return.
                seq.InsertCallback(delay + 0.1f, () =>
                {
                    cardSlots[idx].ShowBack();
                });
            }

            // Resetting after the last card arrives rebuilds the random pile and re-evaluates the
            // purchase button.
            seq.OnComplete(() => ResetToIdle());
        }

        #endregion

        #region Back

        private void OnClickBack()
        {
            // Back is ignored while a flip runs or the cards are spreading. In other phases the
            // shop closes at once, and a bought pack's rewards are already saved.
            if (_state == ShopState.FlipAnimating || _state == ShopState.Spreading) return;
            KillCurrentSequence();
            Close();
        }

        #endregion

        #region UI Updates

        private void RefreshCurrencyUI()
        {
            // A missing manager or profile shows zeros.
            var profile = UserDataManager.Instance?.Profile;

            if (goldText != null)
                goldText.text = $"{profile?.Gold ?? 0}";

            if (dustText != null)
                dustText.text = $"{profile?.Dust ?? 0}";

            if (freePackText != null)
            {
                int free = profile?.FreePacks ?? 0;
                // With no free packs, the count text and its icon are hidden.
                freePackText.text = free > 0 ? $"{free}" : "";
                freePackText.gameObject.SetActive(free > 0);
                freePackIcon.SetActive(free > 0);
            }

            // Outside Idle, the purchase button keeps the state that the animation flow gave it.
            if (_state == ShopState.Idle)
                SetPurchaseButtonState(GachaSystem.CanOpenPack());
        }

        private void SetPurchaseButtonState(bool enabled)
        {
            if (purchaseButton != null)
            {
                purchaseButton.interactable = enabled;
                if (logStatus) Debug.Log($"[ShopAnim] PurchaseButton.interactable = {enabled} (state={_state}, canOpen={GachaSystem.CanOpenPack()})");
            }

            if (purchaseButtonText != null)
            {
                // The label shows the free-pack count while any free packs exist, otherwise the
                // gold price, which matches the payment order in OnClickPurchase.
                if (GachaSystem.HasFreePacks())
                    purchaseButtonText.text = Loc.Format("shop.free_open", GachaSystem.FreePackCount);
                else
                    purchaseButtonText.text = $"{GachaSystem.PackPrice}G";
            }
        }

        private string BuildSummaryText()
        {
            var parts = new List<string>();

            // A pack with no gold spent is labelled free.
            if (_currentPack.goldSpent == 0)
                parts.Add(Loc.Get("shop.free_label"));

            if (_currentPack.NewCardCount > 0)
                parts.Add(Loc.Format("shop.new_cards", _currentPack.NewCardCount));

            if (_currentPack.DuplicateCount > 0)
                parts.Add(Loc.Format("shop.dup_cards", _currentPack.DuplicateCount));

            if (_currentPack.totalDust > 0)
                parts.Add(Loc.Format("shop.dust_gain", _currentPack.totalDust));

            // Parts join in a fixed order: free label, new cards, duplicates, then dust. If none
            // apply, a generic result text is shown.
            return parts.Count > 0
                ? string.Join("  ·  ", parts)
                : Loc.Get("shop.pack_result");
        }

        private void OnProfileUpdated(UserProfileData profile)
        {
            RefreshCurrencyUI();
        }

        #endregion

        #region Helpers

        private void KillCurrentSequence()
        {
            // Only an active sequence is killed and cleared; a finished one stays referenced.
            if (_currentSequence != null && _currentSequence.IsActive())
            {
                _currentSequence.Kill();
                _currentSequence = null;
            }
        }

        private void PlayRevealSound(Rarity rarity)
        {
            // Rarities without a case play no sound.
            switch (rarity)
            {
                case Rarity.Common:
                    AudioManager.Play(SFXType.CardPlay, 1f);
                    break;
                case Rarity.Rare:
                    AudioManager.Play(SFXType.CardDraw, 1f);
                    break;
                case Rarity.Epic:
                    AudioManager.Play(SFXType.CardSpell, 1f);
                    break;
                case Rarity.Legendary:
                    AudioManager.Play(SFXType.SpellHeal, 1f);
                    break;
            }
        }

        #endregion
    }
}

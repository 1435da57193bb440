/*
 * Drives the on-screen hand of card slots: it gathers or spawns BattleCardView slots under this
 * object, caches each slot's RectTransform and CanvasGroup in parallel arrays, asks
 * BattleHandFanLayout for a target position, Z rotation and scale per slot, and then either snaps
 * the cards there or tweens them with DOTween. Draw animations fly cards from the deck anchor to
 * their fan targets, and discard animations sweep one card to the discard anchor and then hide it
 * or bring it back. Layout and animation entry points re-run ResolveSlots, CacheRefs and a target
 * rebuild in that order, because CacheRefs reallocates the target arrays and they must be refilled
 * before anything is applied. One Sequence is kept in _seq, so starting a new animation kills the
 * previous one, and _isAnimating plus the optional BattleStateManager hooks mark when an animation
 * is running.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// Meant to sit on a RectTransform under a Canvas; after Awake a BattleHandFanLayout is always
    /// present, because one is added when none is found.
    /// </summary>
    public class BattleHandView : MonoBehaviour
    {
        /// <summary>
        /// Also acts as a floor: ResolveSlots and GetSlotViews pad auto-found slots to
        /// Mathf.Max(slotCount, 10), so slotCount 6 still yields 10 slot entries.
        /// </summary>
        private const int DefaultSlotCount = 10;

        [Header("Slots (BattleCardView)")]
        [SerializeField] private BattleCardView[] slots = new BattleCardView[DefaultSlotCount];
        /// <summary>
        /// ResolveSlots forces this to false whenever spawnSlotsAtRuntime is on, so a child search
        /// never replaces the array that EnsureRuntimeSlots built.
        /// </summary>
        [SerializeField] private bool autoFindSlots = true;
        /// <summary>
        /// Caps what gets cached and animated: CacheRefs uses min(slotCount, slots.Length), so with
        /// slotCount 8 and 10 slots only the first 8 are laid out.
        /// </summary>
        [SerializeField] private int slotCount = DefaultSlotCount;
        /// <summary>
        /// Sets anchorMin, anchorMax and pivot to (0.5, 0.5) on slots cloned in ResolveSlots and on
        /// every collected slot in EnsureRuntimeSlots, so anchoredPosition targets are measured
        /// from the parent's center.
        /// </summary>
        [SerializeField] private bool forceCenterAnchors = true;
        [Header("Runtime Spawn (optional)")]
        [SerializeField] private bool spawnSlotsAtRuntime = false; // center/enemy 공용으로 쓸 수 있도록(원하면 true로)
        [SerializeField] private BattleCardView slotPrefab;        // 런타임 슬롯 생성용 프리팹
        /// <summary>
        /// Falls back to this object's own RectTransform when left empty.
        /// </summary>
        [SerializeField] private RectTransform slotsRoot;          // 슬롯들이 붙는 컨테이너(보통 HandView 루트)

        [Header("Anchors")]
        [Tooltip("Left deck position (draw start)")]
        [SerializeField] private RectTransform deckAnchor;
        /// <summary>
        /// When null, discarded cards sweep to the hand's own position instead.
        /// </summary>
        [Tooltip("Right discard position (use destination)")]
        [SerializeField] private RectTransform discardAnchor;

        [Header("Fan Layout (component)")]
        [SerializeField] private BattleHandFanLayout fanLayout;
        /// <summary>
        /// In Awake the legacy values below are handed to TryMigrateFromLegacy; whether they are
        /// applied is decided by that component.
        /// </summary>
        [SerializeField] private bool migrateLegacyFanSettingsOnAwake = true;
        [Header("Fan Origin (center position)")]
        [Tooltip("Fan layout origin. If empty, uses (0,0)")]
        [SerializeField] private RectTransform fanOrigin;
        [Tooltip("Offset when fanOrigin is null (HandView local)")]
        [SerializeField] private Vector2 fanOriginOffset = Vector2.zero;
        /// <summary>
        /// A LayoutGroup repositions its children on every layout pass and would fight the tweens,
        /// so it is disabled for the duration of an animation and restored to its previous enabled
        /// state afterwards.
        /// </summary>
        [SerializeField] private bool disableLayoutWhileAnimating = true;

        [Header("Layout (optional)")]
        [Tooltip("Disable LayoutGroup during animation")]
        [SerializeField] private LayoutGroup layoutGroup;

        /// <summary>
        /// Returns the component found or added in Awake.
        /// </summary>
        public BattleHandFanLayout FanLayout => fanLayout;

        // ---------------- Fan Layout Settings ----------------
        [Header("Fan Layout (Hearthstone-ish)")]
        [SerializeField] private float fanSpacingX  = 260f;   // 카드 간격
        [SerializeField] private float fanCurveY    = 36f;    // 중앙 기준 높이 (U자)
        [SerializeField] private float fanAngle     = 14f;    // ±도
        [SerializeField] private float baseScale    = 1.0f;
        [SerializeField] private float selectedLiftY = 28f;

        // ---------------- Tween Settings ----------------
        [Header("Draw Tween")]
        [SerializeField] private float drawDuration  = 0.18f;
        [SerializeField] private float drawStagger   = 0.04f;
        /// <summary>
        /// Cards start at 0.82 of unit scale and grow to their fan target scale over drawDuration.
        /// </summary>
        [SerializeField] private float drawStartScale = 0.82f;
        /// <summary>
        /// Added to the target Y to make the intermediate point of the two-leg flight, so each card
        /// overshoots upward by 55 units before settling.
        /// </summary>
        [SerializeField] private float flyArcY       = 55f;

        [Header("Discard Tween")]
        [SerializeField] private float discardDuration     = 0.14f;
        [SerializeField] private float discardScale        = 0.80f;
        [SerializeField] private float discardHoldDuration = 0.14f;
        [SerializeField] private float discardReturnDuration = 0.14f;

        // ---------------- State ----------------
        private RectTransform   _handRt;
        private Canvas          _rootCanvas;
        /// <summary>
        /// _rts, _cgs and the three target arrays are reallocated together by CacheRefs with one
        /// shared length, and index i always refers to slots[i]; entries stay null where the slot
        /// is null.
        /// </summary>
        private RectTransform[] _rts;
        private CanvasGroup[]   _cgs;
        private Vector2[]       _targetPos;
        private float[]         _targetRotZ;
        private float[]         _targetScale;
        /// <summary>
        /// -1 means no selection; it is passed to BuildTargets so the fan layout can treat the
        /// selected card differently.
        /// </summary>
        private int             _selectedIndex = -1;
        /// <summary>
        /// The one sequence owned by this view; KillSeqSafe kills it before any new draw or discard
        /// animation is built.
        /// </summary>
        private Sequence        _seq;
        private bool            _isAnimating = false;
        /// <summary>
        /// Captured in BeginAnimationState before the caller disables the LayoutGroup, and read
        /// only by KillSeqSafe to restore the group when a sequence is cut short; completion
        /// callbacks use their own local copy.
        /// </summary>
        private bool            _layoutWasEnabled = false;
        /// <summary>
        /// OnAnimComplete below is raised at the end of PlayDraw, PlayDrawSingle and
        /// RevealAllCardsWithDrawFx sequences, but not after discards and not when a sequence is
        /// killed.
        /// </summary>
        public bool IsAnimating => _isAnimating;

        // 연출 완료 콜백 (Controller에서 구독)
        public event System.Action OnAnimComplete;

        // ----------------------------------------------------------
        // Lifecycle
        // ----------------------------------------------------------
        void Awake()
        {
            // Cached for coordinate conversion; GetLocalPoint re-resolves both if they are still
            // null when called.
            _handRt     = transform as RectTransform;
            _rootCanvas = GetComponentInParent<Canvas>();

            // Inspector references win; otherwise the components are looked up on this object, and
            // a fan layout is added if none exists.
            if (layoutGroup == null)
                layoutGroup = GetComponent<LayoutGroup>();
            if (fanLayout == null)
                fanLayout = GetComponent<BattleHandFanLayout>();
            if (fanLayout == null)
                fanLayout = gameObject.AddComponent<BattleHandFanLayout>();
            if (migrateLegacyFanSettingsOnAwake && fanLayout != null)
            {
                fanLayout.TryMigrateFromLegacy(
                    fanOrigin,
                    fanOriginOffset,
                    fanSpacingX,
                    fanCurveY,
                    fanAngle,
                    baseScale,
                    selectedLiftY);
            }

            // Order matters: slots are spawned before they are resolved, CacheRefs sizes the
            // arrays from the final slot list, targets are filled, then cards snap into place
            // without tweens.
            EnsureRuntimeSlots();
            ResolveSlots();
            CacheRefs();
            RebuildFanTargets();
            ApplyFanInstant();
        }

        // ---------------- State Manager Integration ----------------
        // (인스펙터에서 Off 상태가 기본값)
        [Header("State Manager Integration")]
        [SerializeField] private bool useStateManager = false;
        /// <summary>
        /// When set, selection events from the state manager are ignored and BeginAnimation or
        /// EndAnimation are never forwarded.
        /// </summary>
        [SerializeField] private bool isEnemyHand = false;

        /// <summary>
        /// Assigned only in OnEnable when useStateManager is on and an instance exists; null
        /// otherwise, which disables every state-manager branch.
        /// </summary>
        [Obsolete("Phase 3: useStateManager=false가 기본값")]
        private ProjectDual.Net.BattleStateManager _stateManager;

        /// <summary>
        /// Repeats the Awake setup because OnEnable also runs after Awake on first enable, and
        /// later re-enables need the cards re-snapped to the current slot list.
        /// </summary>
        void OnEnable()
        {
            EnsureRuntimeSlots();
            ResolveSlots();
            CacheRefs();
            RebuildFanTargets();
            ApplyFanInstant();

            // [Deprecated] useStateManager=false이면 이 블록 전체 비활성
            if (useStateManager)
            {
                // Subscriptions made here are removed in OnDisable, which keeps them paired across
                // enable and disable cycles.
                _stateManager = ProjectDual.Net.BattleStateManager.Instance;
                if (_stateManager != null)
                {
                    _stateManager.OnSelectionChanged += OnStateManagerSelectionChanged;
                    _stateManager.OnHandChanged      += OnStateManagerHandChanged;
                }
            }
        }

        void OnDisable()
        {
            // Stops the running sequence and tweens so they do not continue on a disabled object;
            // this also resets every cached card to alpha 1 and clickable.
            KillSeqSafe();
            if (_stateManager != null)
            {
                _stateManager.OnSelectionChanged -= OnStateManagerSelectionChanged;
                _stateManager.OnHandChanged      -= OnStateManagerHandChanged;
                _stateManager = null;
            }
        }

        [Obsolete("Phase 3: BattleHUDController가 SetSelected() 호출")]
        private void OnStateManagerSelectionChanged()
        {
            // Selection applies to the player's hand only.
            if (isEnemyHand)
                return;

            // A missing manager maps to -1, and SetSelectedInternal is skipped when the index is
            // unchanged to avoid a redundant reorder and tween.
            int sid = _stateManager?.SelectedCardIndex ?? -1;
            if (_selectedIndex != sid)
                SetSelectedInternal(sid);
        }
        
        [Obsolete("Phase 3: BattleHUDController가 RefreshLayout() 호출")]
        private void OnStateManagerHandChanged()
        {
            // Skips relayout while this view's own draw or discard sequence is running, since the
            // tween would fight it.
            if (_isAnimating) return;

            // 드로우/디스카드 애니 중에는 레이아웃 갱신 스킵
            if (_stateManager != null &&
                (_stateManager.CurrentAnimationState == ProjectDual.Net.BattleStateManager.AnimationState.Drawing ||
                 _stateManager.CurrentAnimationState == ProjectDual.Net.BattleStateManager.AnimationState.Discarding))
                return;

            // Uses the same 0.12 s duration as the parameterless RefreshLayout.
            RefreshLayout(animate: true, duration: 0.12f);
        }

        // ----------------------------------------------------------
        // Resolve & Cache
        // ----------------------------------------------------------
        private void ResolveSlots()
        {
            // 중요: slotCount는 "항상" 보정한다.
            // slots 배열은 EnsureRuntimeSlots()에서 이미 채워질 수 있으므로,
            // slots가 null/빈 배열일 때만 보정하면 슬롯 개수가 영구적으로 틀어질 수 있다.
            if (spawnSlotsAtRuntime) autoFindSlots = false;
            // Without auto-find the serialized or runtime-spawned array is used as is.
            if (!autoFindSlots) return;

            // Example: slotCount 6 gives a target of 10 slots; slotCount 14 gives 14.
            int target = Mathf.Max(slotCount, DefaultSlotCount);

            // 1) 캐시된 슬롯이 이미 충분하면 유지
            if (slots != null && slots.Length >= target)
            {
                // The cached array is kept only if its first target entries are all assigned;
                // entries beyond the target are not checked.
                bool ok = true;
                for (int i = 0; i < target; i++)
                {
                    if (slots[i] == null) { ok = false; break; }
                }
                if (ok) return;
            }

            // 2) 현재 자식에서 슬롯을 수집
            var found = GetComponentsInChildren<BattleCardView>(true);
            // With no card views under this object the existing array is left untouched.
            if (found == null || found.Length == 0) return;

            // Sorting by sibling index makes slot i follow hierarchy order, which
            // RestoreSiblingOrder and the draw callbacks later reimpose.
            System.Array.Sort(found, (a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));

            // 3) 부족하면 "원본(SampleNihil)"을 복제해서 보충 (DualGame 슬롯 누락 방지)
            if (found.Length < target && found.Length > 0)
            {
                // The first found view is cloned into its own parent to pad the list; for example
                // 7 found with a target of 10 creates HandCard_7 to HandCard_9, each forced active
                // even if the template was inactive.
                var template = found[0];
                var parent = template.transform.parent;
                var expanded = new List<BattleCardView>(found);

                for (int i = found.Length; i < target; i++)
                {
                    var clone = Instantiate(template, parent);
                    clone.name = $"HandCard_{i}";
                    clone.gameObject.SetActive(true);

                    if (forceCenterAnchors)
                    {
                        var rt = clone.GetComponent<RectTransform>();
                        if (rt != null) { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f); }
                    }

                    expanded.Add(clone);
                }
                found = expanded.ToArray();
            }

            // 4) slots 배열에 할당 (최대/최소 보정)
            slots = new BattleCardView[Mathf.Max(target, found.Length)];
            for (int i = 0; i < slots.Length; i++) slots[i] = (i < found.Length) ? found[i] : null;
        }

        private void EnsureRuntimeSlots()
        {
            // Without a prefab nothing is spawned and the slot array is left as it was.
            if (!spawnSlotsAtRuntime) return;
            if (slotPrefab == null) return;

            if (slotsRoot == null) slotsRoot = transform as RectTransform;
            if (slotsRoot == null) return;

            // Find existing
            var existing = new System.Collections.Generic.List<BattleCardView>();
            // Only direct children of slotsRoot are counted, in child order, whether active or
            // not.
            for (int i = 0; i < slotsRoot.childCount; i++)
            {
                var v = slotsRoot.GetChild(i).GetComponent<BattleCardView>();
                if (v != null) existing.Add(v);
            }

            // Spawn to required count
            for (int i = existing.Count; i < slotCount; i++)
            {
                var v = Instantiate(slotPrefab, slotsRoot);
                v.name = $"HandCard_{i}";
                existing.Add(v);
            }

            // If too many, keep only first N
            if (existing.Count > slotCount)
            {
                existing.RemoveRange(slotCount, existing.Count - slotCount);
            }

            // Force center anchors on these cards if needed
            if (forceCenterAnchors)
            {
                for (int i = 0; i < existing.Count; i++)
                {
                    var rt = existing[i].GetComponent<RectTransform>();
                    if (rt == null) continue;
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                }
            }

            // Replaces the slot array outright; ResolveSlots then returns early because it forces
            // autoFindSlots off in this mode.
            slots = existing.ToArray();
        }


        // Exposes currently cached slot views (ordered by hierarchy sibling index).
        // Used by BattleHUDController to map server hand ids -> visible idle holders.
        public BattleCardView[] GetSlotViews()
        {
            // Rebuilds only when the array is empty or its first entry is null, sorting children
            // by sibling index like ResolveSlots but without cloning templates.
            if (slots == null || slots.Length == 0 || slots[0] == null)
            {
                var found = GetComponentsInChildren<BattleCardView>(true);
                if (found != null && found.Length > 0)
                {
                    Array.Sort(found, (a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
                    int target = Mathf.Max(slotCount, DefaultSlotCount);
                    slots = new BattleCardView[Mathf.Max(target, found.Length)];
                    for (int i = 0; i < slots.Length; i++)
                        slots[i] = (i < found.Length) ? found[i] : null;
                    // Keeps the cached arrays in step with the new slot list; the reallocated
                    // target arrays are refilled by the next RefreshLayout or draw call.
                    CacheRefs();
                }
            }

            // Returns the live array itself, so changes made by the caller affect this view.
            return slots;
        }

        /// <summary>
        /// Out-of-range indexes, including any negative value, clear the selection.
        /// </summary>
        public void SetSelected(int index)
        {
            SetSelectedInternal(index);
        }

        /// <summary>
        /// Unlike SetSelected, these overloads store the index without range checking or sibling
        /// reordering before relaying out.
        /// </summary>
        public void RefreshLayout(int selectedIndex)
        {
            _selectedIndex = selectedIndex;
            RefreshLayout(true, 0.12f);
        }

        public void RefreshLayout(bool animate, float duration, int selectedIndex)
        {
            _selectedIndex = selectedIndex;
            RefreshLayout(animate, duration);
        }

        public void RefreshLayout()
        {
            RefreshLayout(true, 0.12f);
        }

        /// <summary>
        /// Re-resolves and re-caches before building targets so the layout reflects slots added or
        /// removed since the last call.
        /// </summary>
        public void RefreshLayout(bool animate, float duration)
        {
            ResolveSlots();
            CacheRefs();
            RebuildFanTargets();

            // The tween path eases over duration; the immediate path kills running tweens first so
            // they cannot overwrite the snapped values.
            if (animate) ApplyFanTween(duration);
            else ApplyFanImmediate();
        }

        private void SetSelectedInternal(int index)
        {
            // Valid indexes are bounded by the cached count; for example index 12 with 10 cached
            // slots clears the selection.
            int len      = _rts?.Length ?? 0;
            int prevIdx  = _selectedIndex;
            _selectedIndex = (index >= 0 && index < len) ? index : -1;

            // 이전 선택카드 → siblingIndex 원복 (회귀 버그 방지)
            if (prevIdx != _selectedIndex)
                RestoreSiblingOrder();

            // 새 선택카드 → 마지막으로 (가로막 방지)
            if (_selectedIndex >= 0 && _rts[_selectedIndex] != null)
                _rts[_selectedIndex].SetAsLastSibling();

            // The fan targets are rebuilt with the new selection and eased in over 0.1 s.
            RebuildFanTargets();
            ApplyFanTween(0.1f);
        }

        /// SiblingIndex를 카드 슬롯 순서(0→N)로 원복
        private void RestoreSiblingOrder()
        {
            // Places slot i at sibling position i, which matches slot order when the slots share
            // one parent.
            if (_rts == null) return;
            for (int i = 0; i < _rts.Length; i++)
                if (_rts[i] != null) _rts[i].SetSiblingIndex(i);
        }

        // ==========================================================
        // PlayDraw : HS 스타일 순차 드로우 (덱 위치 → 부채꼴 착지)
        // ==========================================================
        public void PlayDraw()
        {
            // Animates every cached slot but does not change active state, so inactive slots are
            // positioned but stay hidden.
            ResolveSlots();
            CacheRefs();
            RebuildFanTargets();
            // The previous sequence is killed before the new one begins, so its animation state is
            // closed first.
            KillSeqSafe();
            BeginAnimationState(ProjectDual.Net.BattleStateManager.AnimationState.Drawing);

            // Captured before disabling so the completion callback can restore the group to
            // exactly its prior state.
            bool layoutWasEnabled = false;
            if (disableLayoutWhileAnimating && layoutGroup != null)
            {
                layoutWasEnabled = layoutGroup.enabled;
                layoutGroup.enabled = false;
            }

            // The deck point is converted into the hand's local space and used directly as each
            // card's starting anchoredPosition.
            Vector2 deckLocal = GetLocalPoint(deckAnchor != null ? deckAnchor : _handRt);

            // 초기 상태: 덱 위치, scale 축소, alpha 0
            for (int i = 0; i < _rts.Length; i++)
            {
                if (_rts[i] == null || _cgs[i] == null) continue;
                _rts[i].anchoredPosition = deckLocal;
                _rts[i].localRotation    = Quaternion.identity;
                _rts[i].localScale       = Vector3.one * drawStartScale;

                // Cards are invisible and cannot be clicked until they land.
                _cgs[i].alpha          = 0f;
                _cgs[i].blocksRaycasts = false;
                _cgs[i].interactable   = false;
            }

            // SetUpdate(true) runs the sequence on unscaled time, so it plays even when
            // Time.timeScale is 0.
            _seq = DOTween.Sequence().SetUpdate(true);

            for (int i = 0; i < _rts.Length; i++)
            {
                int idx = i;
                if (_rts[idx] == null || _cgs[idx] == null) continue;

                // Staggers the start of each card's flight by its slot index.
                float delay = idx * drawStagger;

                // 목표보다 약간 위쪽을 거쳐 착지하는 포물선
                Vector2 arcPos = _targetPos[idx] + new Vector2(0f, flyArcY);

                _seq.Insert(delay,
                    DOTweenModuleUI.DOFade(_cgs[idx], 1f, drawDuration * 0.6f)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(delay,
                    _rts[idx].DOScale(_targetScale[idx], drawDuration)
                        .SetEase(Ease.OutCubic));

                // 상승 후 부드럽게 착지
                _seq.Insert(delay,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], arcPos, drawDuration * 0.55f)
                        .SetEase(Ease.OutCubic));
                // The second leg starts exactly when the first ends, since 0.55 + 0.45 of
                // drawDuration covers the whole flight.
                _seq.Insert(delay + drawDuration * 0.55f,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], _targetPos[idx], drawDuration * 0.45f)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(delay,
                    _rts[idx].DORotate(new Vector3(0f, 0f, _targetRotZ[idx]), drawDuration)
                        .SetEase(Ease.OutCubic));

                // Input is re-enabled per card as soon as that card lands.
                _seq.InsertCallback(delay + drawDuration, () =>
                {
                    if (_cgs[idx] == null) return;
                    _cgs[idx].blocksRaycasts = true;
                    _cgs[idx].interactable   = true;
                });

                // Near the end of each flight the card returns to its slot's sibling position,
                // undoing any earlier SetAsLastSibling from selection.
                _seq.InsertCallback(delay + drawDuration * 0.9f, () =>
                {
                    if (_rts[idx] != null)
                        _rts[idx].SetSiblingIndex(idx);
                });
            }

            // Runs only when the sequence completes normally; a killed sequence leaves the restore
            // to KillSeqSafe.
            _seq.OnComplete(() =>
            {
                if (disableLayoutWhileAnimating && layoutGroup != null)
                    layoutGroup.enabled = layoutWasEnabled;
                EndAnimationState();
                OnAnimComplete?.Invoke();
            });
        }

        /// <summary>
        /// activeCount is the hand size after the draw and drawCount the number of new cards;
        /// activeCount 5 with drawCount 2 gives oldCount 3, so slots 0 to 2 reflow, slots 3 and 4
        /// fly in, and slots 5 and up are deactivated.
        /// </summary>
        public void PlayDrawSingle(int activeCount, int drawCount)
        {
            ResolveSlots();
            CacheRefs();

            // Negative counts are treated as zero.
            if (activeCount < 0) activeCount = 0;
            if (drawCount < 0) drawCount = 0;

            int cacheLen = _rts?.Length ?? 0;
            // With nothing cached the method returns without starting an animation or raising
            // OnAnimComplete.
            if (cacheLen == 0) return;

            // Clamped to the cache, so 12 with 10 cached becomes 10; a drawCount larger than
            // activeCount gives oldCount 0 and every card flies in.
            activeCount = Mathf.Clamp(activeCount, 0, cacheLen);
            int oldCount = Mathf.Max(0, activeCount - drawCount);

            KillSeqSafe();
            BeginAnimationState(ProjectDual.Net.BattleStateManager.AnimationState.Drawing);

            bool layoutWasEnabled = false;
            if (disableLayoutWhileAnimating && layoutGroup != null)
            {
                layoutWasEnabled = layoutGroup.enabled;
                layoutGroup.enabled = false;
            }

            // Cards already in hand are made active so they can reflow to their new fan positions.
            for (int i = 0; i < oldCount && i < cacheLen; i++)
                if (slots[i] != null) slots[i].gameObject.SetActive(true);

            Vector2 deckLocal = GetLocalPoint(deckAnchor != null ? deckAnchor : _handRt);

            for (int i = oldCount; i < activeCount && i < cacheLen; i++)
            {
                if (slots[i] != null) slots[i].gameObject.SetActive(true);
                if (_rts[i] != null)
                {
                    _rts[i].anchoredPosition = deckLocal;
                    _rts[i].localRotation = Quaternion.identity;
                    _rts[i].localScale = Vector3.one * drawStartScale;
                }
                if (_cgs[i] != null)
                {
                    _cgs[i].alpha = 0f;
                    _cgs[i].blocksRaycasts = false;
                    _cgs[i].interactable = false;
                }
            }

            // Slots beyond the new hand size are hidden.
            for (int i = activeCount; i < cacheLen; i++)
                if (slots[i] != null) slots[i].gameObject.SetActive(false);

            // Targets are computed for only activeCount cards, so spacing matches the visible hand
            // size.
            RebuildFanTargetsForCount(activeCount);

            _seq = DOTween.Sequence().SetUpdate(true);

            // Existing cards tween from wherever they are now, with no delay, while the new cards
            // fly in.
            for (int i = 0; i < oldCount && i < cacheLen; i++)
            {
                int idx = i;
                if (_rts[idx] == null) continue;

                _seq.Insert(0f,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], _targetPos[idx], drawDuration)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(0f,
                    _rts[idx].DORotate(new Vector3(0f, 0f, _targetRotZ[idx]), drawDuration)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(0f,
                    _rts[idx].DOScale(_targetScale[idx], drawDuration)
                        .SetEase(Ease.OutQuad));
            }

            for (int i = oldCount; i < activeCount && i < cacheLen; i++)
            {
                int idx = i;
                if (_rts[idx] == null || _cgs[idx] == null) continue;

                // The delay is counted from the first new card, so slot oldCount starts
                // immediately.
                float delay = (idx - oldCount) * drawStagger;

                Vector2 arcPos = _targetPos[idx] + new Vector2(0f, flyArcY);

                _seq.Insert(delay,
                    DOTweenModuleUI.DOFade(_cgs[idx], 1f, drawDuration * 0.6f)
                        .SetEase(Ease.OutQuad));
                _seq.Insert(delay,
                    _rts[idx].DOScale(_targetScale[idx], drawDuration)
                        .SetEase(Ease.OutCubic));
                _seq.Insert(delay,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], arcPos, drawDuration * 0.55f)
                        .SetEase(Ease.OutCubic));
                _seq.Insert(delay + drawDuration * 0.55f,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], _targetPos[idx], drawDuration * 0.45f)
                        .SetEase(Ease.OutQuad));
                _seq.Insert(delay,
                    _rts[idx].DORotate(new Vector3(0f, 0f, _targetRotZ[idx]), drawDuration)
                        .SetEase(Ease.OutCubic));

                _seq.InsertCallback(delay + drawDuration, () =>
                {
                    if (_cgs[idx] == null) return;
                    _cgs[idx].blocksRaycasts = true;
                    _cgs[idx].interactable = true;
                });
            }

            // Sibling order is reset here, at the end, for all visible cards rather than per card
            // during flight.
            _seq.OnComplete(() =>
            {
                for (int i = 0; i < activeCount && i < cacheLen; i++)
                    if (_rts[i] != null) _rts[i].SetSiblingIndex(i);

                if (disableLayoutWhileAnimating && layoutGroup != null)
                    layoutGroup.enabled = layoutWasEnabled;
                EndAnimationState();
                OnAnimComplete?.Invoke();
            });
        }

        // ==========================================================
        // PlayDiscard : 버림 위치로 스윕 후 숨김/복귀
        // ==========================================================
        public void PlayDiscardAndHide(int slotIndex, Action onArrivedDiscard = null)
        {
            // Hides the card once it arrives at the discard point.
            PlayDiscard(slotIndex, onArrivedDiscard, false, true);
        }

        /// <summary>
        /// Plays the sweep but brings the card back to where it was.
        /// </summary>
        public void PlayDiscardVisualOnlyReturn(int slotIndex, Action onArrivedDiscard = null)
        {
            PlayDiscard(slotIndex, onArrivedDiscard, true, false);
        }

        /// <summary>
        /// hideAfter matters only when returnToHand is false; with returnToHand true the card is
        /// never hidden.
        /// </summary>
        public void PlayDiscard(int slotIndex, Action onArrivedDiscard, bool returnToHand, bool hideAfter)
        {
            ResolveSlots();
            CacheRefs();

            // Invalid slots still invoke the callback so the caller's flow continues, but no
            // animation state is begun.
            if (slotIndex < 0 || slotIndex >= _rts.Length)
            {
                onArrivedDiscard?.Invoke();
                return;
            }

            var rt = _rts[slotIndex];
            var cg = _cgs[slotIndex];

            if (rt == null || cg == null)
            {
                onArrivedDiscard?.Invoke();
                return;
            }

            // 이미 비활성이면 즉시 콜백
            if (!rt.gameObject.activeSelf)
            {
                onArrivedDiscard?.Invoke();
                return;
            }

            KillSeqSafe();
            BeginAnimationState(ProjectDual.Net.BattleStateManager.AnimationState.Discarding);

            bool layoutWasEnabled = false;
            if (disableLayoutWhileAnimating && layoutGroup != null)
            {
                layoutWasEnabled = layoutGroup.enabled;
                layoutGroup.enabled = false;
            }

            // Save original state for return
            Vector2 origPos = rt.anchoredPosition;
            Quaternion origRot = rt.localRotation;
            Vector3 origScale = rt.localScale;

            Vector2 disLocal = GetLocalPoint(discardAnchor != null ? discardAnchor : _handRt);
            // The card cannot be clicked while it is moving.
            cg.blocksRaycasts = false;
            cg.interactable   = false;

            _seq = DOTween.Sequence().SetUpdate(true);

            // Append followed by Join runs the move, straightening and shrinking in parallel over
            // discardDuration.
            _seq.Append(
                DOTweenModuleUI.DOAnchorPos(rt, disLocal, discardDuration)
                    .SetEase(Ease.InQuad)
            );
            _seq.Join(rt.DORotateQuaternion(Quaternion.identity, discardDuration));
            _seq.Join(rt.DOScale(Vector3.one * discardScale, discardDuration));

            // In return mode the caller's callback fires at the discard point, before the hold and
            // the return leg.
            _seq.AppendCallback(() =>
            {
                if (!returnToHand && hideAfter)
                    rt.gameObject.SetActive(false);

                onArrivedDiscard?.Invoke();
            });

            // After the hold, position, rotation and scale all ease back together over
            // discardReturnDuration.
            if (returnToHand)
            {
                _seq.AppendInterval(discardHoldDuration);
                _seq.Append(
                    DOTweenModuleUI.DOAnchorPos(rt, origPos, discardReturnDuration)
                        .SetEase(Ease.OutQuad)
                );
                _seq.Join(rt.DORotateQuaternion(origRot, discardReturnDuration));
                _seq.Join(rt.DOScale(origScale, discardReturnDuration));
                _seq.AppendCallback(() =>
                {
                    // Alpha was not faded during the sweep, so this only re-enables input.
                    RestoreCanvasGroup(cg);
                    if (disableLayoutWhileAnimating && layoutGroup != null)
                        layoutGroup.enabled = layoutWasEnabled;
                    // Relayout smooths over any selection or hand change made while the card was
                    // away.
                    RebuildFanTargets();
                    ApplyFanTween(0.10f);
                    EndAnimationState();
                });
            }
            else
            {
                // The hidden card's CanvasGroup is reset so it is visible and clickable when
                // reactivated.
                _seq.AppendCallback(() =>
                {
                    RestoreCanvasGroup(cg);
                    if (disableLayoutWhileAnimating && layoutGroup != null)
                        layoutGroup.enabled = layoutWasEnabled;
                    EndAnimationState();
                });
            }
        }

        /// <summary>
        /// Callers run this before disabling the LayoutGroup, so _layoutWasEnabled records the
        /// pre-animation state.
        /// </summary>
        private void BeginAnimationState(ProjectDual.Net.BattleStateManager.AnimationState state)
        {
            _isAnimating = true;
            _layoutWasEnabled = layoutGroup != null && layoutGroup.enabled;
            // The state manager is told only for the player's hand and only in state-manager mode.
            if (useStateManager && _stateManager != null && !isEnemyHand)
                _stateManager.BeginAnimation(state);
        }

        private void EndAnimationState()
        {
            _isAnimating = false;
            if (useStateManager && _stateManager != null && !isEnemyHand)
                _stateManager.EndAnimation();
        }

        // ----------------------------------------------------------
        // Layout Core
        // ----------------------------------------------------------
        private void CacheRefs()
        {
            // Example: slotCount 10 with 12 slots caches 10; a null slot array caches none.
            int slotCountLocal = Mathf.Min(slotCount, slots?.Length ?? 0);
            // All five arrays are recreated, which zeroes the targets; a rebuild is needed before
            // any apply call.
            _rts       = new RectTransform[slotCountLocal];
            _cgs       = new CanvasGroup[slotCountLocal];
            _targetPos = new Vector2[slotCountLocal];
            _targetRotZ = new float[slotCountLocal];
            _targetScale = new float[slotCountLocal];

            for (int i = 0; i < slotCountLocal; i++)
            {
                var bcv = slots[i];
                if (bcv == null) continue;

                _rts[i] = bcv.GetComponent<RectTransform>();
                var cg  = bcv.GetComponent<CanvasGroup>();
                // A CanvasGroup is added where missing so fades and input toggles always have a
                // target.
                if (cg == null) cg = bcv.gameObject.AddComponent<CanvasGroup>();
                _cgs[i] = cg;
            }
        }

        private void RebuildFanTargets()
        {
            // Every cached slot, active or not, is passed to the fan layout.
            if ((_rts?.Length ?? 0) == 0) return;
            if (fanLayout == null) return;
            fanLayout.BuildTargets(_rts, _selectedIndex, _targetPos, _targetRotZ, _targetScale);
        }

        // 앞쪽 count개 슬롯만으로 부채꼴 목표를 계산
        private void RebuildFanTargetsForCount(int count)
        {
            int cacheLen = _rts?.Length ?? 0;
            if (cacheLen == 0) return;

            // Example: count 12 with 10 cached slots is reduced to 10.
            count = Mathf.Clamp(count, 0, cacheLen);

            // 임시 배열은 count 크기로 잡고, count만 계산한다.
            var tempRts = new RectTransform[count];
            for (int i = 0; i < count && i < cacheLen; i++)
                tempRts[i] = _rts[i];

            Vector2[] pos = new Vector2[count];
            float[] rot = new float[count];
            float[] sc = new float[count];

            if (fanLayout != null)
                fanLayout.BuildTargets(tempRts, _selectedIndex, pos, rot, sc);

            // 결과를 "앞쪽 count칸"에만 적용
            for (int i = 0; i < count && i < cacheLen; i++)
            {
                _targetPos[i]    = pos[i];
                _targetRotZ[i]   = rot[i];
                _targetScale[i]  = sc[i];
            }
        }

        private void ApplyFanInstant()
        {
            // Called only after CacheRefs, so the arrays are never null here.
            for (int i = 0; i < _rts.Length; i++)
            {
                if (_rts[i] == null) continue;
                _rts[i].anchoredPosition = _targetPos[i];
                _rts[i].localRotation    = Quaternion.Euler(0f, 0f, _targetRotZ[i]);
                _rts[i].localScale       = Vector3.one * _targetScale[i];
            }
        }

        /// <summary>
        /// DOKill(false) stops the tweens without jumping them to their end values, so the snapped
        /// values below stay in place.
        /// </summary>
        private void ApplyFanImmediate()
        {
            if (_rts != null)
            {
                for (int i = 0; i < _rts.Length; i++)
                    if (_rts[i] != null)
                        _rts[i].DOKill(false);
            }

            ApplyFanInstant();
        }

        /// <summary>
        /// Places one slot at its target in a fan of activeCount cards, without tweens and without
        /// moving any other slot.
        /// </summary>
        public void SnapSlotToFanTarget(int slotIndex, int activeCount)
        {
            ResolveSlots();
            CacheRefs();

            if (slotIndex < 0 || slotIndex >= (_rts?.Length ?? 0)) return;
            if (_rts[slotIndex] == null) return;

            RebuildFanTargetsForCount(activeCount);

            // Guards against the index landing outside the reallocated target arrays.
            if (slotIndex < _targetPos.Length)
            {
                _rts[slotIndex].anchoredPosition = _targetPos[slotIndex];
                _rts[slotIndex].localRotation = Quaternion.Euler(0f, 0f, _targetRotZ[slotIndex]);
                _rts[slotIndex].localScale = Vector3.one * _targetScale[slotIndex];
            }
        }

        /// <summary>
        /// These tweens run outside _seq, so KillSeqSafe reaches them only through the
        /// per-RectTransform DOKill.
        /// </summary>
        private void ApplyFanTween(float dur)
        {
            for (int i = 0; i < _rts.Length; i++)
            {
                if (_rts[i] == null) continue;

                DOTweenModuleUI.DOAnchorPos(_rts[i], _targetPos[i], dur)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true);
                _rts[i].DORotate(new Vector3(0f, 0f, _targetRotZ[i]), dur)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true);
                _rts[i].DOScale(_targetScale[i], dur)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true);
            }
        }

        // ----------------------------------------------------------
        // Utilities
        // ----------------------------------------------------------
        private void KillSeqSafe()
        {
            // Kill(false) skips the completion callbacks, so the layout and state restore in
            // OnComplete do not run; they are done at the end of this method instead.
            bool wasAnimating = _isAnimating;
            // The sequence reference is cleared so later code never touches a killed sequence.
            if (_seq != null) { _seq.Kill(false); _seq = null; }

            if (_rts != null)
                for (int i = 0; i < _rts.Length; i++)
                    if (_rts[i] != null) _rts[i].DOKill(false);

            if (_cgs != null)
                for (int i = 0; i < _cgs.Length; i++)
                    if (_cgs[i] != null)
                    {
                        // Every cached card, not only the animated ones, is made fully visible and
                        // clickable again.
                        _cgs[i].DOKill(false);
                        RestoreCanvasGroup(_cgs[i]);
                    }

            _isAnimating = false;
            // The layout and state manager are restored only if an animation was actually running;
            // OnAnimComplete is not raised for a killed sequence.
            if (wasAnimating)
            {
                if (disableLayoutWhileAnimating && layoutGroup != null)
                    layoutGroup.enabled = _layoutWasEnabled;
                EndAnimationState();
            }
        }

        /// <summary>
        /// Brings a card back to fully visible and clickable.
        /// </summary>
        private void RestoreCanvasGroup(CanvasGroup cg)
        {
            if (cg == null) return;
            cg.alpha          = 1f;
            cg.blocksRaycasts = true;
            cg.interactable   = true;
        }

        private Vector2 GetLocalPoint(RectTransform worldRef)
        {
            if (_handRt == null) _handRt = transform as RectTransform;
            if (_rootCanvas == null) _rootCanvas = GetComponentInParent<Canvas>();

            Camera cam = null;
            // Screen Space Overlay canvases need a null camera in RectTransformUtility; other
            // render modes use the canvas camera.
            if (_rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = _rootCanvas.worldCamera;

            // Converts world position to a screen point, then into the hand's local rectangle
            // space.
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, worldRef.position);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_handRt, sp, cam, out Vector2 local);
            return local;
        }

        // ----------------------------------------------------------
        // 전체 드로우 연출용 (턴 시작)
        // ----------------------------------------------------------

        /// 모든 카드 숨기기 (턴 시작 시 초기 상태)
        public void HideAllCards()
        {
            // Deactivates every slot, including those beyond the cached count, without touching
            // the running sequence or animation state.
            int len = slots?.Length ?? 0;
            for (int i = 0; i < len; i++)
                if (slots[i] != null)
                    slots[i].gameObject.SetActive(false);
            Debug.Log("[BattleHandView] HideAllCards");
        }

        /// 전체 카드 드로우 연출 (Fly-in 애니메이션)
        public void RevealAllCardsWithDrawFx(int cardCount)
        {
            // Uses the existing cache without calling ResolveSlots or CacheRefs, so it depends on
            // an earlier layout or setup call having filled it.
            if (cardCount <= 0) return;

            int cacheLen = _rts?.Length ?? 0;
            if (cacheLen == 0) return;

            // Example: cardCount 12 with 10 cached slots reveals 10.
            cardCount = Mathf.Clamp(cardCount, 0, cacheLen);

            KillSeqSafe();
            BeginAnimationState(ProjectDual.Net.BattleStateManager.AnimationState.Drawing);

            bool layoutWasEnabled = false;
            if (disableLayoutWhileAnimating && layoutGroup != null)
            {
                layoutWasEnabled = layoutGroup.enabled;
                layoutGroup.enabled = false;
            }

            Vector2 deckLocal = GetLocalPoint(deckAnchor != null ? deckAnchor : _handRt);

            // 초기 상태: 덱 위치, scale 축소, alpha 0
            for (int i = 0; i < cardCount && i < cacheLen; i++)
            {
                // Slots are activated before they are positioned so they are visible while flying
                // in.
                if (slots[i] != null) slots[i].gameObject.SetActive(true);

                if (_rts[i] != null)
                {
                    _rts[i].anchoredPosition = deckLocal;
                    _rts[i].localRotation    = Quaternion.identity;
                    _rts[i].localScale       = Vector3.one * drawStartScale;
                }

                if (_cgs[i] != null)
                {
                    _cgs[i].alpha          = 0f;
                    _cgs[i].blocksRaycasts = false;
                    _cgs[i].interactable   = false;
                }
            }

            // 카드 수 초과분은 숨기기
            for (int i = cardCount; i < cacheLen; i++)
                if (slots[i] != null) slots[i].gameObject.SetActive(false);

            // Targets are computed for exactly the revealed cards.
            RebuildFanTargetsForCount(cardCount);

            _seq = DOTween.Sequence().SetUpdate(true);

            for (int i = 0; i < cardCount && i < cacheLen; i++)
            {
                int idx = i;
                if (_rts[idx] == null || _cgs[idx] == null) continue;

                // Same stagger as PlayDraw, counted from slot 0.
                float delay = idx * drawStagger;

                // 목표보다 약간 위쪽을 거쳐 착지하는 포물선
                Vector2 arcPos = _targetPos[idx] + new Vector2(0f, flyArcY);

                _seq.Insert(delay,
                    DOTweenModuleUI.DOFade(_cgs[idx], 1f, drawDuration * 0.6f)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(delay,
                    _rts[idx].DOScale(_targetScale[idx], drawDuration)
                        .SetEase(Ease.OutCubic));

                // 상승 → 착지 2단계
                _seq.Insert(delay,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], arcPos, drawDuration * 0.55f)
                        .SetEase(Ease.OutCubic));
                _seq.Insert(delay + drawDuration * 0.55f,
                    DOTweenModuleUI.DOAnchorPos(_rts[idx], _targetPos[idx], drawDuration * 0.45f)
                        .SetEase(Ease.OutQuad));

                _seq.Insert(delay,
                    _rts[idx].DORotate(new Vector3(0f, 0f, _targetRotZ[idx]), drawDuration)
                        .SetEase(Ease.OutCubic));
            }

            // Unlike PlayDraw, input and sibling order are restored for all cards only once the
            // whole sequence finishes.
            _seq.OnComplete(() =>
            {
                for (int i = 0; i < cardCount && i < cacheLen; i++)
                {
                    if (_cgs[i] != null)
                    {
                        _cgs[i].blocksRaycasts = true;
                        _cgs[i].interactable   = true;
                    }

                    if (_rts[i] != null)
                        _rts[i].SetSiblingIndex(i);
                }

                if (disableLayoutWhileAnimating && layoutGroup != null)
                    layoutGroup.enabled = layoutWasEnabled;

                EndAnimationState();
                OnAnimComplete?.Invoke();
            });

            // Logs the clamped count that was actually revealed.
            Debug.Log($"[BattleHandView] RevealAllCardsWithDrawFx: {cardCount} cards");
        }
    }
}

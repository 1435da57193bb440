using System.Collections.Generic;
using ProjectDual.Cards;
using ProjectDual.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// Phase B-2: 공개 무덤(Discard Pile) 뷰.
    /// 양측 버린 카드 목록 확인 기능 제공.
    ///
    /// v2 최적화 (2025-12-06):
    /// - Instantiate/Destroy → 오브젝트 풀링으로 전환
    /// - 로컬 캐시로 매 프레임 Foreach 제거
    /// - 이벤트 기반 실시간 업데이트
    /// </summary>
    public class DiscardPileView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BattleNetGameManager gm;
        [SerializeField] private LocalPlayerState local;

        [Header("Panel")]
        [SerializeField] private GameObject panelRoot;
        [SerializeField] private Button closeButton;

        [Header("Tabs")]
        [SerializeField] private Button myDiscardTab;      // 내 무덤 탭
        [SerializeField] private Button enemyDiscardTab;   // 상대 무덤 탭
        [SerializeField] private Image myTabHighlight;     // 탭 하이라이트
        [SerializeField] private Image enemyTabHighlight;

        [Header("Content")]
        [SerializeField] private Transform contentParent;  // 카드 목록 부모 (Scroll View Content)
        [SerializeField] private GameObject cardItemPrefab; // 카드 아이템 프리팹 (선택)
        [SerializeField] private TMP_Text titleText;       // "내 무덤" / "상대 무덤"
        [SerializeField] private TMP_Text countText;       // "(3장)"

        [Header("Open Buttons (외부에서 열기용)")]
        [SerializeField] private Button openMyDiscardButton;
        [SerializeField] private Button openEnemyDiscardButton;

        [Header("Pool Settings")]
        [Tooltip("미리 생성할 카드 아이템 수")]
        [SerializeField] private int poolSize = 25;

        [Header("Debug")]
        [SerializeField] private bool logEvents = true;

        private bool _showingMySide = true;

        // 풀링: 미리 생성된 카드 아이템들
        private readonly List<GameObject> _pool = new List<GameObject>();
        private int _activeCount = 0;

        // 로컬 캐시: 이벤트로 관리되는 무덤 목록 [0]=Host, [1]=Guest
        private readonly List<CardId>[] _localDiscardCache = new List<CardId>[]
        {
            new List<CardId>(),
            new List<CardId>()
        };

        // 풀 빈 상태 표시용
        private GameObject _emptyMessageObject;

        private void Awake()
        {
            // 버튼 이벤트 연결
            if (closeButton != null)
                closeButton.onClick.AddListener(Hide);

            // Tab buttons only switch sides and refresh the list; they do not open the panel.
            if (myDiscardTab != null)
                myDiscardTab.onClick.AddListener(() => ShowSide(true));

            if (enemyDiscardTab != null)
                enemyDiscardTab.onClick.AddListener(() => ShowSide(false));

            if (openMyDiscardButton != null)
                openMyDiscardButton.onClick.AddListener(() => { ShowSide(true); Show(); });

            if (openEnemyDiscardButton != null)
                openEnemyDiscardButton.onClick.AddListener(() => { ShowSide(false); Show(); });

            // 초기에는 비활성화
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        /// <summary>
        /// Scene lookups happen in Start, after OnEnable has already run, so a gm found here is
        /// subscribed to events here directly.
        /// </summary>
        private void Start()
        {
            // gm, local이 없으면 씬에서 찾기
            if (gm == null)
            {
                gm = FindFirstObjectByType<BattleNetGameManager>();
                if (gm != null)
                {
                    gm.CardPlayedFx += OnCardPlayed;
                    gm.DiscardRemovedFx += OnDiscardRemoved;
                }
            }
            if (local == null)
                local = FindFirstObjectByType<LocalPlayerState>();

            // 카드 아이템 풀 초기화
            InitializePool();
        }

        private void OnEnable()
        {
            // 이벤트 구독
            if (gm != null)
            {
                // Events arrive only while this component is enabled; cards played or removed
                // while it is disabled never reach the cache, so the panel can fall behind until
                // the cache is rebuilt.
                gm.CardPlayedFx += OnCardPlayed;              // 무덤(2)으로 카드 버려짐
                gm.DiscardRemovedFx += OnDiscardRemoved;      // 무덤에서 카드 제거됨
            }
        }

        /// <summary>
        /// Unsubscribing mirrors OnEnable so the game manager does not keep calling handlers on a
        /// disabled or destroyed view.
        /// </summary>
        private void OnDisable()
        {
            // 이벤트 구독 해제
            if (gm != null)
            {
                gm.CardPlayedFx -= OnCardPlayed;
                gm.DiscardRemovedFx -= OnDiscardRemoved;
            }
        }

        #region Pool System

        /// <summary>
        /// 카드 아이템 풀 초기화 (미리 생성)
        /// </summary>
        private void InitializePool()
        {
            // Without a content parent no items are pre-built; GetPoolItem still creates items on
            // demand, which then sit at the scene root.
            if (contentParent == null)
                return;

            for (int i = 0; i < poolSize; i++)
            {
                var item = CreatePoolItem();
                item.SetActive(false);
                _pool.Add(item);
            }

            if (logEvents)
                Debug.Log($"[DiscardPile] Pool initialized: {poolSize} items");
        }

        /// <summary>
        /// 풀용 카드 아이템 생성 (프리팹 또는 기본 텍스트)
        /// </summary>
        private GameObject CreatePoolItem()
        {
            GameObject item;

            if (cardItemPrefab != null)
            {
                item = Instantiate(cardItemPrefab, contentParent);
            }
            else
            {
                // 기본 텍스트 아이템
                item = new GameObject("DiscardCardItem");
                item.transform.SetParent(contentParent, false);

                var text = item.AddComponent<TextMeshProUGUI>();
                text.fontSize = 14f;
                text.alignment = TextAlignmentOptions.Left;

                var layoutElement = item.AddComponent<LayoutElement>();
                layoutElement.preferredHeight = 30;
                layoutElement.flexibleWidth = 1;
            }

            return item;
        }

        /// <summary>
        /// 풀에서 아이템 가져오기 (부족하면 새로 생성)
        /// </summary>
        private GameObject GetPoolItem()
        {
            // Items are handed out strictly in index order, so the first _activeCount entries are
            // the ones in use; with poolSize 25 and 30 cards, five new items are appended and stay
            // in the pool for later refreshes.
            if (_activeCount < _pool.Count)
            {
                var item = _pool[_activeCount];
                item.SetActive(true);
                _activeCount++;
                return item;
            }

            // 풀 부족 시 새로 생성 및 풀에 추가
            var newItem = CreatePoolItem();
            _pool.Add(newItem);
            _activeCount++;

            if (logEvents)
                Debug.Log($"[DiscardPile] Pool expanded: {_pool.Count} items");

            return newItem;
        }

        /// <summary>
        /// 모든 활성 아이템을 풀로 반환
        /// </summary>
        private void ReturnAllToPool()
        {
            for (int i = 0; i < _activeCount; i++)
            {
                if (_pool[i] != null)
                {
                    // The pool is reused across refreshes, so a BattleCardView's empty state is
                    // reset before it is hidden; text-only items have no BattleCardView and skip
                    // this.
                    var cardView = _pool[i].GetComponent<BattleCardView>();
                    if (cardView != null)
                        cardView.SetEmpty(false);

                    _pool[i].SetActive(false);
                }
            }
            _activeCount = 0;
        }

        #endregion

        #region Show/Hide

        /// <summary>
        /// 무덤 패널 표시
        /// </summary>
        public void Show()
        {
            if (panelRoot != null)
                panelRoot.SetActive(true);

            RefreshDisplay();
        }

        /// <summary>
        /// 무덤 패널 숨기기
        /// </summary>
        public void Hide()
        {
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        /// <summary>
        /// 무덤 패널 토글
        /// </summary>
        public void Toggle()
        {
            // A missing panelRoot counts as hidden, so Toggle then always calls Show.
            if (panelRoot != null && panelRoot.activeSelf)
                Hide();
            else
                Show();
        }

        /// <summary>
        /// 특정 측면의 무덤만 표시
        /// </summary>
        /// <param name="showMySide">true: 내 무덤, false: 상대 무덤</param>
        public void ShowSide(bool showMySide)
        {
            // Switching sides always rebuilds the list, even if the panel is closed, so reopening
            // shows the current contents.
            _showingMySide = showMySide;
            UpdateTabHighlights();
            RefreshDisplay();
        }

        #endregion

        #region Local Cache Management

        /// <summary>
        /// 로컬 캐시에 카드 추가 (무덤으로 카드 버려질 때)
        /// </summary>
        public void AddToLocalCache(int side, CardId cardId)
        {
            // Sides outside 0..1 are ignored, so a malformed event cannot index past the two-entry
            // cache.
            if (side < 0 || side > 1)
                return;

            // Duplicates are kept on purpose: each discard of the same card id adds its own entry,
            // so the count in the title matches the number of discards.
            _localDiscardCache[side].Add(cardId);

            if (logEvents)
                Debug.Log($"[DiscardPile] LocalCache added: side={side} card={cardId}");

            // UI 갱신 (패널이 열려있을 때만)
            if (panelRoot != null && panelRoot.activeSelf)
                RefreshDisplay();
        }

        /// <summary>
        /// 로컬 캐시 완전 초기화
        /// </summary>
        public void ClearLocalCache()
        {
            // Clearing does not redraw an open panel; the old list stays on screen until the next
            // refresh.
            _localDiscardCache[0].Clear();
            _localDiscardCache[1].Clear();

            if (logEvents)
                Debug.Log("[DiscardPile] LocalCache cleared");
        }

        /// <summary>
        /// 로컬 캐시에서 카드 제거 (무덤에서 제거될 때)
        /// </summary>
        public void RemoveFromLocalCache(int side, CardId cardId)
        {
            if (side < 0 || side > 1)
                return;

            // Remove drops only the first matching id, so with two copies of the same card in one
            // pile a single removal event leaves the other copy listed.
            _localDiscardCache[side].Remove(cardId);

            if (logEvents)
                Debug.Log($"[DiscardPile] LocalCache removed: side={side} card={cardId}");

            // UI 갱신 (패널이 열려있을 때만)
            if (panelRoot != null && panelRoot.activeSelf)
                RefreshDisplay();
        }

        #endregion

        #region Display

        /// <summary>
        /// 현재 선택된 측면의 무덤 목록 표시
        /// </summary>
        private void RefreshDisplay()
        {
            if (local == null)
                return;

            // 내 side 기준으로 실제 side 계산
            int actualSide = _showingMySide ? local.MySide : (1 - local.MySide);

            var discardList = GetDiscardList(actualSide);

            string sideName = _showingMySide ? Loc.Get("discard.my") : Loc.Get("discard.enemy");

            if (titleText != null)
                titleText.text = sideName;

            if (countText != null)
                countText.text = $"({discardList.Count}장)";

            if (logEvents)
                Debug.Log($"[DiscardPile] RefreshDisplay: side={actualSide} ({sideName}) count={discardList.Count}");

            // 기존 아이템 풀로 반환
            ReturnAllToPool();

            // 빈 메시지 숨기기
            if (_emptyMessageObject != null)
                _emptyMessageObject.SetActive(false);

            // 카드 목록 표시 (풀에서 아이템 가져와서 사용)
            foreach (var cardId in discardList)
            {
                DisplayCardItem(cardId, actualSide);
            }

            // 빈 경우 메시지
            if (discardList.Count == 0)
                DisplayEmptyMessage();
        }

        /// <summary>
        /// 로컬 캐시에서 무덤 목록 가져오기 (실시간, BitBuffer 파싱 없음)
        /// </summary>
        private List<CardId> GetDiscardList(int side)
        {
            // An out-of-range side gets a fresh empty list, so the panel shows the empty message
            // instead of throwing.
            if (side >= 0 && side <= 1)
                return _localDiscardCache[side];

            return new List<CardId>();
        }

        /// <summary>
        /// 카드 아이템 표시 (풀에서 아이템 가져옴)
        /// </summary>
        private void DisplayCardItem(CardId cardId, int side)
        {
            var item = GetPoolItem();

            // An unknown id still uses a pool item so the entry count on screen matches the cache;
            // with a prefab the text is only set if the prefab carries a TMP_Text.
            if (!CardContent.TryGet(cardId, out var def))
            {
                SetItemText(item, $"<color=#FF0000>Unknown: {cardId}</color>");
                return;
            }

            // The choice between prefab view and plain text follows cardItemPrefab, matching how
            // CreatePoolItem built the item.
            if (cardItemPrefab != null)
            {
                // 프리팹 사용 시 BattleCardView 활용
                var cardView = item.GetComponent<BattleCardView>();
                if (cardView != null)
                    cardView.SetCard(def, false, false, true);
            }
            else
            {
                // 기본 텍스트 표시
                var tribe = def.GetTribe();
                var element = def.GetElement();

                // Tribe and element are left out when they are None, so a card with neither reads
                // like "[3] Name (Unit)".
                string tribeStr = tribe != Tribe.None ? $" [{tribe}]" : "";
                string elemStr = element != Element.None ? $" <{element}>" : "";
                string typeStr = def.IsSummonCard ? Loc.Get("filter.unit") : Loc.Get("filter.spell");

                string cardText = $"<color=#FFD700>[{def.cost}]</color> {def.LocalizedName} <color=#888>({typeStr}){tribeStr}{elemStr}</color>";
                SetItemText(item, cardText);
            }

            if (logEvents)
                Debug.Log($"[DiscardPile] Display: {cardId} = {def.LocalizedName} (side={side})");
        }

        /// <summary>
        /// 아이템 텍스트 설정 (TMP_Text 사용)
        /// </summary>
        private void SetItemText(GameObject item, string text)
        {
            var tmpText = item.GetComponent<TMP_Text>();
            if (tmpText != null)
                tmpText.text = text;
        }

        /// <summary>
        /// 빈 목록 메시지 표시
        /// </summary>
        private void DisplayEmptyMessage()
        {
            // 프리팹 사용 중이면 별도 오브젝트 생성/사용
            if (cardItemPrefab != null && _emptyMessageObject == null)
            {
                _emptyMessageObject = new GameObject("EmptyMessage");
                _emptyMessageObject.transform.SetParent(contentParent, false);

                var text = _emptyMessageObject.AddComponent<TextMeshProUGUI>();
                text.fontSize = 16f;
                text.alignment = TextAlignmentOptions.Center;
                text.color = new Color(0.5f, 0.5f, 0.5f);

                var layoutElement = _emptyMessageObject.AddComponent<LayoutElement>();
                layoutElement.preferredHeight = 50;
                layoutElement.flexibleWidth = 1;
            }

            // 프리팹 사용 중이면 빈 메시지 오브젝트 사용
            if (cardItemPrefab != null && _emptyMessageObject != null)
            {
                _emptyMessageObject.SetActive(true);
                var text = _emptyMessageObject.GetComponent<TMP_Text>();
                if (text != null)
                    text.text = Loc.Get("discard.empty");
            }
            else
            {
                // 풀에서 아이템 가져와서 표시
                var item = GetPoolItem();
                SetItemText(item, "<color=#888888>버린 카드가 없습니다</color>");
            }
        }

        /// <summary>
        /// 탭 하이라이트 업데이트
        /// </summary>
        private void UpdateTabHighlights()
        {
            if (myTabHighlight != null)
                myTabHighlight.enabled = _showingMySide;

            if (enemyTabHighlight != null)
                enemyTabHighlight.enabled = !_showingMySide;
        }

        /// <summary>
        /// 카드 사용 이벤트 핸들러 → 로컬 캐시에 추가
        /// </summary>
        private void OnCardPlayed(byte side, byte handIndex, ushort cardId)
        {
            // handIndex is not used here; only the side and card id go into the cache.
            AddToLocalCache(side, (CardId)cardId);
        }

        /// <summary>
        /// 무덤에서 카드 제거 이벤트 핸들러 → 로컬 캐시에서 제거
        /// </summary>
        private void OnDiscardRemoved(byte side, ushort cardId)
        {
            RemoveFromLocalCache(side, (CardId)cardId);
        }

        #endregion

        #region Debug

        /// <summary>
        /// 디버그: 양측 무덤 상태 출력
        /// </summary>
        [ContextMenu("Debug Print All Discards")]
        public void DebugPrintAllDiscards()
        {
            Debug.Log("===== DISCARD PILE DEBUG (Local Cache) =====");

            for (int s = 0; s < 2; s++)
            {
                Debug.Log($"[Side {s}] Count: {_localDiscardCache[s].Count}");
                foreach (var cardId in _localDiscardCache[s])
                {
                    if (CardContent.TryGet(cardId, out var def))
                        Debug.Log($"  - [{def.cost}] {def.LocalizedName} (id={cardId})");
                    else
                        Debug.Log($"  - Unknown card: {cardId}");
                }
            }

            Debug.Log("=============================================");
        }

        /// <summary>
        /// 디버그: 풀 상태 출력
        /// </summary>
        [ContextMenu("Debug Print Pool Status")]
        public void DebugPrintPoolStatus()
        {
            Debug.Log($"[DiscardPile] Pool: {_activeCount}/{_pool.Count} active");
        }

        #endregion
    }
}

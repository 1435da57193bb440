using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.Backend;
using ProjectDual.Cards;

namespace ProjectDual.UI.DeckBuilder
{
    /// <summary>
    /// 덱 리스트 뷰어 - 스크롤 가능한 덱 카드 목록
    /// 컬렉션 보기 스타일과 동일한 통합 DeckCardView 사용
    /// </summary>
    public class DeckListView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform content;
        
        [Tooltip("통합 DeckCardView 프리팹 (isInteractive=true로 설정)")]
        [SerializeField] private DeckCardView cardPrefab;
        
        [Header("Layout")]
        [SerializeField] private float itemHeight = 40f;
        [SerializeField] private float spacing = 2f;
        [SerializeField] private float padding = 5f;
        
        [Header("Mana Curve")]
        [SerializeField] private GameObject manaCurvePanel;
        [SerializeField] private Image[] manaCurveBars; // 0~7코스트 막대
        [SerializeField] private float maxBarHeight = 60f;
        
        // === State ===
        private DeckData _currentDeck;
        private List<DeckCardView> _cardViews = new List<DeckCardView>();
        private Queue<DeckCardView> _pool = new Queue<DeckCardView>();
        private DeckBuilderController _controller;
        
        // 부족한 카드 정보 (CardId -> 부족한 수량)
        private Dictionary<int, int> _missingCards = new Dictionary<int, int>();
        
        public event Action<int> OnCardClicked; // 카드 클릭 시 이벤트 (공용, 양쪽 패널 모두 사용)
        
        // === API ===
        
        /// <summary>
        /// 덱 데이터 설정 및 표시
        /// </summary>
        public void SetDeck(DeckData deck, DeckBuilderController controller)
        {
            _currentDeck = deck;
            _controller = controller;
            RefreshView();
            UpdateManaCurve();
        }
        
        /// <summary>
        /// 부족한 카드 정보 설정
        /// </summary>
        public void SetMissingCards(Dictionary<int, int> missingCards)
        {
            // A null argument clears the missing list rather than leaving a null dictionary.
            _missingCards = missingCards ?? new Dictionary<int, int>();
            RefreshView();
            UpdateManaCurve();
        }
        
        /// <summary>
        /// 부족한 카드 삭제 (자동 채우기용)
        /// </summary>
        public void RemoveMissingCard(int cardId)
        {
            if (_missingCards.ContainsKey(cardId))
            {
                // Each click on a missing row removes one copy; the entry is dropped once its
                // count reaches zero, so HasMissingCards and MissingCardCount stay accurate.
                _missingCards[cardId]--;
                if (_missingCards[cardId] <= 0)
                {
                    _missingCards.Remove(cardId);
                }
                RefreshView();
                UpdateManaCurve();
            }
        }
        
        /// <summary>
        /// 부족한 카드 정보 초기화
        /// </summary>
        public void ClearMissingCards()
        {
            // Unlike the other setters, this neither refreshes the list nor redraws the curve.
            _missingCards.Clear();
            // 호출부에서 RefreshView 호출 필요
        }
        
        /// <summary>
        /// 부족한 카드가 있는지 확인
        /// </summary>
        public bool HasMissingCards => _missingCards.Count > 0;
        
        /// <summary>
        /// 부족한 카드 총 수
        /// </summary>
        public int MissingCardCount => _missingCards.Values.Sum();
        
        /// <summary>
        /// 리스트 새로고침 (통합 DeckCardView 사용)
        /// </summary>
        public void RefreshView()
        {
            // 기존 카드 뷰 풀로 반환
            foreach (var cardView in _cardViews)
            {
                cardView.gameObject.SetActive(false);
                _pool.Enqueue(cardView);
            }
            _cardViews.Clear();
            
            // A null deck or card list shows an empty list: views are already pooled above, so
            // only the content height needs resetting.
            if (_currentDeck == null || _currentDeck.Cards == null)
            {
                content.sizeDelta = new Vector2(content.sizeDelta.x, 0);
                return;
            }
            
            // 덱 카드 집계 및 정렬 (코스트 → 이름)
            var deckCardGroups = _currentDeck.Cards
                .GroupBy(c => c)
                .Select(g => new { CardId = g.Key, Count = g.Count(), IsMissing = false })
                .OrderBy(g => GetCardCost(g.CardId))
                .ThenBy(g => GetCardName(g.CardId))
                .ToList();
            
            // 부족한 카드 그룹화 및 정렬 (덱 카드와 동일한 방식)
            var missingCardGroups = _missingCards
                .Where(kvp => kvp.Value > 0)
                .Select(kvp => new { CardId = kvp.Key, Count = kvp.Value, IsMissing = true })
                .OrderBy(g => GetCardCost(g.CardId))
                .ThenBy(g => GetCardName(g.CardId))
                .ToList();
            
            // 덱 카드와 부족 카드 합치기 (순서: 덱 카드 먼저)
            var allCardGroups = deckCardGroups.Concat(missingCardGroups).ToList();
            
            // Calculate total height
            float totalHeight = padding * 2 + allCardGroups.Count * itemHeight + Mathf.Max(0, allCardGroups.Count - 1) * spacing;
            // Content height must match the rows laid out below so the ScrollRect scrolls exactly
            // over them. Example: 3 rows, 40 height, 2 spacing, 5 padding gives 10 + 120 + 4 =
            // 134.
            content.sizeDelta = new Vector2(content.sizeDelta.x, totalHeight);
            
            // Create card views
            for (int i = 0; i < allCardGroups.Count; i++)
            {
                var group = allCardGroups[i];
                var cardView = GetOrCreateCardView();
                
                // 위치 설정
                float yPos = -padding - i * (itemHeight + spacing) - itemHeight / 2;
                // Rows are placed by hand from the top anchor, and the pivot is centred, so half
                // an item height is subtracted. Row 0 sits at -25, row 1 at -67 with the default
                // sizes.
                cardView.transform.localPosition = new Vector3(0, yPos, 0);
                
                // 카드 정보 얻기
                var cardDef = CardContent.GetCardDef(group.CardId);
                
                // Setup
                cardView.Setup(cardDef, group.Count);
                // Missing rows are clickable too, because their click removes them from the
                // missing list.
                cardView.SetInteractive(true); // 상호작용 활성화
                cardView.SetMissing(group.IsMissing);
                
                // 클릭 핸들러 설정
                cardView.OnClicked = group.IsMissing 
                    ? HandleMissingCardClicked 
                    : (Action<int>)HandleCardClicked;
                
                cardView.gameObject.SetActive(true);
                // Pooled views keep their old sibling order, so it is reset to match the list
                // order.
                cardView.transform.SetSiblingIndex(i);
                _cardViews.Add(cardView);
            }
        }
        
        // === Private Methods ===
        
        private DeckCardView GetOrCreateCardView()
        {
            // Pooled views were deactivated in RefreshView and are reactivated by the caller after
            // setup.
            if (_pool.Count > 0)
            {
                return _pool.Dequeue();
            }
            
            // 풀이 비었으면 새로 생성
            var cardView = Instantiate(cardPrefab, content);
            
            // 크기 및 팽창 설정
            var rect = cardView.GetComponent<RectTransform>();
            // Stretches horizontally across the top edge of the content with zero extra width, so
            // rows fill the content width and only localPosition is set per refresh.
            rect.sizeDelta = new Vector2(0, itemHeight);
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            
            return cardView;
        }
        
        private void HandleCardClicked(int cardId)
        {
            // 공용 이벤트 발생 - 부모(DeckBuilderController)에서 제거 로직 처리
            OnCardClicked?.Invoke(cardId);
        }
        
        private void HandleMissingCardClicked(int cardId)
        {
            // 이 리스트에서 해당 부족 카드 제거
            RemoveMissingCard(cardId);
        }
        
        /// <summary>
        /// 마나코스트 곡선 업데이트 (덱 카드 기준, 0~7+)
        /// </summary>
        private void UpdateManaCurve()
        {
            if (manaCurveBars == null || manaCurveBars.Length == 0) return;
            
            // 덱 카드만 기준으로 코스트별 계산 (부족한 카드 제외)
            if (_currentDeck == null || _currentDeck.Cards == null)
            {
                // 덱이 없으면 모든 막대 높이 0
                foreach (var bar in manaCurveBars)
                {
                    if (bar != null)
                        SetBarHeight(bar, 0);
                }
                return;
            }
            
            // 코스트별 개수 (0~7, 7은 7+를 의미)
            var costs = new int[8];
            
            foreach (var cardId in _currentDeck.Cards)
            {
                // Costs above 7 share the last bar, and negative costs fall into bar 0, so the
                // index always fits the eight-slot array.
                int cost = Mathf.Clamp(GetCardCost(cardId), 0, 7);
                costs[cost]++;
            }
            
            // 최대값 찾기
            int maxCount = 1;
            foreach (var count in costs)
            {
                if (count > maxCount) maxCount = count;
            }
            
            // 막대 높이 설정
            for (int i = 0; i < manaCurveBars.Length && i < 8; i++)
            {
                if (manaCurveBars[i] == null) continue;
                
                // Bars scale relative to the tallest bucket. Example: counts 2 and 8 with max
                // height 60 give 15 and 60.
                float ratio = (float)costs[i] / maxCount;
                SetBarHeight(manaCurveBars[i], ratio * maxBarHeight);
            }
        }
        
        private void SetBarHeight(Image bar, float height)
        {
            var rect = bar.rectTransform;
            var size = rect.sizeDelta;
            size.y = height;
            rect.sizeDelta = size;
        }
        
        private int GetCardCost(int cardId)
        {
            var cardDef = CardContent.Get(cardId);
            return cardDef.cost;
        }
        
        private string GetCardName(int cardId)
        {
            var cardDef = CardContent.Get(cardId);
            // A null localized name sorts as an empty string so ThenBy never compares against
            // null.
            return cardDef.LocalizedName ?? "";
        }
    }
}

/*
 * Holds one player's in-progress selection as a small state machine with four modes: nothing, a
 * hand card, play or spell targeting, and an attacker. SelectCard and SelectAttacker start a fresh
 * selection by silently clearing everything first. SetSummonPosition and BeginSpellTargeting
 * require a selected card and may switch it into targeting, SetTarget requires targeting, and
 * SetAttackTarget requires an attacker. Each mutator updates the fields, then raises its specific
 * event followed by OnChanged. The Is...Ready checks and Get...Data tuples let the caller decide
 * when to act and read the chosen values.
 */
using UnityEngine;
using ProjectDual.Cards;

namespace ProjectDual.Net
{
    /// <summary>
    /// 플레이어의 현재 선택 상태를 관리.
    /// 
    /// 상태:
    /// - None: 아무것도 선택 안 됨
    /// - CardSelected: 핸드에서 카드 선택됨
    /// - Targeting: 타겟 지정 모드 (play 또는 spell)
    /// - AttackReady: 공격자 선택됨
    /// </summary>
    [System.Serializable]
    public class SelectionContext
    {
        // ============================================
        // 선택 상태
        // ============================================
        [SerializeField] private SelectionType _type;
        /// <summary>
        /// Stays Play or Spell while the type is Targeting and is set to Attack together with
        /// AttackReady; ClearInternal resets it to None.
        /// </summary>
        [SerializeField] private TargetingType _targetingType;
        [SerializeField] private CardId _cardId;
        [SerializeField] private TargetFilter _targetFilter;

        // ============================================
        // 선택 데이터
        // ============================================
        [SerializeField] private int _cardIndex = -1;
        /// <summary>
        /// Every index field uses -1 for unset, and each Has... property tests for 0 or more.
        /// </summary>
        [SerializeField] private int _summonPosition = -1;

        // ============================================
        // 타겟팅 결과
        // ============================================
        [SerializeField] private int _targetSide = -1;
        /// <summary>
        /// Set together by SetTarget; HasTarget needs both to be 0 or more.
        /// </summary>
        [SerializeField] private int _targetIndex = -1;

        // ============================================
        // 공격 선택 상태
        // ============================================
        [SerializeField] private int _attackerIndex = -1;
        /// <summary>
        /// Separate from the play or spell target and only written while in AttackReady mode.
        /// </summary>
        [SerializeField] private int _attackTargetIndex = -1;

        // ============================================
        // 공개 프로퍼티 - 상태
        // ============================================
        public SelectionType Type => _type;
        public TargetingType TargetingType => _targetingType;

        // 카드 정보
        public int CardIndex => _cardIndex;
        public CardId CardId => _cardId;
        /// <summary>
        /// Needs both a valid index and a real card id; ClearInternal resets both.
        /// </summary>
        public bool HasCard => _cardIndex >= 0 && _cardId != CardId.None;

        // 타겟 필터
        public TargetFilter TargetFilter => _targetFilter;

        // 미리보기용 소환 위치
        public int SummonPosition => _summonPosition;
        public bool HasSummonPosition => _summonPosition >= 0;

        // 타겟팅 결과
        public int TargetSide => _targetSide;
        public int TargetIndex => _targetIndex;
        public bool HasTarget => _targetSide >= 0 && _targetIndex >= 0;

        // 공격 데이터
        public int AttackerIndex => _attackerIndex;
        public int AttackTargetIndex => _attackTargetIndex;
        public bool HasAttacker => _attackerIndex >= 0;
        public bool HasAttackTarget => _attackTargetIndex >= 0;

        // ============================================
        // 이벤트 (사이드 패널이 구독)
        // ============================================
        public event System.Action OnChanged;
        public event System.Action<int, CardId> OnCardSelected;
        public event System.Action<TargetingType, TargetFilter> OnTargetingStarted;
        public event System.Action<int, int> OnTargetSet;
        public event System.Action<int> OnAttackerSelected;
        public event System.Action OnCleared;

        // ============================================
        // 선택 메서드
        // ============================================

        /// <summary>로깅 활성화/비활성화</summary>
        public void SetLogging(bool enabled)
        {
            // Logging defaults to true through the field initializer at the end of the class.
            _logChanges = enabled;
        }

        /// <summary>핸드에서 카드 선택</summary>
        public void SelectCard(int handIndex, CardId cardId)
        {
            // An invalid index or a None id acts as a deselect instead of storing a half-valid
            // selection.
            if (handIndex < 0 || cardId == CardId.None)
            {
                DeselectCard();
                return;
            }

            // The silent clear wipes any targeting or attacker state without raising OnCleared, so
            // subscribers see only OnCardSelected and OnChanged.
            ClearInternal(silent: true);

            _type = SelectionType.CardSelected;
            _cardIndex = handIndex;
            _cardId = cardId;

            if (_logChanges)
                Debug.Log($"[Selection] Card selected: index={handIndex}, id={cardId}");

            OnCardSelected?.Invoke(handIndex, cardId);
            OnChanged?.Invoke();
        }

        /// <summary>카드 선택 해제</summary>
        public void DeselectCard()
        {
            // No-op unless a card index is set, so calling it while only an attacker is selected
            // leaves that attacker in place.
            if (_cardIndex < 0) return;

            // Cleared silently, so only OnChanged is raised here, not OnCleared.
            ClearInternal(silent: true);

            if (_logChanges)
                Debug.Log("[Selection] Card deselected");

            OnChanged?.Invoke();
        }

        /// <summary>
        /// 미리보기용 소환 위치 설정.
        /// </summary>
        public void SetSummonPosition(int cellIndex, bool needsPlay, TargetFilter playFilter = TargetFilter.None)
        {
            // Only accepted while the type is CardSelected; once targeting has begun, further
            // calls are rejected with a warning.
            if (_type != SelectionType.CardSelected)
            {
                Debug.LogWarning("[Selection] SetSummonPosition called without card selected");
                return;
            }

            _summonPosition = cellIndex;

            // 배치 중에 구성 타겟이 있음 (예: Death Trident 유닛 타겟)
            if (needsPlay && playFilter != TargetFilter.None)
            {
                // Play targeting needs both needsPlay and a non-None filter; needsPlay with
                // TargetFilter.None leaves the card in CardSelected, ready to summon. Card, index
                // and position stay set either way.
                _type = SelectionType.Targeting;
                _targetingType = TargetingType.Play;
                _targetFilter = playFilter;

                if (_logChanges)
                    Debug.Log($"[Selection] Summon position set: {cellIndex}, entering Play targeting (filter={playFilter})");

                OnTargetingStarted?.Invoke(TargetingType.Play, playFilter);
            }
            else
            {
                if (_logChanges)
                    Debug.Log($"[Selection] Summon position set: {cellIndex}, ready to summon");
            }

            OnChanged?.Invoke();
        }

        /// <summary>
        /// 스펠 타겟 지정 시작 (카드가 CardSelected 상태일 때 호출).
        /// 전투 필드 타겟팅 모드로 전환.
        /// </summary>
        public void BeginSpellTargeting(TargetFilter filter)
        {
            if (_type != SelectionType.CardSelected)
            {
                Debug.LogWarning("[Selection] BeginSpellTargeting called without card selected");
                return;
            }

            // The summon position is left as it was, and the card stays selected beneath the
            // targeting mode.
            _type = SelectionType.Targeting;
            _targetingType = TargetingType.Spell;
            _targetFilter = filter;

            if (_logChanges)
                Debug.Log($"[Selection] Spell targeting started (filter={filter})");

            OnTargetingStarted?.Invoke(TargetingType.Spell, filter);
            OnChanged?.Invoke();
        }

        /// <summary>타겟 설정 (유닛 클릭 시)</summary>
        public void SetTarget(int side, int cellIndex)
        {
            if (_type != SelectionType.Targeting)
            {
                Debug.LogWarning("[Selection] SetTarget called without targeting mode");
                return;
            }

            // Any side and cell are accepted, and a later call overwrites the earlier target.
            _targetSide = side;
            _targetIndex = cellIndex;

            if (_logChanges)
                Debug.Log($"[Selection] Target set: side={side}, index={cellIndex} (type={_targetingType})");

            OnTargetSet?.Invoke(side, cellIndex);
            OnChanged?.Invoke();
        }

        /// <summary>공격자 선택 (유닛 클릭 시)</summary>
        public void SelectAttacker(int cellIndex)
        {
            // Needs no prior mode: any card selection or targeting is dropped silently before the
            // attacker is stored.
            ClearInternal(silent: true);

            _type = SelectionType.AttackReady;
            _targetingType = TargetingType.Attack;
            _attackerIndex = cellIndex;

            if (_logChanges)
                Debug.Log($"[Selection] Attacker selected: {cellIndex}");

            OnAttackerSelected?.Invoke(cellIndex);
            OnChanged?.Invoke();
        }

        /// <summary>공격 타겟 설정 (클릭 시)</summary>
        public void SetAttackTarget(int cellIndex)
        {
            if (_type != SelectionType.AttackReady)
            {
                Debug.LogWarning("[Selection] SetAttackTarget called without attacker selected");
                return;
            }

            // Only OnChanged is raised; there is no dedicated attack-target event.
            _attackTargetIndex = cellIndex;

            if (_logChanges)
                Debug.Log($"[Selection] Attack target set: {cellIndex}");

            OnChanged?.Invoke();
        }

        /// <summary>전체 선택 초기화</summary>
        public void Clear()
        {
            ClearInternal(silent: false);
        }

        private void ClearInternal(bool silent)
        {
            // wasActive decides whether events fire: clearing an already empty selection raises
            // nothing even when not silent.
            bool wasActive = _type != SelectionType.None;

            _type = SelectionType.None;
            _targetingType = TargetingType.None;
            _cardIndex = -1;
            _cardId = CardId.None;
            _targetFilter = TargetFilter.None;
            _summonPosition = -1;
            _targetSide = -1;
            _targetIndex = -1;
            _attackerIndex = -1;
            _attackTargetIndex = -1;

            if (!silent && wasActive)
            {
                if (_logChanges)
                    Debug.Log("[Selection] Cleared");

                OnCleared?.Invoke();
                OnChanged?.Invoke();
            }
        }

        // ============================================
        // Helper methods
        // ============================================

        /// <summary>배치 준비됨: 카드 + 위치 + (필요시 타겟)</summary>
        public bool IsSummonReady()
        {
            // CardSelected with a position returns true, and Play targeting returns true only once
            // a target is set; under Spell targeting the final check fails because the type is
            // Targeting.
            if (!HasCard) return false;
            if (!HasSummonPosition) return false;

            // Play targeting인 경우 타겟도 확인
            if (_targetingType == TargetingType.Play)
                return HasTarget;

            return _type == SelectionType.CardSelected;
        }

        /// <summary>스펠 준비됨: 카드 + (필요시 타겟)</summary>
        public bool IsSpellReady()
        {
            // CardSelected returns true even without a summon position, and Spell targeting needs
            // a target; under Play targeting the final check fails because the type is Targeting.
            if (!HasCard) return false;

            // Spell targeting인 경우 타겟 확인
            if (_targetingType == TargetingType.Spell)
                return HasTarget;

            return _type == SelectionType.CardSelected;
        }

        /// <summary>공격 준비됨: 공격자 + 공격 타겟</summary>
        public bool IsAttackReady()
        {
            // The mode is not checked; both indexes are only set by SelectAttacker and
            // SetAttackTarget and reset by ClearInternal.
            return HasAttacker && HasAttackTarget;
        }

        /// <summary>소환 데이터 반환 (실행용)</summary>
        public (int cardIndex, CardId cardId, int summonPos, int targetSide, int targetIdx) GetSummonData()
        {
            // Returns the raw fields, so unset parts come back as -1 or CardId.None.
            return (_cardIndex, _cardId, _summonPosition, _targetSide, _targetIndex);
        }

        /// <summary>스펠 데이터 반환 (실행용)</summary>
        public (int cardIndex, CardId cardId, int targetSide, int targetIdx) GetSpellData()
        {
            return (_cardIndex, _cardId, _targetSide, _targetIndex);
        }

        /// <summary>공격 데이터 반환</summary>
        public (int attackerIdx, int targetIdx) GetAttackData()
        {
            return (_attackerIndex, _attackTargetIndex);
        }

        public override string ToString()
        {
            // The fallback arm covers any enum value outside the four modes.
            return _type switch
            {
                SelectionType.None => "[None]",
                SelectionType.CardSelected => $"[Card:{_cardIndex}={_cardId}] Summon:{_summonPosition}",
                SelectionType.Targeting => $"[{_targetingType}] Filter:{_targetFilter} Target:({_targetSide},{_targetIndex})",
                SelectionType.AttackReady => $"[Attack] From:{_attackerIndex} To:{_attackTargetIndex}",
                _ => "[Unknown]"
            };
        }

        // ============================================
        // 런타임 상태 멤버 (어느 선택 모드에서도 유효)
        // ============================================

        /// <summary>로깅 활성화 여부</summary>
        private bool _logChanges = true;
    }
}

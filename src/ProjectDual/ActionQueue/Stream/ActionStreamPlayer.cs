/*
 * Plays server-computed actions back on the client one at a time, in arrival order. EnqueueStream,
 * EnqueueFromBytes and EnqueueAction push SerializedAction values onto one shared FIFO queue and
 * start PlayStreamCoroutine if it is not already running. The coroutine drains the queue: for each
 * entry ProcessAction converts it to a GameAction, applies it to the IClientGameState through
 * ApplyState, asks the ActionVisualizer to play it, and waits until the visualizer stops playing
 * or a timeout passes, then a short fixed delay. BeginSession keeps the coroutine alive while the
 * queue is empty so actions can keep arriving, and EndSession lets it finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProjectDual.ActionQueue.Client;
using ProjectDual.Cards;
using UnityEngine;

namespace ProjectDual.ActionQueue.Stream
{
    /// <summary>
    /// ActionStreamPlayer.cs - 액션 스트림 재생기 (순차 재생 버전)
    /// 
    /// ★★★ 핵심 원칙 ★★★
    /// - 서버에서 계산된 스트림의 모든 액션을 순서대로 재생
    /// - 각 액션의 시각화(연출)가 완료된 후 다음 액션 시작
    /// </summary>
    public class ActionStreamPlayer : MonoBehaviour
    {
        #region References

        /// <summary>
        /// Optional; Initialize can replace it. When it is null, ProcessAction skips both the
        /// visualization and its wait, so actions are applied back to back, separated only by
        /// minActionDelay.
        /// </summary>
        [Header("References")]
        [SerializeField] private ActionVisualizer visualizer;

        #endregion

        #region Settings

        [Header("Settings")]
        [SerializeField] private float minActionDelay = 0.05f; // 액션 간 최소 딜레이
        /// <summary>
        /// Upper bound in seconds on how long one action waits for the visualizer. It is counted
        /// with scaled Time.deltaTime, so it stretches or shrinks with Time.timeScale.
        /// </summary>
        [SerializeField] private float maxVisualizationWait = 5f; // 시각화 최대 대기 시간
        /// <summary>
        /// Gates the info logs and the unhandled-type warning. The visualization timeout warning is
        /// logged regardless.
        /// </summary>
        [SerializeField] private bool log = true;

        #endregion

        #region State

        private IClientGameState _clientState;
        /// <summary>
        /// Shared by every enqueue path. The running coroutine reads it again on each loop pass, so
        /// actions added mid-playback are picked up without restarting.
        /// </summary>
        private Queue<SerializedAction> _pendingQueue = new Queue<SerializedAction>();
        /// <summary>
        /// Holds the action being processed until it and its delay finish. The loop condition
        /// counts it, so playback does not end while an action is in flight.
        /// </summary>
        private SerializedAction? _currentAction;
        /// <summary>
        /// Set and cleared only inside PlayStreamCoroutine. The enqueue methods read it to avoid
        /// starting a second coroutine.
        /// </summary>
        private bool _isPlaying = false;
        private bool _isPaused = false;
        /// <summary>
        /// While true, the playback loop idles one frame at a time on an empty queue instead of
        /// ending.
        /// </summary>
        private bool _sessionActive = false;

        #endregion

        #region Events

        public event Action OnStreamStarted;
        public event Action OnStreamCompleted;
        /// <summary>
        /// Raised before ApplyState, so handlers run while the client state does not yet include
        /// this action. OnActionCompleted fires after the visualization wait.
        /// </summary>
        public event Action<GameAction> OnActionStarted;
        public event Action<GameAction> OnActionCompleted;

        #endregion

        #region Properties

        public bool IsPlaying => _isPlaying;
        public bool IsPaused => _isPaused;
        public int PendingCount => _pendingQueue.Count;

        #endregion

        #region Initialization

        /// <summary>
        /// Must be called before actions arrive; without a client state, ApplyState only logs a
        /// warning and changes nothing. The visualizer argument overrides the serialized reference
        /// only when it is non-null.
        /// </summary>
        public void Initialize(IClientGameState clientState, ActionVisualizer visualizer = null)
        {
            _clientState = clientState;

            if (visualizer != null)
            {
                this.visualizer = visualizer;
            }

            // ★★★ Speed Mode: 액션 간 딜레이를 초고속으로 ★★★
            if (ProjectDual.Net.MatchContext.IsSpeedMode)
            {
                // Default 0.05 s becomes 0.01 s. The multiplication runs on every call, so a
                // second Initialize in speed mode scales it again to 0.002 s.
                minActionDelay *= 0.2f;
                if (log)
                {
                    Debug.Log($"[StreamPlayer] Speed Mode: minActionDelay={minActionDelay:F3}");
                }
            }

            if (log)
            {
                Debug.Log("[StreamPlayer] Initialized");
            }
        }

        #endregion

        #region Stream Handling

        /// <summary>
        /// 액션 스트림 큐에 추가하고 재생 시작
        /// </summary>
        public void EnqueueStream(ActionStream stream)
        {
            // Null or empty streams are dropped before anything is queued, so no coroutine starts
            // and no events fire.
            if (stream == null || stream.IsEmpty) return;

            if (log)
            {
                Debug.Log($"[StreamPlayer] Enqueued stream: {stream}");
            }

            // Appended after whatever is still queued, so a stream that arrives mid-playback plays
            // only after the earlier actions.
            foreach (var action in stream.Actions)
            {
                _pendingQueue.Enqueue(action);
            }

            if (!_isPlaying)
            {
                StartCoroutine(PlayStreamCoroutine());
            }
        }

        /// <summary>
        /// 바이트 배열에서 파싱하여 스트림 재생
        /// </summary>
        public void EnqueueFromBytes(byte[] data)
        {
            // ActionStream parses the bytes; a null result is ignored by EnqueueStream.
            var stream = ActionStream.FromBytes(data);
            EnqueueStream(stream);
        }

        /// <summary>
        /// 단일 액션 큐에 추가
        /// </summary>
        public void EnqueueAction(SerializedAction action)
        {
            _pendingQueue.Enqueue(action);

            if (!_isPlaying)
            {
                StartCoroutine(PlayStreamCoroutine());
            }
        }

        /// <summary>
        /// 재생 일시 정지
        /// </summary>
        public void Pause()
        {
            // Takes effect only at the top of the playback loop. An action already in
            // ProcessAction finishes, including its delay, before playback stops.
            _isPaused = true;
            if (log) Debug.Log("[StreamPlayer] Paused");
        }

        /// <summary>
        /// 재생 재개
        /// </summary>
        public void Resume()
        {
            _isPaused = false;
            if (log) Debug.Log("[StreamPlayer] Resumed");
        }

        /// <summary>
        /// 대기열 클리어
        /// </summary>
        public void Clear()
        {
            // Does not stop the coroutine. Without an active session it ends on its next check
            // once the queue is empty and then raises OnStreamCompleted.
            _pendingQueue.Clear();
            _currentAction = null;

            if (log)
            {
                Debug.Log("[StreamPlayer] Cleared");
            }
        }

        /// <summary>
        /// ★ Progressive 세션 시작 - 액션이 계속 추가될 예정
        /// </summary>
        public void BeginSession()
        {
            _sessionActive = true;
            if (log) Debug.Log("[StreamPlayer] ★ Session started - awaiting progressive actions");
        }

        /// <summary>
        /// ★ Progressive 세션 종료 - 더 이상 액션이 추가되지 않음
        /// </summary>
        public void EndSession()
        {
            // Clearing the flag lets a running coroutine leave its idle wait once the queue
            // drains.
            _sessionActive = false;
            if (log) Debug.Log("[StreamPlayer] ★ Session ended");

            // 재생 중이 아니고 큐가 비어있으면 OnStreamCompleted 호출
            if (!_isPlaying && _pendingQueue.Count == 0)
            {
                // With no coroutine running, nothing else would report completion, so it is raised
                // here. While playing, the coroutine raises it when it ends.
                OnStreamCompleted?.Invoke();
            }
        }

        #endregion

        #region Playback

        private IEnumerator PlayStreamCoroutine()
        {
            // A second start attempt exits at once. Together with the checks before
            // StartCoroutine, this keeps a single consumer of the queue.
            if (_isPlaying) yield break;
            _isPlaying = true;
            // Raised once per coroutine run, not once per stream. Several streams queued back to
            // back share one started/completed pair.
            OnStreamStarted?.Invoke();

            if (log) Debug.Log("[StreamPlayer] Stream playback started");

            // Runs while there is queued work, an action in flight, or an open session. This is
            // why BeginSession keeps playback alive with nothing queued.
            while (_pendingQueue.Count > 0 || _currentAction.HasValue || _sessionActive)
            {
                // 일시정지 체크
                while (_isPaused)
                {
                    yield return null;
                }

                // 큐에서 액션 가져오기
                if (!_currentAction.HasValue && _pendingQueue.Count > 0)
                {
                    // Dequeues only when no action is in flight, which keeps processing strictly
                    // one at a time.
                    _currentAction = _pendingQueue.Dequeue();
                }

                if (_currentAction.HasValue)
                {
                    // ★★★ 현재 액션 재생 및 시각화 완료 대기 ★★★
                    // 이 코루틴은 시각화(연출)가 완료될 때까지 다음 액션으로 넘어가지 않음
                    yield return ProcessAction(_currentAction.Value);

                    // Cleared before the delay, so once this delay ends the next pass dequeues a
                    // fresh action.
                    _currentAction = null;

                    // 액션 간 딜레이
                    yield return new WaitForSeconds(minActionDelay);
                }
                else
                {
                    // ★ Progressive 세션: 큐가 비었지만 세션이 활성화 상태면 대기
                    yield return null;
                }
            }

            // Reset before the event, so a handler that enqueues more actions starts a new
            // coroutine instead of being ignored.
            _isPlaying = false;
            OnStreamCompleted?.Invoke();

            // 모든 스트림 종료 시 캐시 완전 클리어 (ActionStream은 1회성)
            if (visualizer != null)
            {
                // Runs only after the whole queue and any session are done, not between individual
                // streams.
                visualizer.ClearSpellCache();
            }



            if (log)
            {
                Debug.Log("[StreamPlayer] Stream playback completed");
            }
        }

        /// <summary>
        /// Converts, applies state, visualizes and waits. The caller's yield keeps the next action
        /// from starting until this returns.
        /// </summary>
        private IEnumerator ProcessAction(SerializedAction serialized)
        {
            var action = serialized.ToGameAction();

            if (log)
            {
                Debug.Log($"[StreamPlayer] Processing: {serialized}");
            }

            // ★★★ 1. 상태 먼저 적용 (논리적 상태 변경) ★★★
            OnActionStarted?.Invoke(action);
            // State changes before the visualization starts, so the client state already reflects
            // the action while its animation plays.
            ApplyState(action);

            // ★★★ 2. 시각화 재생 ★★★
            if (visualizer != null)
            {
                // 시각화 요청
                visualizer.Visualize(action);

                // ★★★ 핵심: 시각화 재생이 끝날 때까지 대기 ★★★
                // ActionVisualizer의 IsPlaying 속성을 체크하여 완료 대기
                float waitTime = 0f;
                // Ends as soon as IsPlaying reads false, including straight after Visualize
                // returns. Otherwise it waits one frame per pass until the timeout.
                while (visualizer.IsPlaying && waitTime < maxVisualizationWait)
                {
                    yield return null;
                    waitTime += Time.deltaTime;
                }

                // With the default 5 s, a visualization still running after about 5 s of frames is
                // left behind and playback moves on.
                if (waitTime >= maxVisualizationWait)
                {
                    Debug.LogWarning($"[StreamPlayer] Visualization timeout for {action.Type}");
                }
            }

            OnActionCompleted?.Invoke(action);
        }

        /// <summary>
        /// Maps each action type to one IClientGameState call using that type's fields. Types with
        /// no state effect fall through without a call.
        /// </summary>
        private void ApplyState(GameAction action)
        {
            if (_clientState == null)
            {
                Debug.LogWarning("[StreamPlayer] ClientState is null, skipping state application");
                return;
            }

            switch (action.Type)
            {
                case GameActionType.Attack:
                    _clientState.BreakStealth(action.SourceSide, action.SourceIndex); // ★ 공격 시 은신 해제
                    break;

                case GameActionType.AttackBase:
                    _clientState.BreakStealth(action.SourceSide, action.SourceIndex); // ★ 공격 시 은신 해제
                    break;

                case GameActionType.TakeDamage:
                    // A negative index means the target is the base, not a unit slot. On the wire
                    // this is byte 255, which ByteToInt turns into -1.
                    if (action.TargetIndex >= 0)
                    {
                        _clientState.ApplyDamage(
                            action.TargetSide,
                            action.TargetIndex,
                            action.Value,
                            action.ResultsInDeath);
                    }
                    else
                    {
                        _clientState.ApplyBaseDamage(action.TargetSide, action.Value);
                    }
                    break;

                case GameActionType.TakeHeal:
                    if (action.TargetIndex >= 0)
                    {
                        _clientState.ApplyHeal(action.TargetSide, action.TargetIndex, action.Value);
                    }
                    else
                    {
                        _clientState.ApplyBaseHeal(action.TargetSide, action.Value);
                    }
                    break;

                case GameActionType.CellClear:
                    _clientState.ClearCell(action.SourceSide, action.SourceIndex);
                    break;

                // Value and Value2 carry the summoned unit's stats together with UnitType, which
                // is rebuilt from its two wire bytes.
                case GameActionType.SummonUnit:
                    // ★ 서버에서 이미 UnitTemplate을 해석하고 원본 카드 스탯을 Value에 넣어줌
                    _clientState.SpawnUnit(action.SourceSide, action.SourceIndex, action.UnitType, action.Value, action.Value2);
                    break;

                case GameActionType.ApplyBuff:
                    _clientState.ApplyBuff(action.TargetSide, action.TargetIndex, action.Value, action.Value2);
                    break;

                case GameActionType.DrawCard:
                    _clientState.DrawCard(action.SourceSide, action.CardId);
                    break;

                case GameActionType.DiscardCard:
                    _clientState.DiscardCard(action.SourceSide, action.SourceIndex);
                    break;

                case GameActionType.DiscardFromDeck:
                    _clientState.DiscardFromDeck(action.SourceSide, action.Value);
                    break;

                case GameActionType.DiscardFromHand:
                    _clientState.DiscardFromHand(action.SourceSide, action.Value);
                    break;

                case GameActionType.PlayCard:
                    _clientState.PlayCard(action.SourceSide, action.CardId, action.SourceIndex);
                    break;

                case GameActionType.SpendEnergy:
                    _clientState.SpendEnergy(action.SourceSide, action.Value);
                    break;

                case GameActionType.GainEnergy:
                    _clientState.GainEnergy(action.SourceSide, action.Value);
                    break;

                case GameActionType.Silence:
                    _clientState.SilenceUnit(action.TargetSide, action.TargetIndex);
                    break;

                case GameActionType.Bounce:
                    _clientState.BounceUnit(action.TargetSide, action.TargetIndex);
                    break;

                case GameActionType.Transform:
                    _clientState.TransformUnit(action.TargetSide, action.TargetIndex, action.UnitType);
                    break;

                case GameActionType.GrantKeyword:
                    _clientState.GrantKeyword(action.TargetSide, action.TargetIndex, action.Value);
                    break;

                // 상태 변경 없음
                case GameActionType.Death:
                // These types only drive visuals or events; they are intentionally left without a
                // state change.
                case GameActionType.CardEffect:
                case GameActionType.Effect:
                case GameActionType.SpawnVisual:
                case GameActionType.RemoveBuff:
                case GameActionType.TurnStart:
                case GameActionType.TurnEnd:
                    break;

                // Only warns; the action is still visualized and its events are raised.
                default:
                    if (log) Debug.LogWarning($"[StreamPlayer] Unhandled action type: {action.Type}");
                    break;
            }
        }

        #endregion

        #region Configuration

        public void SetLogging(bool enabled) => log = enabled;
        /// <summary>
        /// Negative delays are clamped to 0.
        /// </summary>
        public void SetMinDelay(float delay) => minActionDelay = Mathf.Max(0, delay);

        #endregion
    }
}

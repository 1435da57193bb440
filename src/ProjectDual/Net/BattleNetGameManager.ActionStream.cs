/*
 * Carries the host's battle results to every peer. The host records each executed game action into
 * a stream collector, serializes the pending actions to bytes and broadcasts them over an RPC,
 * splitting them into chunks when the payload exceeds the limit. Clients take the bytes, turn off
 * automatic board syncing and hand the data to the stream player, whose start and complete
 * callbacks are wired during initialization and removed in cleanup. Separate host-to-all RPCs
 * carry one-off effect cues (spell damage, healing, keyword grants, full heals, summons, discard
 * removals, failed searches) and re-raise them as C# events for presentation code.
 */
using Fusion;
using ProjectDual.Cards;
using DG.Tweening;
using System;
using System.Linq;
using UnityEngine;

namespace ProjectDual.Net
{
    /// <summary>
    /// Fusion 2 Dual 배틀의 게임 상태를 관리하는 매니저
    /// 
    /// [역할]
    /// - 호스트의 GameLogicDual 인스턴스를 동기화
    /// - 모든 게임 상태 변경을 RPC로 클라이언트에 전파
    /// - 입력 요청 처리 및 검증
    /// </summary>
    public partial class BattleNetGameManager : NetworkBehaviour, ActionQueue.IActionQueueContext, CardEffectExecutor.IGameContext
    {
        #region Client RPC Events

        /// <summary>스킬 데미지/킬 FX 이벤트 (targetSide, targetIndex, damage, killed)</summary>
        public event Action<int, int, int, bool> OnSpellDamage;
        /// <summary>스킬 회복 FX 이벤트 (targetSide, targetIndex, amount)</summary>
        public event Action<int, int, int> OnSpellHeal;
        /// <summary>키워드 부여 FX 이벤트 (side, cellIndex, keywordId)</summary>
        public event Action<int, int, int> OnGrantKeywordFx;
        /// <summary>체력 전체 회복 FX 이벤트 (side, cellIndex, healAmount)</summary>
        public event Action<int, int, int> OnFullHealFx;
        /// <summary>광역 스킬 데미지/킬 FX 이벤트 (targetSide, targetBitmask[], damage, killedBitmask[])</summary>
        public event Action<int, bool[], int, bool[]> OnAreaSpellDamage;

        /// <summary>
        /// Arguments are bytes, so side, index and damage each travel in the 0–255 range and widen
        /// to int when the event is raised on every peer.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_SpellDamageFx(byte targetSide, byte targetIndex, byte damage, bool killed)
        {
            OnSpellDamage?.Invoke(targetSide, targetIndex, damage, killed);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_SpellHealFx(byte targetSide, byte targetIndex, byte amount)
        {
            OnSpellHeal?.Invoke(targetSide, targetIndex, amount);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_AreaSpellDamageFx(byte targetSide, ushort targetBitmask, ushort killedBitmask, byte damage)
        {
            // Unpacks the two masks so that bit i maps to cell i. For example, a targetBitmask of
            // 5 (binary 101) marks cells 0 and 2. Only the low CellCount bits are read.
            var targetMask = new bool[CellCount];
            var killedMask = new bool[CellCount];
            for (int i = 0; i < CellCount; i++)
            {
                targetMask[i] = (targetBitmask & (1 << i)) != 0;
                killedMask[i] = (killedBitmask & (1 << i)) != 0;
            }
            OnAreaSpellDamage?.Invoke(targetSide, targetMask, damage, killedMask);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_AreaSpellHealFx(byte targetSide, ushort targetBitmask, byte amount)
        {
            // Unlike the damage variant, no arrays are built here. Each set bit raises the
            // single-target heal event once, so a mask of 6 fires OnSpellHeal for cells 1 and 2
            // with the same amount.
            for (int i = 0; i < CellCount; i++)
            {
                if ((targetBitmask & (1 << i)) != 0)
                    OnSpellHeal?.Invoke(targetSide, i, amount);
            }
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_GrantKeywordFx(byte side, byte cellIndex, byte keywordId)
        {
            OnGrantKeywordFx?.Invoke(side, cellIndex, keywordId);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_FullHealFx(byte side, byte cellIndex, byte healAmount)
        {
            OnFullHealFx?.Invoke(side, cellIndex, healAmount);
        }

        /// <summary>유닛 소환 VFX/SFX RPC</summary>
        public event System.Action<byte, byte, ushort, byte> SummonedFx;
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_SummonedFx(byte side, byte cellIndex, ushort unitType, byte sourceType)
        {
            SummonedFx?.Invoke(side, cellIndex, unitType, sourceType);
        }

        public event System.Action<byte, ushort> DiscardRemovedFx;
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_DiscardRemovedFx(byte side, ushort cardId)
        {
            DiscardRemovedFx?.Invoke(side, cardId);
        }

        public event System.Action<byte, string> SearchFailedFx;
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_SearchFailedFx(byte side, string message)
        {
            SearchFailedFx?.Invoke(side, message);
        }

        #endregion

        #region Initialization

        // ──────────────────────────────────────────────────────────────────
        // ActionStream Methods
        // ──────────────────────────────────────────────────────────────────

        /// <summary>액션 스트림 초기화 (Spawned에서 호출)</summary>
        private void InitializeActionStream()
        {
            // 서버: StreamCollector만 초기화
            if (HasStateAuthority)
            {
                // Only the host collects actions. Clients never create a collector, which is why
                // recording and broadcasting check for null as well as for authority.
                _streamCollector = new ActionQueue.Stream.ActionStreamCollector();
                _streamCollector.SetLogging(log);

                if (log)
                    Debug.Log("[GM_ActionStream] Host: StreamCollector initialized");
            }

            // 클라이언트: PlayCoordinator 콜백 설정
            if (!HasStateAuthority)
            {
                // Both the player and the client state must be assigned. If either is missing,
                // only a warning is logged and this client gets no stream playback.
                if (_streamPlayer != null && _clientGameState != null)
                {
                    _clientGameState.SetLocalSide(GetLocalSide());
                    _streamPlayer.Initialize(_clientGameState, _actionVisualizer);

                    // 콜백 설정
                    _streamPlayer.OnStreamStarted += HandleClientStreamStarted;
                    // These subscriptions are removed in CleanupActionStream. Running this method
                    // again without that cleanup would subscribe the handlers a second time.
                    _streamPlayer.OnStreamCompleted += HandleClientStreamCompleted;

                    if (log)
                        Debug.Log("[GM_ActionStream] Client: StreamPlayer initialized");
                }
                else
                {
                    Debug.LogWarning("[GM_ActionStream] Client: StreamPlayer or ClientGameState not assigned");
                }
            }
        }

        /// <summary>ActionStream 정리</summary>
        private void CleanupActionStream()
        {
            if (_streamPlayer != null)
            {
                // On the host the handlers were never added, so removing them there has no effect.
                _streamPlayer.OnStreamStarted -= HandleClientStreamStarted;
                _streamPlayer.OnStreamCompleted -= HandleClientStreamCompleted;
            }

            // With the collector nulled, later RecordActionToStream and BroadcastActionStream
            // calls return without doing anything.
            _streamCollector?.Clear();
            _streamCollector = null;
        }

        /// <summary>
        /// 액션을 스트림에 기록 (서버 전용)
        /// OnActionExecuted에서 호출됨
        /// </summary>
        public void RecordActionToStream(ActionQueue.GameAction action)
        {
            if (!HasStateAuthority)
                return;

            // Appends the action to the pending batch. Outside progressive mode, the batch waits
            // until BroadcastActionStream runs at turn end.
            _streamCollector?.RecordAction(action);

            // Progressive 모드면 즉시 전송
            if (_progressiveMode)
            {
                // In progressive mode each recorded action is flushed at once, so clients receive
                // one small stream per action instead of one per turn.
                BroadcastActionStream();
            }
        }

        /// <summary>
        /// 액션 스트림 브로드캐스트 (서버 전용)
        /// - 턴 종료 시 호출
        /// - Progressive 모드에서는 즉시 호출
        /// </summary>
        public void BroadcastActionStream()
        {
            if (!HasStateAuthority)
                return;

            // Nothing is sent when no actions are pending, so extra calls produce no empty RPCs.
            if (_streamCollector == null || !_streamCollector.HasPendingActions)
                return;

            // 스트림 생성
            var stream = _streamCollector.FlushStream();
            // A second guard on the flushed stream itself, in case the flush still yields nothing
            // to send.
            if (stream == null || stream.IsEmpty)
                return;

            // 바이트로 직렬화
            var data = stream.ToBytes();

            if (log)
            {
                Debug.Log($"[GM_ActionStream] Broadcasting stream: {stream} ({data.Length} bytes)");
            }

            // RPC로 전송 (크기에 따라 분할 필요할 수 있음)
            if (data.Length <= MAX_RPC_PAYLOAD)
            {
                // The whole stream fits in one RPC, and the true flag marks it as complete.
                RPC_ActionStream(data, true);
            }
            else
            {
                // 대용량 스트림은 분할 전송
                int chunkCount = Mathf.CeilToInt(data.Length / (float)MAX_RPC_PAYLOAD);

                if (log)
                {
                    Debug.Log($"[GM_ActionStream] Splitting into {chunkCount} chunks");
                }

                // Chunks go out in order with their index, the total count and a last flag. For
                // example, with a limit of 500 bytes, a 1200-byte stream gives chunkCount 3,
                // offsets 0, 500 and 1000, and a final chunk of 200 bytes.
                for (int i = 0; i < chunkCount; i++)
                {
                    int offset = i * MAX_RPC_PAYLOAD;
                    int length = Mathf.Min(MAX_RPC_PAYLOAD, data.Length - offset);
                    var chunk = new byte[length];
                    Array.Copy(data, offset, chunk, 0, length);
                    bool isLast = i == chunkCount - 1;
                    RPC_ActionStreamChunk(chunk, i, chunkCount, isLast);
                }
            }
        }

        /// <summary>액션 스트림 RPC (Server → All Clients)</summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        private void RPC_ActionStream(byte[] data, bool complete)
        {
            // The host already ran these actions and ignores its own broadcast; only clients
            // replay the stream.
            if (HasStateAuthority)
                return;

            // Empty data is dropped with a warning before any board view is touched.
            if (data == null || data.Length == 0)
            {
                Debug.LogWarning("[GM_ActionStream] Received empty stream data");
                return;
            }

            if (log)
            {
                Debug.Log($"[GM_ActionStream] Received stream: {data.Length} bytes");
            }

            // 비주얼 연출 전 유닛 자동 동기화 비활성화
            if (_cachedBoards == null)
                CacheBoardViews();
            // Auto sync is turned off on every board view before the bytes reach the player, so
            // units are not synced ahead of the streamed visuals. The board views are cached on
            // first use.
            foreach (var board in _cachedBoards)
                board.DisableAutoSync();

            // StreamPlayer에 전달하여 재생
            _streamPlayer?.EnqueueFromBytes(data);
        }

        #endregion
    }
}

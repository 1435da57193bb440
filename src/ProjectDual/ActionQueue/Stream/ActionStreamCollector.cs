using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.ActionQueue.Stream
{
    /// <summary>
    /// ActionStreamCollector.cs - 액션 스트림 수집기
    /// 
    /// ★★★ 서버 시뮬레이션 과정에서 액션들을 순서대로 수집 ★★★
    /// 수집된 스트림은 서버에서 브로드캐스트하여 클라이언트에서 재생
    /// </summary>
    public class ActionStreamCollector
    {
        #region Settings

        private bool _log = true;

        #endregion

        #region State

        private List<SerializedAction> _currentStream = new List<SerializedAction>();
        private ushort _nextSequenceId = 0;
        private ushort _nextStreamId = 0;

        #endregion

        #region Properties

        /// <summary>현재 스트림의 액션 개수</summary>
        public int PendingCount => _currentStream.Count;

        /// <summary>스트림이 비어있는지</summary>
        public bool HasPendingActions => _currentStream.Count > 0;

        /// <summary>다음 스트림 ID</summary>
        public ushort CurrentStreamId => _nextStreamId;

        #endregion

        #region Recording

        /// <summary>
        /// 단일 액션 기록
        /// </summary>
        public void RecordAction(GameAction action)
        {
            if (action == null) return;

            var serialized = SerializedAction.FromGameAction(action, _nextSequenceId);
            // A ushort counter wraps from 65535 back to 0, so a stream longer than 65536 actions
            // would repeat sequence ids.
            _nextSequenceId++;
            _currentStream.Add(serialized);

            if (_log)
            {
                Debug.Log($"[StreamCollector] Recorded: {serialized}");
            }
        }

        /// <summary>
        /// 여러 액션 일괄 기록
        /// </summary>
        public void RecordActions(IEnumerable<GameAction> actions)
        {
            if (actions == null) return;

            foreach (var action in actions)
            {
                RecordAction(action);
            }
        }

        /// <summary>
        /// 현재 스트림을 ActionStream으로 변환하고 초기화
        /// </summary>
        public ActionStream FlushStream()
        {
            if (_currentStream.Count == 0)
                return null;

            // The array copy is taken before the list is cleared below, so the returned stream
            // never shares storage with later recordings.
            var stream = new ActionStream(_currentStream.ToArray(), _nextStreamId);

            if (_log)
            {
                Debug.Log($"[StreamCollector] Flushed: {stream}");
            }

            _currentStream.Clear();
            // Sequence ids restart at 0 for each stream, so they only order actions within one
            // stream, not across streams.
            _nextSequenceId = 0;
            // The stream id only advances when something was flushed; an empty flush returns null
            // and leaves it unchanged.
            _nextStreamId++;

            return stream;
        }

        /// <summary>
        /// 스트림을 바이트 배열로 변환 (전송용)
        /// </summary>
        public byte[] FlushToBytes()
        {
            var stream = FlushStream();
            // Returns null, not an empty array, when nothing was recorded.
            return stream?.ToBytes();
        }

        /// <summary>
        /// 현재 스트림 클리어 (전송 없이)
        /// </summary>
        public void Clear()
        {
            _currentStream.Clear();
            // Unlike FlushStream, the stream id is kept, so the next flushed stream does not reuse
            // the id of one already sent.
            _nextSequenceId = 0;

            if (_log)
            {
                Debug.Log("[StreamCollector] Cleared");
            }
        }

        /// <summary>
        /// 전체 수집기 리셋
        /// </summary>
        public void Reset()
        {
            Clear();
            // Only a full reset restarts stream ids from 0.
            _nextStreamId = 0;

            if (_log)
            {
                Debug.Log("[StreamCollector] Reset");
            }
        }

        #endregion

        #region Config

        public void SetLogging(bool enabled) => _log = enabled;

        #endregion
    }
}

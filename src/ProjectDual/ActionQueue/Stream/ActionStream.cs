/*
 * Bundles serialized actions with a 16-bit stream id and a creation time, and converts them to and
 * from a flat byte layout. ToBytes writes a 4-byte little-endian header (count, then id), followed
 * by each action's 32-byte encoding back to back. FromBytes reads the header, checks that the
 * buffer holds that many records, and rebuilds each action through SerializedAction.FromBytes.
 * Timestamp is not serialized, so a decoded stream takes the current Time.time from the
 * constructor.
 */
using System;
using UnityEngine;

namespace ProjectDual.ActionQueue.Stream
{
    /// <summary>
    /// 액션 스트림 - 여러 액션을 묶음
    /// </summary>
    [Serializable]
    public class ActionStream
    {
        /// <summary>
        /// Fixed record width: ToBytes copies exactly this many bytes from each action's encoding,
        /// so every SerializedAction.ToBytes result must be at least 32 bytes long.
        /// </summary>
        private const int ActionSize = 32;

        public SerializedAction[] Actions;
        public ushort StreamId;
        public float Timestamp;

        public ActionStream()
        {
            // Leaves StreamId and Timestamp at 0; FromBytes returns this empty form on bad input
            // instead of null.
            Actions = Array.Empty<SerializedAction>();
        }

        public ActionStream(SerializedAction[] actions, ushort streamId = 0)
        {
            Actions = actions ?? Array.Empty<SerializedAction>();
            StreamId = streamId;
            Timestamp = Time.time;
        }

        /// <summary>
        /// 바이트 배열로 시리얼라이즈
        /// 형식: [ActionCount(2 bytes)] [StreamId(2 bytes)] [Actions...]
        /// </summary>
        public byte[] ToBytes()
        {
            int actionCount = Actions?.Length ?? 0;
            byte[] data = new byte[4 + actionCount * ActionSize];

            // Header
            data[0] = (byte)(actionCount & 0xFF);
            // Little-endian split, e.g. a count of 300 is written as 0x2C then 0x01.
            data[1] = (byte)((actionCount >> 8) & 0xFF);
            data[2] = (byte)(StreamId & 0xFF);
            data[3] = (byte)((StreamId >> 8) & 0xFF);

            // Actions
            for (int i = 0; i < actionCount; i++)
            {
                Array.Copy(Actions[i].ToBytes(), 0, data, 4 + i * ActionSize, ActionSize);
            }

            return data;
        }

        /// <summary>
        /// 바이트 배열에서 역시리얼라이즈
        /// </summary>
        public static ActionStream FromBytes(byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                return new ActionStream();
            }

            // The count is at most 65535, so 4 + count * 32 stays well within int range.
            int actionCount = data[0] | (data[1] << 8);
            ushort streamId = (ushort)(data[2] | (data[3] << 8));

            // Trailing bytes beyond the expected length are ignored; only a short buffer is
            // rejected.
            if (data.Length < 4 + actionCount * ActionSize)
            {
                Debug.LogWarning($"[ActionStream] Invalid data length: {data.Length}, expected {4 + actionCount * ActionSize}");
                return new ActionStream();
            }

            var actions = new SerializedAction[actionCount];
            for (int i = 0; i < actionCount; i++)
            {
                actions[i] = SerializedAction.FromBytes(data, 4 + i * ActionSize);
            }

            return new ActionStream(actions, streamId);
        }

        /// <summary>
        /// 스트림 크기 (Actions 개수)
        /// </summary>
        public int Count => Actions?.Length ?? 0;

        /// <summary>
        /// 스트림이 비어있는지 확인
        /// </summary>
        public bool IsEmpty => Count == 0;

        public override string ToString()
        {
            return $"[ActionStream] Id={StreamId} Count={Count}";
        }
    }
}

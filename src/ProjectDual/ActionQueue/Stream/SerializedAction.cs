/*
 * Packs one game action into a fixed 32-byte little-endian record for streaming and unpacks it
 * again. FromGameAction narrows a GameAction's fields into bytes and shorts, and ToBytes writes
 * them in declaration order. FromBytes reads the same layout back from any offset in a buffer, and
 * ToGameAction widens the fields into a GameAction. Indices use byte 255 to mean -1 in both
 * directions, and out-of-range numbers are clamped on the way in.
 */
using System;
using ProjectDual.Cards;
using UnityEngine;

namespace ProjectDual.ActionQueue.Stream
{
    /// <summary>
    /// 스트림으로 전송되는 단일 액션의 32바이트 바이너리 표현 (Little-endian)
    /// SequenceId = 스트림 내 액션 순서
    /// </summary>
    [Serializable]
    public struct SerializedAction
    {
        /// <summary>
        /// Holds the GameActionType value cast to a byte, so only types whose value fits in 0–255
        /// round-trip.
        /// </summary>
        public byte Type;               // GameActionType
        public byte SourceSide;         // 0 or 1
        public byte SourceIndex;        // -1 = 255 for base
        public byte TargetSide;         // 0 or 1
        public byte TargetIndex;        // -1 = 255 for base
        /// <summary>
        /// UnitType travels as two bytes. For example, 300 (0x012C) is stored as Low 44 and High 1,
        /// and 44 | (1 &lt;&lt; 8) gives 300 again. Only the low 16 bits survive.
        /// </summary>
        public byte UnitTypeLow;        // unitType 하위 바이트
        public byte ResultsInDeath;     // 0 or 1
        public byte EffectSource;       // EffectSource enum
        public byte SelectedTargetSide; // 선택 타겟 사이드
        public byte SelectedTargetIndex;// 선택 타겟 인덱스 (-1 = 255)
        public byte SummonIndex;        // 소환체 슬롯 인덱스 (-1 = 255)
        public byte EffectType;         // EffectType enum
        public byte TargetingMode;      // TargetingMode enum
        public byte TargetFilter;       // TargetFilter enum
        public byte EffectTrigger;      // EffectTrigger enum
        public byte UnitTypeHigh;       // unitType 상위 바이트
        /// <summary>
        /// Clamped into short range by FromGameAction, so 40000 is sent as 32767 and -40000 as
        /// -32768.
        /// </summary>
        public short Value;             // Little-endian
        public short Value2;            // Little-endian
        public short EffectValue;       // 이펙트 수치
        public short EffectValue2;      // 이펙트 보조 수치
        /// <summary>
        /// Clamped to 0–65535, so a negative card id is sent as 0.
        /// </summary>
        public ushort CardId;           // PlayCard 전용
        public ushort SequenceId;       // 스트림 내 순서

        /// <summary>
        /// The fields take 28 bytes (16 single bytes plus six 2-byte values). Bytes 28–31 are
        /// written as zero and never read, but FromBytes still requires all 32.
        /// </summary>
        public const int SIZE = 32;  // 32바이트

        #region Serialization

        /// <summary>
        /// Layout: bytes 0–15 are the single-byte fields in declaration order, and bytes 16–27 hold
        /// Value, Value2, EffectValue, EffectValue2, CardId and SequenceId, two bytes each.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] data = new byte[SIZE];
            int o = 0;

            data[o++] = Type;
            data[o++] = SourceSide;
            data[o++] = SourceIndex;
            data[o++] = TargetSide;
            data[o++] = TargetIndex;
            data[o++] = UnitTypeLow;
            data[o++] = ResultsInDeath;
            data[o++] = EffectSource;
            data[o++] = SelectedTargetSide;
            data[o++] = SelectedTargetIndex;
            data[o++] = SummonIndex;
            data[o++] = EffectType;
            data[o++] = TargetingMode;
            data[o++] = TargetFilter;
            data[o++] = EffectTrigger;
            data[o++] = UnitTypeHigh;

            WriteShort(data, ref o, Value);
            WriteShort(data, ref o, Value2);
            WriteShort(data, ref o, EffectValue);
            WriteShort(data, ref o, EffectValue2);
            WriteUShort(data, ref o, CardId);
            WriteUShort(data, ref o, SequenceId);

            return data;
        }

        public static SerializedAction FromBytes(byte[] data, int startOffset = 0)
        {
            // The whole 32-byte record must fit after startOffset. For example, reading the second
            // record of a buffer uses startOffset 32 and needs at least 64 bytes.
            if (data == null || data.Length < startOffset + SIZE)
            {
                // A null buffer is reported as length 0.
                throw new ArgumentException($"Invalid data length: {data?.Length ?? 0}, expected at least {startOffset + SIZE}");
            }

            var action = new SerializedAction();
            int o = startOffset;

            action.Type = data[o++];
            action.SourceSide = data[o++];
            action.SourceIndex = data[o++];
            action.TargetSide = data[o++];
            action.TargetIndex = data[o++];
            action.UnitTypeLow = data[o++];
            action.ResultsInDeath = data[o++];
            action.EffectSource = data[o++];
            action.SelectedTargetSide = data[o++];
            action.SelectedTargetIndex = data[o++];
            action.SummonIndex = data[o++];
            action.EffectType = data[o++];
            action.TargetingMode = data[o++];
            action.TargetFilter = data[o++];
            action.EffectTrigger = data[o++];
            action.UnitTypeHigh = data[o++];

            // The offset has reached 16 here; each read advances it by 2, ending at 28.
            action.Value = ReadShort(data, ref o);
            action.Value2 = ReadShort(data, ref o);
            action.EffectValue = ReadShort(data, ref o);
            action.EffectValue2 = ReadShort(data, ref o);
            action.CardId = ReadUShort(data, ref o);
            action.SequenceId = ReadUShort(data, ref o);

            return action;
        }

        #endregion

        #region Conversion

        /// <summary>GameAction에서 변환</summary>
        public static SerializedAction FromGameAction(GameAction action, ushort sequenceId = 0)
        {
            // Narrows every field to its wire width. Indices go through IntToByte, and the numeric
            // values are clamped instead of being left to wrap.
            return new SerializedAction
            {
                Type = (byte)action.Type,
                SourceSide = (byte)action.SourceSide,
                SourceIndex = IntToByte(action.SourceIndex),
                TargetSide = (byte)action.TargetSide,
                TargetIndex = IntToByte(action.TargetIndex),
                UnitTypeLow = (byte)(action.UnitType & 0x00FF),   // 하위 8비트
                ResultsInDeath = (byte)(action.ResultsInDeath ? 1 : 0),
                EffectSource = (byte)action.EffectSource,
                SelectedTargetSide = IntToByte(action.SelectedTargetSide),
                SelectedTargetIndex = IntToByte(action.SelectedTargetIndex),
                SummonIndex = IntToByte(action.SummonIndex),
                EffectType = (byte)action.EffectType,
                TargetingMode = (byte)action.TargetingMode,
                TargetFilter = (byte)action.TargetFilter,
                EffectTrigger = (byte)action.EffectTrigger,
                UnitTypeHigh = (byte)((action.UnitType >> 8) & 0x00FF), // 상위 8비트
                Value = (short)Mathf.Clamp(action.Value, short.MinValue, short.MaxValue),
                Value2 = (short)Mathf.Clamp(action.Value2, short.MinValue, short.MaxValue),
                EffectValue = (short)Mathf.Clamp(action.EffectValue, short.MinValue, short.MaxValue),
                EffectValue2 = (short)Mathf.Clamp(action.EffectValue2, short.MinValue, short.MaxValue),
                CardId = (ushort)Mathf.Clamp(action.CardId, 0, ushort.MaxValue),
                SequenceId = sequenceId
            };
        }

        /// <summary>GameAction으로 변환</summary>
        public GameAction ToGameAction()
        {
            // Widens back: indices whose byte is 255 become -1, the two UnitType bytes are
            // recombined, and the byte codes are cast back to their enums.
            return new GameAction((GameActionType)Type)
            {
                SourceSide = ByteToInt(SourceSide),
                SourceIndex = ByteToInt(SourceIndex),
                TargetSide = TargetSide,
                TargetIndex = ByteToInt(TargetIndex),
                UnitType = UnitTypeLow | (UnitTypeHigh << 8),
                ResultsInDeath = ResultsInDeath != 0,
                EffectSource = (EffectSource)EffectSource,
                SelectedTargetSide = ByteToInt(SelectedTargetSide),
                SelectedTargetIndex = ByteToInt(SelectedTargetIndex),
                SummonIndex = ByteToInt(SummonIndex),
                EffectType = (EffectType)EffectType,
                TargetingMode = (TargetingMode)TargetingMode,
                TargetFilter = (TargetFilter)TargetFilter,
                EffectTrigger = (EffectTrigger)EffectTrigger,
                Value = Value,
                Value2 = Value2,
                EffectValue = EffectValue,
                EffectValue2 = EffectValue2,
                CardId = CardId
            };
        }

        #endregion

        #region Helpers

        /// <summary>int 인덱스를 byte로 변환 (-1은 255로)</summary>
        private static byte IntToByte(int value)
        {
            // Every negative value maps to 255, and values above 254 are clamped to 254. For
            // example, 300 becomes 254, so 254 is the largest real index and 255 stays reserved.
            if (value < 0) return 255;
            return (byte)Mathf.Clamp(value, 0, 254);
        }

        /// <summary>byte를 int 인덱스로 변환 (255는 -1로)</summary>
        private static int ByteToInt(byte value)
        {
            // Only 255 means -1; any other byte is returned unchanged as an index.
            return value == 255 ? -1 : value;
        }

        #endregion

        #region Binary Helpers

        /// <summary>Little-endian short 쓰기</summary>
        private static void WriteShort(byte[] data, ref int offset, short value)
        {
            // The shift promotes the short to a sign-extended int, and the mask keeps one byte.
            // For example, -2 (0xFFFE) is written as FE then FF.
            data[offset++] = (byte)(value & 0xFF);
            data[offset++] = (byte)((value >> 8) & 0xFF);
        }

        /// <summary>Little-endian ushort 쓰기</summary>
        private static void WriteUShort(byte[] data, ref int offset, ushort value)
        {
            data[offset++] = (byte)(value & 0xFF);
            data[offset++] = (byte)((value >> 8) & 0xFF);
        }

        /// <summary>Little-endian short 읽기</summary>
        private static short ReadShort(byte[] data, ref int offset)
        {
            // Reading FE FF gives 0xFFFE, or 65534, and the short cast turns it back into -2.
            short value = (short)(data[offset] | (data[offset + 1] << 8));
            offset += 2;
            return value;
        }

        /// <summary>Little-endian ushort 읽기</summary>
        private static ushort ReadUShort(byte[] data, ref int offset)
        {
            // Same byte order as ReadShort, but the result is kept unsigned.
            ushort value = (ushort)(data[offset] | (data[offset + 1] << 8));
            offset += 2;
            return value;
        }

        #endregion

        public override string ToString()
        {
            // Indices are shown through ByteToInt, so a base target prints as -1 rather than 255.
            return $"[{(GameActionType)Type}] Seq={SequenceId} Src=({SourceSide},{ByteToInt(SourceIndex)}) " +
                   $"Tgt=({TargetSide},{ByteToInt(TargetIndex)}) Val={Value}";
        }
    }
}

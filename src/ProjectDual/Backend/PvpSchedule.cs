/*
 * Decides whether PvP play is allowed right now from an on switch and separate weekday and weekend
 * hour windows, using the device's local clock. IsOpen, GetTodayHours and GetTimeUntilOpen each
 * choose the window by whether the relevant day is Saturday or Sunday. LoadFromFirestore
 * overwrites whichever fields the fetched document supplies, so later checks see the new values;
 * until it runs, the fields hold their defaults.
 */
using System;
using UnityEngine;

namespace ProjectDual.Backend
{
    /// <summary>
    /// PVP 시간 제한 시스템.
    /// Firestore 문서에서 스케줄을 불러올 수 있음.
    /// 
    /// 사용법:
    ///   if (PvpSchedule.IsOpen()) { /* PvP 허용 */ }
    /// </summary>
    [Serializable]
    public class PvpSchedule
    {
        // ===== Inspector 설정 (Firestore 로드 전 기본값) =====
        [Header("기본 설정")]
        [Tooltip("false면 PvP 전면 차단 (서버 점검 등)")]
        public bool enabled = true;

        [Header("평일 (월~금)")]
        public int weekdayOpenHour = 21;   // 21:00
        public int weekdayCloseHour = 23;  // 23:00

        [Header("주말 (토~일)")]
        public int weekendOpenHour = 14;   // 14:00
        public int weekendCloseHour = 23;  // 23:00

        [Header("표시 메시지")]
        public string closedMessage = "PvP 오픈: 평일 21~23시, 주말 14~23시";

        // ===== 판정 =====

        /// <summary>현재 시각이 PvP 허용 시간대인지 확인</summary>
        public bool IsOpen()
        {
            if (!enabled) return false;

            var now = DateTime.Now;
            int hour = now.Hour;
            bool isWeekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;

            int openHour = isWeekend ? weekendOpenHour : weekdayOpenHour;
            int closeHour = isWeekend ? weekendCloseHour : weekdayCloseHour;

            // The close hour is exclusive: with weekday hours 21 to 23, 22:59 is open and 23:00 is
            // closed. A window whose open hour is greater than its close hour never reports open.
            return hour >= openHour && hour < closeHour;
        }

        /// <summary>오늘 PvP 오픈 시간 범위 반환</summary>
        public (int openHour, int closeHour) GetTodayHours()
        {
            var now = DateTime.Now;
            bool isWeekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;

            int open = isWeekend ? weekendOpenHour : weekdayOpenHour;
            int close = isWeekend ? weekendCloseHour : weekdayCloseHour;

            return (open, close);
        }

        /// <summary>오늘 PvP 시간 문자열 (UI 표시용)</summary>
        public string GetTodayScheduleText()
        {
            if (!enabled) return "PvP 점검 중";

            var (open, close) = GetTodayHours();
            // D2 pads hours to two digits, so 9 and 23 give "09:00 ~ 23:00".
            return $"{open:D2}:00 ~ {close:D2}:00";
        }

        /// <summary>PvP 오픈까지 남은 시간</summary>
        public TimeSpan GetTimeUntilOpen()
        {
            if (IsOpen()) return TimeSpan.Zero;

            var now = DateTime.Now;
            var (open, _) = GetTodayHours();

            var todayOpen = now.Date.AddHours(open);
            // Once today's open time has passed, this targets tomorrow's open hour, chosen by
            // tomorrow's weekday or weekend. For example, Friday 23:30 targets Saturday 14:00,
            // which is 14.5 hours away.
            if (now >= todayOpen)
            {
                // 오늘 이미 지났으면 다음 날
                var tomorrow = now.Date.AddDays(1);
                int nextOpen = tomorrow.DayOfWeek == DayOfWeek.Saturday || tomorrow.DayOfWeek == DayOfWeek.Sunday
                    ? weekendOpenHour : weekdayOpenHour;
                todayOpen = tomorrow.AddHours(nextOpen);
            }

            return todayOpen - now;
        }

        /// <summary>
        /// Firestore 문서에서 스케줄 로드.
        /// 값이 없는 항목은 Inspector 기본값 유지.
        /// </summary>
        public void LoadFromFirestore(Firebase.Firestore.DocumentSnapshot snapshot)
        {
            // Each key is read on its own, so a partial document updates only the fields it
            // contains.
            if (snapshot.TryGetValue<bool>("enabled", out var en))
                enabled = en;

            if (snapshot.TryGetValue<System.Collections.Generic.Dictionary<string, object>>("weekday", out var wd))
            {
                // Convert.ToInt32 accepts whichever numeric type the map value holds. A missing
                // key keeps the current hour.
                if (wd.TryGetValue("open", out var wo)) weekdayOpenHour = Convert.ToInt32(wo);
                if (wd.TryGetValue("close", out var wc)) weekdayCloseHour = Convert.ToInt32(wc);
            }

            if (snapshot.TryGetValue<System.Collections.Generic.Dictionary<string, object>>("weekend", out var we))
            {
                if (we.TryGetValue("open", out var wo)) weekendOpenHour = Convert.ToInt32(wo);
                if (we.TryGetValue("close", out var wc)) weekendCloseHour = Convert.ToInt32(wc);
            }

            if (snapshot.TryGetValue<string>("message", out var msg))
                closedMessage = msg;
        }
    }
}

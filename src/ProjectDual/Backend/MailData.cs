/*
 * Turns a Firestore mail document into a MailData object with its text, read/claimed flags,
 * timestamps and reward amounts, and works out claimability and expiry from that object.
 * MailConverter.FromFirestore fills a fresh MailData, falling back to defaults for absent fields,
 * and reads each reward amount through GetInt. MailData then derives HasRewards, IsExpired,
 * DaysUntilExpiry and CanClaim from its fields. GetRewardEntries packs the positive amounts into
 * RewardEntry values.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// Represents a mail/message with optional rewards.
    /// </summary>
    [Serializable]
    public class MailData
    {
        public string Id { get; set; }
        /// <summary>
        /// These defaults match the fallbacks FromFirestore uses when the type, title or body field
        /// is absent.
        /// </summary>
        public string Type { get; set; } = "system";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public int Gold { get; set; }
        public int Dust { get; set; }
        public int Gems { get; set; }
        public int Packs { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Stays at default DateTime.MinValue when the document has no expiresAt field, so
        /// IsExpired reads true and CanClaim reads false.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        public bool Read { get; set; }
        public bool Claimed { get; set; }
        public bool IsGlobal { get; set; }

        /// <summary>
        /// Whether this mail has any rewards.
        /// </summary>
        public bool HasRewards => Gold > 0 || Dust > 0 || Gems > 0 || Packs > 0;

        /// <summary>
        /// Whether this mail is expired.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;

        /// <summary>
        /// Days remaining until expiry.
        /// </summary>
        public int DaysUntilExpiry
        {
            get
            {
                if (IsExpired) return 0;
                // The cast truncates toward zero, so 2.9 days left gives 2, and anything under one
                // full day gives 0, the same value as an expired mail.
                return (int)(ExpiresAt - DateTime.UtcNow).TotalDays;
            }
        }

        /// <summary>
        /// Whether this mail can be claimed (has rewards, not claimed, not expired).
        /// </summary>
        public bool CanClaim => HasRewards && !Claimed && !IsExpired;

        /// <summary>
        /// Get RewardEntry array for this mail.
        /// </summary>
        public RewardEntry[] GetRewardEntries()
        {
            // Entries always come in the order gold, dust, gems, pack. Amounts of zero or below
            // are skipped, so a mail without rewards returns an empty array.
            var list = new List<RewardEntry>(4);

            if (Gold > 0)
                list.Add(new RewardEntry { type = RewardType.Gold, amount = Gold });

            if (Dust > 0)
                list.Add(new RewardEntry { type = RewardType.Dust, amount = Dust });

            if (Gems > 0)
                list.Add(new RewardEntry { type = RewardType.Gems, amount = Gems });

            if (Packs > 0)
                list.Add(new RewardEntry { type = RewardType.Pack, amount = Packs });

            return list.ToArray();
        }
    }

    /// <summary>
    /// Utility for converting Firestore documents to MailData.
    /// </summary>
    public static class MailConverter
    {
        /// <summary>
        /// Convert Firestore document to MailData.
        /// </summary>
        public static MailData FromFirestore(DocumentSnapshot doc, bool isGlobal = false)
        {
            // A null or missing document yields null rather than a MailData, so callers must check
            // the result.
            if (doc == null || !doc.Exists)
                return null;

            var data = new MailData
            {
                Id = doc.Id,
                IsGlobal = isGlobal,
                Type = doc.ContainsField("type") ? doc.GetValue<string>("type") : "system",
                Title = doc.ContainsField("title") ? doc.GetValue<string>("title") : "",
                Body = doc.ContainsField("body") ? doc.GetValue<string>("body") : "",
                Read = doc.ContainsField("read") && doc.GetValue<bool>("read"),
                Claimed = doc.ContainsField("claimed") && doc.GetValue<bool>("claimed")
            };

            // Parse timestamps
            if (doc.ContainsField("createdAt"))
            {
                var ts = doc.GetValue<Timestamp>("createdAt");
                data.CreatedAt = ts.ToDateTime();
            }

            if (doc.ContainsField("expiresAt"))
            {
                var ts = doc.GetValue<Timestamp>("expiresAt");
                data.ExpiresAt = ts.ToDateTime();
            }

            // Parse rewards
            if (doc.ContainsField("rewards"))
            {
                // Reward keys missing from the map come back as 0 from GetInt.
                var rewards = doc.GetValue<Dictionary<string, object>>("rewards");
                data.Gold = GetInt(rewards, "gold");
                data.Dust = GetInt(rewards, "dust");
                data.Gems = GetInt(rewards, "gems");
                data.Packs = GetInt(rewards, "packs");
            }

            return data;
        }

        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key))
                return 0;

            var value = dict[key];
            // Integers arrive as long and fractional numbers as double. A double is truncated, so
            // 2.7 becomes 2, and any other type, such as a string, gives 0.
            if (value is long l) return (int)l;
            if (value is int i) return i;
            if (value is double d) return (int)d;
            return 0;
        }
    }
}

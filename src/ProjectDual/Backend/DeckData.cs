/*
 * Defines a Firestore-mapped deck record that stores card ids as integers and holds the rules for
 * editing that list. Size checks read the normal or speed-mode deck size from SpeedModeConfig.
 * Copy limits are either a fixed two or a rarity-based cap. AddCard and RemoveCard change the list
 * and stamp UpdatedAt, while Clone and CreateNew build separate instances.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using ProjectDual.Cards;

namespace ProjectDual.Backend
{
    /// <summary>
    /// A player deck: a named list of card ids.
    /// </summary>
    [FirestoreData]
    public class DeckData
    {
        [FirestoreProperty("id")]
        public string Id { get; set; }
        
        [FirestoreProperty("name")]
        public string Name { get; set; } = "New Deck";
        
        [FirestoreProperty("cards")]
        public List<int> Cards { get; set; } = new List<int>();
        
        [FirestoreProperty("createdAt")]
        public Firebase.Firestore.Timestamp CreatedAt { get; set; }
        
        [FirestoreProperty("updatedAt")]
        public Firebase.Firestore.Timestamp UpdatedAt { get; set; }
        
        // Computed properties
        public bool IsValid => Cards != null && Cards.Count == 30;
        
        public bool IsValidForCurrentMode => IsValidForMode(SpeedModeConfig.IsEnabled);
        
        public int CardCount => Cards?.Count ?? 0;
        
        public bool IsValidForMode(bool isSpeedMode)
        {
            if (Cards == null) return false;
            
            int deckSize = SpeedModeConfig.GetDeckSize(isSpeedMode);
            return Cards.Count == deckSize;
        }
        
        public int GetCardCount(int cardId)
        {
            if (Cards == null) return 0;
            
            int count = 0;
            foreach (var card in Cards)
            {
                if (card == cardId)
                    count++;
            }
            return count;
        }
        
        /// <summary>
        /// Refuses when the deck already holds the mode's deck size or two copies of cardId. A null
        /// Cards list is replaced with an empty one first, so this check also initializes the list.
        /// </summary>
        public bool CanAddCard(int cardId)
        {
            if (Cards == null)
                Cards = new List<int>();
            
            int deckSize = SpeedModeConfig.GetDeckSize(SpeedModeConfig.IsEnabled);
            if (Cards.Count >= deckSize) return false;
            
            if (GetCardCount(cardId) >= 2) return false;
            
            return true;
        }
        
        /// <summary>
        /// Runs the same checks as the other overload, but the copy limit comes from
        /// RarityHelper.GetMaxCopies for the given rarity instead of the fixed two.
        /// </summary>
        public bool CanAddCard(int cardId, Rarity rarity)
        {
            if (Cards == null)
                Cards = new List<int>();
            
            int deckSize = SpeedModeConfig.GetDeckSize(SpeedModeConfig.IsEnabled);
            if (Cards.Count >= deckSize) return false;
            
            int maxCopies = RarityHelper.GetMaxCopies(rarity);
            if (GetCardCount(cardId) >= maxCopies) return false;
            
            return true;
        }
        
        /// <summary>
        /// Uses the overload without rarity, so the copy cap here is two; UpdatedAt is stamped only
        /// when the card is actually added.
        /// </summary>
        public bool AddCard(int cardId)
        {
            if (!CanAddCard(cardId)) return false;
            
            Cards.Add(cardId);
            UpdatedAt = Timestamp.GetCurrentTimestamp();
            return true;
        }
        
        /// <summary>
        /// List.Remove drops only the first matching entry, so a deck with two copies keeps one.
        /// The Contains check leaves UpdatedAt unchanged when the id is absent.
        /// </summary>
        public bool RemoveCard(int cardId)
        {
            if (Cards == null || !Cards.Contains(cardId)) return false;
            
            Cards.Remove(cardId);
            UpdatedAt = Timestamp.GetCurrentTimestamp();
            return true;
        }
        
        /// <summary>같은 덱의 사본 (카드 목록은 별도 리스트)</summary>
        public DeckData Clone() => new DeckData { Id = Id, Name = Name, Cards = new List<int>(Cards ?? new List<int>()), CreatedAt = CreatedAt, UpdatedAt = UpdatedAt };

        /// <summary>
        /// Id is the first 8 hex digits of a new GUID in "N" format, which has 32 digits and no
        /// hyphens. CreatedAt and UpdatedAt share one timestamp value.
        /// </summary>
        public static DeckData CreateNew(string name = "New Deck")
        {
            var now = Timestamp.GetCurrentTimestamp();
            return new DeckData
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = name,
                Cards = new List<int>(),
                CreatedAt = now,
                UpdatedAt = now
            };
        }
    }
}

/*
 * Static lookup helpers over the CardContent registry: single-card lookup by integer id, a list of
 * every defined card, and filtered views by element, cost and whether the card is a summon.
 * Sprites come from the card definition's artwork, or else are loaded from Resources, and are
 * memoised in a static cache that is reset at subsystem registration.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProjectDual.Cards
{
    public static class CardContentHelper
    {
        private const string CardSpritePath = "Cards/Sprites/";
        /// <summary>
        /// Keyed by the integer id as passed in. Only non-null sprites are stored, so a missing
        /// sprite is looked up again on every call.
        /// </summary>
        private static Dictionary<int, Sprite> _spriteCache = new Dictionary<int, Sprite>();

        public static CardDef GetCardDef(int cardId)
        {
            return CardContent.Get((CardId)(ushort)cardId);
        }

        public static List<CardDef> GetAllCards()
        {
            var list = new List<CardDef>();
            foreach (CardId id in CardContent.GetAllCardIds())
            {
                if (CardContent.TryGet(id, out var def))
                    list.Add(def);
            }
            return list;
        }

        public static Sprite GetCardSprite(int cardId)
        {
            if (_spriteCache.TryGetValue(cardId, out var cached))
                return cached;
            var def = CardContent.Get((CardId)(ushort)cardId);
            // A cardId of 0 is treated as no definition found. In that case, or when the
            // definition has no artwork, the Resources path is tried; for example, id 12 loads
            // "Cards/Sprites/Card_12".
            if (def.cardId != 0 && def.artwork != null)
            {
                _spriteCache[cardId] = def.artwork;
                return def.artwork;
            }
            var sprite = Resources.Load<Sprite>($"{CardSpritePath}Card_{cardId}");
            if (sprite != null)
                _spriteCache[cardId] = sprite;
            return sprite;
        }

        public static List<CardDef> GetCardsByElement(Element element)
        {
            // Each filter first builds the full list through GetAllCards, so every call walks the
            // whole registry.
            return GetAllCards().Where(c => c.element == element).ToList();
        }

        public static List<CardDef> GetCardsByCost(int cost)
        {
            return GetAllCards().Where(c => c.cost == cost).ToList();
        }

        public static List<CardDef> GetUnitCards()
        {
            return GetAllCards().Where(c => c.IsSummonCard).ToList();
        }

        public static List<CardDef> GetSpellCards()
        {
            return GetAllCards().Where(c => !c.IsSummonCard).ToList();
        }

        /// <summary>
        /// Runs before the first scene loads, so sprites cached in an earlier play session are not
        /// reused when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _spriteCache?.Clear();
            _spriteCache = new Dictionary<int, Sprite>();
        }
    }
}

using System;

namespace ProjectDual.Cards
{
    /// <summary>
    /// EffectRequest - A queued effect waiting to be executed.
    /// Includes caster info and optional target selection.
    /// Location: Assets/Scripts/Cards/Effects/EffectRequest.cs
    /// </summary>
    [Serializable]
    public struct EffectRequest
    {
        // Core effect data
        public CardEffectEntry effect;
        
        // Caster info (always known)
        public EffectSource source;
        /// <summary>
        /// Meaning depends on source: a cardId for Card, a unitType for Unit and Trigger.
        /// </summary>
        public int sourceId;              // cardId or unitType
        public int casterSide;            // 0 = A, 1 = B
        public int casterCell;            // Cell where the caster unit is (-1 if card cast)
        
        // Target info (-1 = needs selection)
        public int targetCell;
        public int targetSide;
        
        /// <summary>
        /// Does this request have a specific target already selected?
        /// </summary>
        public bool HasTarget => targetCell >= 0;
        
        /// <summary>
        /// Does this effect require player/AI to select a target before execution?
        /// (Effect requires selection, but no target selected yet)
        /// </summary>
        public bool NeedsTargetSelection => effect.RequiresSelection && !HasTarget;
        
        /// <summary>
        /// Can this effect execute immediately without target selection?
        /// </summary>
        public bool CanExecuteImmediately => !NeedsTargetSelection;

        // ====================================================================
        // FACTORY METHODS
        // ====================================================================
        
        /// <summary>
        /// Create request from a card effect (caster = card, usually needs target selection)
        /// </summary>
        public static EffectRequest FromCard(
            in CardEffectEntry effect, 
            int cardId, 
            int casterSide)
        {
            return new EffectRequest
            {
                effect = effect,
                source = EffectSource.Card,
                sourceId = cardId,
                casterSide = casterSide,
                casterCell = -1, // Spells don't have a casterCell
                targetCell = -1,
                targetSide = -1
            };
        }
        
        /// <summary>
        /// Create request from a card effect with pre-selected target
        /// </summary>
        public static EffectRequest FromCard(
            in CardEffectEntry effect, 
            int cardId, 
            int casterSide,
            int targetCell,
            int targetSide)
        {
            return new EffectRequest
            {
                effect = effect,
                source = EffectSource.Card,
                sourceId = cardId,
                casterSide = casterSide,
                casterCell = -1,
                targetCell = targetCell,
                targetSide = targetSide
            };
        }
        
        /// <summary>
        /// Create request from a unit's trigger effect (OnSummon, OnDeath, etc.)
        /// </summary>
        public static EffectRequest FromUnit(
            in CardEffectEntry effect, 
            int unitType, 
            int side, 
            int cell)
        {
            // Self targeting — pre-fill target
            int preTargetCell = -1;
            int preTargetSide = -1;
            
            // Only Self targeting pre-fills the unit's own cell; every other mode is left for
            // selection in the queue.
            if (effect.targetingMode == TargetingMode.Self)
            {
                preTargetCell = cell;
                preTargetSide = side;
            }
            
            return new EffectRequest
            {
                effect = effect,
                source = EffectSource.Unit,
                sourceId = unitType,
                casterSide = side,
                casterCell = cell,
                targetCell = preTargetCell,
                targetSide = preTargetSide
            };
        }
        
        /// <summary>
        /// Create request from a unit's trigger effect with explicit target
        /// </summary>
        public static EffectRequest FromUnit(
            in CardEffectEntry effect, 
            int unitType, 
            int side, 
            int cell,
            int targetCell,
            int targetSide)
        {
            return new EffectRequest
            {
                effect = effect,
                source = EffectSource.Unit,
                sourceId = unitType,
                casterSide = side,
                casterCell = cell,
                targetCell = targetCell,
                targetSide = targetSide
            };
        }
        
        /// <summary>
        /// Create request from a trigger effect (OnDeath, OnStartOfTurn, etc.)
        /// The target is left for selection.
        /// </summary>
        public static EffectRequest FromTrigger(
            in CardEffectEntry effect, 
            int unitType, 
            int side, 
            int cell)
        {
            // Unlike FromUnit, never pre-fills a target, even for Self targeting.
            return new EffectRequest
            {
                effect = effect,
                source = EffectSource.Trigger,
                sourceId = unitType,
                casterSide = side,
                casterCell = cell,
                targetCell = -1,
                targetSide = -1
            };
        }
        
        /// <summary>
        /// Create a copy with updated target
        /// </summary>
        public EffectRequest WithTarget(int cell, int side)
        {
            // Copying the struct leaves the original unchanged; use the returned value.
            var copy = this;
            copy.targetCell = cell;
            copy.targetSide = side;
            return copy;
        }

        public override string ToString()
        {
            return $"[{source}] {effect.type} from {sourceId}, " +
                   $"caster=({casterSide},{casterCell}), target=({targetSide},{targetCell})";
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectDual.Cards
{
    /// <summary>
    /// EffectQueueSystem - FIFO system for managing effect execution order
    /// 
    /// Key Features:
    /// - FIFO execution order (first in, first out)
    /// - Supports multi-target effects
    /// - Handles user-selection requirements (pauses and waits for input)
    /// - Location: Assets/Scripts/Cards/Effects/EffectQueueSystem.cs
    /// </summary>
    public class EffectQueueSystem
    {
        private readonly Queue<EffectRequest> _queue = new Queue<EffectRequest>();
        private readonly CardEffectExecutor.IGameContext _context;
        private readonly bool _log;
        
        // State tracking
        private EffectQueueState _state = EffectQueueState.Idle;
        /// <summary>
        /// Holds the request that was dequeued while waiting; it is no longer in _queue, so Count
        /// excludes it.
        /// </summary>
        private EffectRequest? _pendingRequest;

        // Events
        public event Action<EffectRequest> OnEnqueued;
        public event Action<EffectRequest, TargetFilter> OnTargetRequired;
        public event Action<EffectRequest> OnExecutionStarted;
        public event Action<EffectRequest, EffectResult> OnExecutionCompleted;
        public event Action OnQueueEmpty;

        // Properties
        public int Count => _queue.Count;
        public EffectQueueState State => _state;
        public bool IsIdle => _state == EffectQueueState.Idle;
        public bool IsWaitingForTarget => _state == EffectQueueState.WaitingForTarget;
        public bool IsExecuting => _state == EffectQueueState.Executing;
        public EffectRequest? PendingRequest => _pendingRequest;
        /// <summary>
        /// Reads None whenever nothing is pending, so callers need no null check.
        /// </summary>
        public TargetFilter PendingTargetFilter => _pendingRequest?.effect.targetFilter ?? TargetFilter.None;

        /// <summary>
        /// Create queue system with execution context
        /// </summary>
        public EffectQueueSystem(CardEffectExecutor.IGameContext context, bool log = false)
        {
            _context = context;
            _log = log;
        }

        // ====================================================================
        // ENQUEUE
        // ====================================================================

        /// <summary>
        /// Add effect to queue
        /// </summary>
        public void Enqueue(EffectRequest request)
        {
            _queue.Enqueue(request);
            OnEnqueued?.Invoke(request);
            
            if (_log)
                Debug.Log($"[EffectQueue] + {request.effect.type} (mode={request.effect.targetingMode})");
        }

        /// <summary>
        /// Add multiple effects
        /// </summary>
        public void EnqueueRange(IEnumerable<EffectRequest> requests)
        {
            foreach (var request in requests)
                Enqueue(request);
        }

        /// <summary>
        /// Enqueue all effects from a card definition
        /// </summary>
        public void EnqueueCardEffects(in CardDef def, int casterSide)
        {
            // A card with a null effects list enqueues nothing and logs nothing.
            if (def.effects == null) return;
            
            foreach (var entry in def.effects)
            {
                // Invalid entries are skipped silently, so the logged count below can be larger
                // than what was actually enqueued.
                if (!entry.IsValid) continue;
                
                var request = EffectRequest.FromCard(entry, def.cardId, casterSide);
                Enqueue(request);
            }
            
            if (_log)
                Debug.Log($"[EffectQueue] Card '{def.name}' enqueued {def.effects.Count} effects");
        }

        /// <summary>
        /// Enqueue unit effects (e.g. OnSummon triggers)
        /// </summary>
        public void EnqueueUnitTriggerEffects(in Units.UnitDef unitDef, EffectTrigger trigger, int unitSide, int unitCell)
        {
            if (unitDef.effects == null) return;
            
            foreach (var entry in unitDef.effects)
            {
                // Only entries whose trigger matches are queued; a unit with no matching entries
                // adds nothing.
                if (!entry.IsValid || entry.trigger != trigger) continue;
                // Summon entries are always dropped here even when the trigger matches.
                if (entry.type == EffectType.Summon) continue; // Summon is not queued
                
                var request = EffectRequest.FromUnit(entry, unitDef.unitType, unitSide, unitCell);
                Enqueue(request);
            }
        }

        /// <summary>
        /// Clear all pending effects
        /// </summary>
        public void Clear()
        {
            _queue.Clear();
            // Resets state and pending as well, so a paused target prompt is abandoned along with
            // queued effects.
            _state = EffectQueueState.Idle;
            _pendingRequest = null;
        }

        // ====================================================================
        // PROCESSING
        // ====================================================================

        /// <summary>
        /// Process next effect in queue
        /// Returns true if an effect was executed or is waiting for target, false if queue empty
        /// </summary>
        public bool ProcessNext()
        {
            // Already waiting for target?
            if (_state == EffectQueueState.WaitingForTarget)
            {
                if (_log)
                    Debug.Log("[EffectQueue] Already waiting for target");
                // Returns true while paused so loops treat the queue as busy rather than empty;
                // ProvideTarget or CancelTargeting must run to continue.
                return true;
            }

            // Empty?
            if (_queue.Count == 0)
            {
                // OnQueueEmpty fires once per drain: after the Idle transition, repeated calls on
                // an empty queue stay silent.
                if (_state != EffectQueueState.Idle)
                {
                    _state = EffectQueueState.Idle;
                    OnQueueEmpty?.Invoke();
                    
                    if (_log)
                        Debug.Log("[EffectQueue] ✓ Queue empty");
                }
                return false;
            }

            // Get next effect
            var request = _queue.Dequeue();

            // Needs target selection?
            if (request.effect.RequiresSelection && request.targetCell < 0)
            {
                _state = EffectQueueState.WaitingForTarget;
                _pendingRequest = request;

                if (_log)
                    Debug.Log($"[EffectQueue] ⏳ Waiting for target: {request.effect.type} " +
                              $"filter={request.effect.targetFilter}");

                // State is set before the event fires, so handlers that call ProvideTarget
                // synchronously see WaitingForTarget.
                OnTargetRequired?.Invoke(request, request.effect.targetFilter);
                return true;
            }

            // Execute immediately
            ExecuteRequest(request);
            return true;
        }

        /// <summary>
        /// Provide target for pending effect
        /// </summary>
        public void ProvideTarget(int targetCell, int targetSide)
        {
            // Calls outside the waiting state are ignored with a warning, so a stale UI click
            // cannot run an effect.
            if (_state != EffectQueueState.WaitingForTarget || !_pendingRequest.HasValue)
            {
                Debug.LogWarning("[EffectQueue] ProvideTarget called but not waiting!");
                return;
            }

            // EffectRequest is a struct, so the target is written into this local copy, not into
            // the stored value.
            var request = _pendingRequest.Value;
            request.targetCell = targetCell;
            request.targetSide = targetSide;
            
            // Cleared before executing so handlers see no pending request; remaining queued
            // effects are not processed here and need another ProcessNext or ProcessAll.
            _pendingRequest = null;

            if (_log)
                Debug.Log($"[EffectQueue] Target provided: cell={targetCell}, side={targetSide}");

            // Execute with target
            ExecuteRequest(request);
        }

        /// <summary>
        /// Cancel pending target selection (clears entire queue)
        /// </summary>
        public void CancelTargeting()
        {
            if (_state != EffectQueueState.WaitingForTarget)
                return;

            if (_log)
                Debug.Log("[EffectQueue] Targeting cancelled");

            _pendingRequest = null;
            _state = EffectQueueState.Idle;
            // Clear also empties every effect queued behind the cancelled one, not just the
            // pending request.
            Clear();
        }

        /// <summary>
        /// Process all effects (until empty or waiting for target)
        /// </summary>
        public void ProcessAll()
        {
            // Caps one call at 100 effects; effects that enqueue more effects in a cycle stop here
            // rather than hanging.
            int safety = 100; // Prevent infinite loops
            // Stops as soon as a target prompt opens; after ProvideTarget, the caller must call
            // ProcessAll again.
            while (safety > 0 && ProcessNext() && _state != EffectQueueState.WaitingForTarget)
            {
                safety--;
            }

            if (safety <= 0)
                Debug.LogError("[EffectQueue] ProcessAll safety limit reached!");
        }

        // ====================================================================
        // EXECUTION
        // ====================================================================

        private void ExecuteRequest(EffectRequest request)
        {
            // Set to Executing before the executor runs, so event handlers and the executor
            // observe a busy queue.
            _state = EffectQueueState.Executing;
            OnExecutionStarted?.Invoke(request);

            if (_log)
                Debug.Log($"[EffectQueue] ▶ Executing: {request.effect.type} " +
                          $"target=({request.targetSide},{request.targetCell})");

            var result = CardEffectExecutor.ExecuteEffect(
                request.effect,
                request.casterSide,
                request.targetCell,
                request.targetSide,
                _context,
                log: _log,
                casterCell: request.casterCell 
            );

            OnExecutionCompleted?.Invoke(request, result);

            if (_log)
                Debug.Log($"[EffectQueue] ✓ {request.effect.type} hits={result.targetsHit}");

            // Always returns to Idle afterward; when nothing is left queued, OnQueueEmpty fires
            // here, since the next ProcessNext on an empty queue stays silent.
            _state = EffectQueueState.Idle;
            if (_queue.Count == 0)
            {
                OnQueueEmpty?.Invoke();

                if (_log)
                    Debug.Log("[EffectQueue] ✓ Queue empty");
            }
        }

        // ====================================================================
        // DEBUG
        // ====================================================================

        /// <summary>
        /// Debug log all queued effects
        /// </summary>
        public void DebugLogQueue()
        {
            Debug.Log($"[EffectQueue] State={_state}, Count={_queue.Count}");
            
            if (_pendingRequest.HasValue)
            {
                var pending = _pendingRequest.Value;
                Debug.Log($"  Pending: {pending.effect.type} filter={pending.effect.targetFilter}");
            }

            int i = 0;
            foreach (var req in _queue)
            {
                Debug.Log($"  [{i++}] {req.effect.type} mode={req.effect.targetingMode}");
            }
        }
    }
}

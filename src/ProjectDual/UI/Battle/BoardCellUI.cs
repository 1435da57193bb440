/*
 * Defines serializable per-element impact clip sets grouped by tribe, a board cell view that
 * forwards clicks with its index and shows either an empty state or a unit's icon and stats, and a
 * value-type context that tracks one card play through its phases. ElementImpactSet maps each
 * Element to its clip. BoardCellUI must be bound before a click can report an index; SetEmpty and
 * SetUnit then redraw the cell in either order. CardPlayContext starts in WaitingResolve through
 * Create and is reset to its default value by Complete.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Cards;

namespace ProjectDual.UI.Battle
{
    // 종족별 5속성 피격 클립 세트

    [Serializable]
    public class ElementImpactSet
    {
        [Tooltip("빛 속성 피격 이펙트")]
        public AnimationClip lightImpact;
        [Tooltip("어둠 속성 피격 이펙트")]
        public AnimationClip darkImpact;
        [Tooltip("물 속성 피격 이펙트")]
        public AnimationClip waterImpact;
        [Tooltip("불 속성 피격 이펙트")]
        public AnimationClip fireImpact;
        [Tooltip("자연 속성 피격 이펙트")]
        public AnimationClip natureImpact;

        public AnimationClip GetClip(Element element)
        {
            // Any value outside the five listed elements yields null, so callers must handle a
            // missing clip.
            return element switch
            {
                Element.Light => lightImpact,
                Element.Dark => darkImpact,
                Element.Water => waterImpact,
                Element.Fire => fireImpact,
                Element.Nature => natureImpact,
                _ => null,
            };
        }
    }

    [Serializable]
    public class TribeImpactFXSet
    {
        [Tooltip("종족 타입")]
        public Tribe tribe;
        [Tooltip("이 종족에 대한 5속성 피격 이펙트")]
        public ElementImpactSet impacts;
    }

    /// 보드 셀 하나의 UI
    public class BoardCellUI : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image icon;          // 소유자 색상 아이콘
        [SerializeField] private TMP_Text text;       // 유닛 타입/HP/ATK 표시

        private int _index;
        private Action<int> _onClick;

        public void Bind(int index, Action<int> onClick)
        {
            _index = index;
            _onClick = onClick;

            // Falls back to a Button on the same GameObject when none was assigned in the
            // inspector.
            if (button == null) button = GetComponent<Button>();
            if (button != null)
            {
                // Clearing earlier listeners keeps repeated Bind calls from stacking handlers, so
                // one click fires only one callback.
                button.onClick.RemoveAllListeners();
                // The lambda reads the fields when clicked, so the latest Bind decides both the
                // index and the callback.
                button.onClick.AddListener(() => _onClick?.Invoke(_index));
            }
        }

        public void SetEmpty()
        {
            if (icon != null) icon.enabled = false;
            if (text != null) text.text = "";
        }

        public void SetUnit(byte owner, ushort unitType, byte hp, byte atk, Sprite sprite, Color ownerColor)
        {
            if (icon != null)
            {
                icon.enabled = true;
                icon.sprite = sprite;
                icon.color = ownerColor;
            }
            if (text != null)
            {
                // For example unitType 3, hp 5 and atk 2 show "T3" on one line and "5/2" below it.
                text.text = $"T{unitType}\n{hp}/{atk}";
            }
        }
    }

    // 카드 플레이 상태 머신
    public struct CardPlayContext
    {
        public CardPlayPhase Phase;
        public byte CasterSide;
        public byte HandIndex;
        public CardId CardId;
        public int SequenceId;
        public bool IsMine;

        public bool IsActive => Phase != CardPlayPhase.Idle;

        public static CardPlayContext None => default;

        public static CardPlayContext Create(byte casterSide, byte handIndex, CardId cardId, int seqId, bool isMine)
        {
            return new CardPlayContext
            {
                Phase = CardPlayPhase.WaitingResolve,
                CasterSide = casterSide,
                HandIndex = handIndex,
                CardId = cardId,
                SequenceId = seqId,
                IsMine = isMine
            };
        }

        /// <summary>
        /// The struct is a value type, so calling this on a copy leaves the stored context's phase
        /// unchanged.
        /// </summary>
        public void SetPhase(CardPlayPhase phase)
        {
            Phase = phase;
        }

        public void Complete()
        {
            // Assigning to this resets every field to its default, including SequenceId and
            // IsMine.
            this = None;
        }

        public override string ToString()
        {
            return $"[CardPlay Phase={Phase} Card={CardId} Caster={CasterSide} Hand={HandIndex} Mine={IsMine} Seq={SequenceId}]";
        }
    }
}

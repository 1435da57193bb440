/*
 * Computes where each card of a fanned UI hand should sit, plus its Z rotation and scale, without
 * moving anything itself. BuildTargets fills caller-owned arrays that share the cards array's
 * indices. The fan centre is either fanOrigin's position, converted by GetLocalPoint into this
 * object's local space, or fanOriginOffset. Cards spread evenly across a curve, with the selected
 * card emphasised and optional left-right or up-down mirroring. TryMigrateFromLegacy may replace
 * the settings once, but only while they still hold their field defaults.
 */
using UnityEngine;

namespace ProjectDual.UI.Battle
{
    /// <summary>
    /// SRP:
    /// - 팬 배치/회전/스케일 계산만 담당.
    /// - 이동(보간)은 하지 않고 targetPos/targetRotZ/targetScale만 산출.
    ///
    /// 레이아웃(초보자용 요약):
    /// - fanOrigin(또는 fanOriginOffset) = 팬 부채의 "중앙점"
    /// - fanSpacingX = 카드 사이 간격
    /// - fanCurveY = 중앙은 올리고(혹은 내리고) 양끝을 내려서 부채꼴의 호(곡선) 모양
    /// - fanAngle = 양끝으로 갈수록 반대 방향으로 더 돌아가서 팬처럼 보이게
    /// - selected 카드는 살짝 강조(들어올림/스케일업)
    /// </summary>
    [DisallowMultipleComponent]
    public class BattleHandFanLayout : MonoBehaviour
    {
        [Header("Fan Origin (center position)")]
        [Tooltip("손패 팬 배치의 기준점. 비워두면 (0,0) 기준")]
        [SerializeField] private RectTransform fanOrigin;

        [Tooltip("fanOrigin이 없을 때 사용하는 오프셋(HandView 로컬 기준)")]
        [SerializeField] private Vector2 fanOriginOffset = Vector2.zero;

        [Header("Fan Layout (Hearthstone-ish)")]
        [SerializeField] private float fanSpacingX = 260f;
        [SerializeField] private float fanCurveY = 36f;
        [SerializeField] private float fanAngle = 14f;
        [SerializeField] private float baseScale = 1f;

        [Header("Width Constraint")]
        [Tooltip("Constrain cards to fanOrigin's RectTransform width")]
        [SerializeField] private bool constrainToOriginWidth = true;
        [Tooltip("Minimum spacing between cards (prevents too tight layout)")]
        [SerializeField] private float minSpacingX = 60f;
        [Tooltip("Padding from edges of fanOrigin (each side)")]
        [SerializeField] private float edgePadding = 20f;

        [Header("Mirror (optional)")]
        [Tooltip("적 손패처럼 좌우를 반전하고 싶을 때 사용")]
        [SerializeField] private bool mirrorX = false;
        [Tooltip("적 손패처럼 상하(곡선 방향)를 반전하고 싶을 때 사용")]
        [SerializeField] private bool mirrorY = false;

        [Header("Selected Card")]
        [SerializeField] private float selectedLiftY = 28f;
        [SerializeField] private float selectedScaleMul = 1.03f;
        [SerializeField] private float selectedAngleMul = 0.35f;

        private RectTransform _rootRt;
        private Canvas _rootCanvas;
        /// <summary>
        /// Set after the first TryMigrateFromLegacy call whether or not anything was copied, so
        /// every later call returns immediately.
        /// </summary>
        private bool _migrated;

        public bool MirrorX { get => mirrorX; set => mirrorX = value; }
        public bool MirrorY { get => mirrorY; set => mirrorY = value; }

        private void Awake()
        {
            _rootRt = transform as RectTransform;
            _rootCanvas = GetComponentInParent<Canvas>();
        }

        /// <summary>
        /// 레거시(인스펙터 값)에서 마이그레이션: 기본값만 덮어쓰고, 사용자가 이미 값을 설정했으면 건드리지 않음.
        /// </summary>
        public void TryMigrateFromLegacy(
            RectTransform legacyFanOrigin,
            Vector2 legacyFanOriginOffset,
            float legacyFanSpacingX,
            float legacyFanCurveY,
            float legacyFanAngle,
            float legacyBaseScale,
            float legacySelectedLiftY)
        {
            if (_migrated) return;

            // "초기값"에 가까운 상태일 때만 레거시 값을 옮김
            bool likelyDefault =
                fanOrigin == null &&
                fanOriginOffset == Vector2.zero &&
                Mathf.Abs(fanSpacingX - 260f) < 0.001f &&
                Mathf.Abs(fanCurveY - 36f) < 0.001f &&
                Mathf.Abs(fanAngle - 14f) < 0.001f &&
                Mathf.Abs(baseScale - 1f) < 0.001f &&
                Mathf.Abs(selectedLiftY - 28f) < 0.001f &&
                Mathf.Abs(selectedScaleMul - 1.03f) < 0.001f &&
                Mathf.Abs(selectedAngleMul - 0.35f) < 0.001f;

            // Any single setting that differs from its initializer by 0.001 or more blocks the
            // whole copy. selectedScaleMul and selectedAngleMul are part of the check but are
            // never overwritten from legacy values.
            if (likelyDefault)
            {
                fanOrigin = legacyFanOrigin;
                fanOriginOffset = legacyFanOriginOffset;
                fanSpacingX = legacyFanSpacingX;
                fanCurveY = legacyFanCurveY;
                fanAngle = legacyFanAngle;
                baseScale = legacyBaseScale;
                selectedLiftY = legacySelectedLiftY;
            }

            _migrated = true;
        }

        /// <summary>
        /// Returns without writing anything if cards is null or empty, if any output array is null
        /// or shorter than cards, or if no card is active. In those cases the caller's arrays keep
        /// their previous contents.
        /// </summary>
        public void BuildTargets(
            RectTransform[] cards,
            int selectedIndex,
            Vector2[] outPos,
            float[] outRotZ,
            float[] outScale)
        {
            if (cards == null) return;
            int n = cards.Length;
            if (n == 0) return;
            if (outPos == null || outPos.Length < n) return;
            if (outRotZ == null || outRotZ.Length < n) return;
            if (outScale == null || outScale.Length < n) return;

            // Re-fetched here because the method may run before Awake has cached these references.
            if (_rootRt == null)
                _rootRt = transform as RectTransform;

            if (_rootCanvas == null)
                _rootCanvas = GetComponentInParent<Canvas>();

            // "활성 카드" 개수로 등분(핸드는 일부 UI만 켜져있어도 정상 동작해야 함)
            int activeCount = 0;
            for (int i = 0; i < n; i++)
            {
                // Only activeSelf is checked, so a card whose parent is inactive still counts as
                // active.
                if (cards[i] != null && cards[i].gameObject.activeSelf)
                    activeCount++;
            }

            if (activeCount == 0)
                return;

            Vector2 origin = fanOrigin != null
                ? GetLocalPoint(fanOrigin)
                : fanOriginOffset;

            // Calculate effective spacing (can shrink to fit in origin width)
            float effectiveSpacingX = fanSpacingX;
            if (constrainToOriginWidth && fanOrigin != null && activeCount > 1)
            {
                // Example: 5 active cards at spacing 260 need 1040; a 600-wide origin minus 20
                // padding per side gives 560, so spacing shrinks to 560/4 = 140. If the result
                // falls below minSpacingX it is raised to that floor, and the fan can then exceed
                // the width.
                float originWidth = fanOrigin.rect.width - (edgePadding * 2f);
                float requiredWidth = (activeCount - 1) * fanSpacingX;

                if (requiredWidth > originWidth)
                {
                    // Shrink spacing to fit
                    effectiveSpacingX = originWidth / (activeCount - 1);
                    effectiveSpacingX = Mathf.Max(effectiveSpacingX, minSpacingX);
                }
            }

            // Middle slot among active cards. With 5 cards it is 2, giving offsets -2..2 and norm
            // -1, -0.5, 0, 0.5, 1.
            float center = (activeCount - 1) * 0.5f;

            int sIdx = 0;
            for (int i = 0; i < n; i++)
            {
                // Null or inactive cards are parked at the origin and do not use a slot, so active
                // cards stay evenly spaced with no gaps.
                if (cards[i] == null || !cards[i].gameObject.activeSelf)
                {
                    outPos[i] = origin;
                    outRotZ[i] = 0f;
                    outScale[i] = baseScale;
                    continue;
                }

                float offset = sIdx - center;
                // With one active card, center is 0, so norm is forced to 0 and the card gets no
                // curve or tilt instead of dividing by zero.
                float norm = (center <= 0.0001f) ? 0f : (offset / center); // -1..1

                float x = offset * effectiveSpacingX;
                // Example with fanCurveY 36 and fanAngle 14: the outer cards (norm ±1) drop by 36
                // and tilt by ∓14 degrees, the next pair by 18 and ∓7, and the centre card stays
                // level.
                float y = -Mathf.Abs(norm) * fanCurveY;
                float rotZ = -norm * fanAngle;

                float scale = baseScale;

                if (mirrorX)
                {
                    x = -x;
                    rotZ = -rotZ;
                }

                if (mirrorY)
                {
                    // 상대(적) 손패는 위/아래가 반대로 보일 수 있어 스킨만 뒤집힘 →
                    // 살짝 뜬 곡선을 유지하려면 mirrorY일 때 y 방향도 뒤집는 게 직관적임.
                    y = -y;
                }

                // Compared against the raw array index, so an out-of-range index, or one pointing
                // at an inactive card, highlights nothing.
                if (i == selectedIndex)
                {
                    // The lift follows mirrorY so the selected card moves opposite to the curve's
                    // droop in either orientation.
                    float lift = mirrorY ? -selectedLiftY : selectedLiftY;
                    y += lift;
                    scale *= selectedScaleMul;
                    rotZ *= selectedAngleMul;
                }

                outPos[i] = origin + new Vector2(x, y);
                outRotZ[i] = rotZ;
                outScale[i] = scale;
                // Advances only for active cards, keeping slot numbering dense.
                sIdx++;
            }
        }

        /// <summary>
        /// Converts the reference's world position to screen space and then into _rootRt's local
        /// space. The camera is null for overlay canvases, as RectTransformUtility expects, and the
        /// canvas's worldCamera otherwise. The success flag of the second call is ignored.
        /// </summary>
        private Vector2 GetLocalPoint(RectTransform worldRef)
        {
            if (worldRef == null) return Vector2.zero;

            if (_rootRt == null)
                _rootRt = transform as RectTransform;

            if (_rootCanvas == null)
                _rootCanvas = GetComponentInParent<Canvas>();

            Camera cam = null;
            if (_rootCanvas != null && _rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = _rootCanvas.worldCamera;

            Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, worldRef.position);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRt, sp, cam, out local);
            return local;
        }
    }
}

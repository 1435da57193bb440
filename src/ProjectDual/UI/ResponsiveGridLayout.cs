/*
 * Sizes a GridLayoutGroup so that a fixed number of columns always fills the width of its own
 * RectTransform, with padding, spacing and cell size all taken as fractions of the current rect.
 * UpdateLayout does the work. OnEnable calls it, and Update calls it again whenever the rect size
 * differs from _lastSize. Because of ExecuteAlways the same path also runs in edit mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI
{
    /// <summary>
    /// 해상도와 화면비에 따라 GridLayoutGroup의 셀 크기를 자동 조정
    /// </summary>
    [RequireComponent(typeof(GridLayoutGroup))]
    [ExecuteAlways]
    public class ResponsiveGridLayout : MonoBehaviour
    {
        [Header("Grid Settings")]
        [Tooltip("가로 열 수")]
        [SerializeField] private int columns = 4;

        /// <summary>
        /// Height is cellWidth multiplied by this value, so values above 1 give portrait cells.
        /// </summary>
        [Tooltip("카드 세로/가로 비율 (425/300 ≈ 1.417)")]
        [SerializeField] private float aspectRatio = 1.417f;

        [Header("Spacing (비율 기반)")]
        [Tooltip("셀 간 가로 간격 (부모 폭 대비 비율, 0.01 = 1%)")]
        [SerializeField] private float spacingXRatio = 0.015f;

        [Tooltip("셀 간 세로 간격 (셀 높이 대비 비율)")]
        [SerializeField] private float spacingYRatio = 0.05f;

        [Header("Padding (비율 기반)")]
        [Tooltip("좌우 패딩 (부모 폭 대비 비율)")]
        [SerializeField] private float paddingXRatio = 0.02f;

        [Tooltip("상하 패딩 (부모 높이 대비 비율)")]
        [SerializeField] private float paddingYRatio = 0.02f;

        private GridLayoutGroup _grid;
        private RectTransform _rectTransform;
        /// <summary>
        /// Holds the rect size last laid out, so Update rebuilds only when the size actually
        /// changes.
        /// </summary>
        private Vector2 _lastSize;

        private void Awake()
        {
            _grid = GetComponent<GridLayoutGroup>();
            _rectTransform = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            UpdateLayout();
        }

        private void Update()
        {
            // Update does nothing until a RectTransform has been cached.
            if (_rectTransform == null) return;

            Vector2 currentSize = _rectTransform.rect.size;
            if (currentSize != _lastSize)
            {
                _lastSize = currentSize;
                UpdateLayout();
            }
        }

        /// <summary>
        /// Fetches both components lazily, so other code can call this directly without relying on
        /// Awake having run.
        /// </summary>
        public void UpdateLayout()
        {
            if (_grid == null)
                _grid = GetComponent<GridLayoutGroup>();

            if (_rectTransform == null)
                _rectTransform = GetComponent<RectTransform>();

            if (_grid == null || _rectTransform == null)
                return;

            float parentWidth = _rectTransform.rect.width;
            float parentHeight = _rectTransform.rect.height;

            // A zero or negative rect returns before touching the grid, which keeps its previous
            // values.
            if (parentWidth <= 0 || parentHeight <= 0)
                return;

            // 비율 기반으로 패딩/간격 계산
            int padX = Mathf.RoundToInt(parentWidth * paddingXRatio);
            int padY = Mathf.RoundToInt(parentHeight * paddingYRatio);
            _grid.padding = new RectOffset(padX, padX, padY, padY);

            // Example: in a 1000x800 rect, padX is 20 and padY is 16, availableWidth is 960 and
            // spacingX is 14.4. With 4 columns, 43.2 goes to the gaps, so cellWidth is 229.2,
            // cellHeight is about 324.8 and spacingY is about 16.2.
            float availableWidth = parentWidth - (padX * 2);
            float spacingX = availableWidth * spacingXRatio;

            float totalSpacingX = spacingX * (columns - 1);
            float cellWidth = (availableWidth - totalSpacingX) / columns;
            float cellHeight = cellWidth * aspectRatio;

            // 셀 높이에 비례한 세로 간격
            float spacingY = cellHeight * spacingYRatio;

            _grid.cellSize = new Vector2(cellWidth, cellHeight);
            _grid.spacing = new Vector2(spacingX, spacingY);

            // Recording the size here stops the next Update from repeating the same layout, even
            // when the call came from OnEnable or from outside.
            _lastSize = new Vector2(parentWidth, parentHeight);
        }
    }
}

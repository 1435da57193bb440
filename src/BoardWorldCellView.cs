using UnityEngine;
using ProjectDual.Units;

/// <summary>
/// One pre-placed cell of a BoardWorldView (Cell_00 ~ Cell_11): the collider that board clicks
/// hit, the UnitView it holds as a child, and the highlight that shows its selection and target
/// state. DataIndex is the cell's place in its board's cells array (the view index); the board
/// maps it to the data index.
/// </summary>
public class BoardWorldCellView : MonoBehaviour
{
    [Header("Highlight")]
    [SerializeField] private SpriteRenderer highlight;

    [Header("Cell FX (empty cell)")]
    [SerializeField] private Animator fxAnimator;
    [SerializeField] private SpriteRenderer fxRenderer;

    private static readonly Color SelectedColor = new Color(1f, 0.95f, 0.4f, 0.6f);
    private static readonly Color EnemySelectedColor = new Color(1f, 0.3f, 0.3f, 0.6f);
    private static readonly Color SummonableColor = new Color(0.3f, 1f, 0.5f, 0.45f);
    private static readonly Color AttackTargetColor = new Color(1f, 0.5f, 0.2f, 0.5f);
    private static readonly Color EnemyAttackTargetColor = new Color(1f, 0.2f, 0.2f, 0.5f);
    private static readonly Color PatternColor = new Color(0.6f, 0.4f, 1f, 0.4f);
    private static readonly Color PatternAllyColor = new Color(0.3f, 0.8f, 1f, 0.4f);
    private static readonly Color PatternOriginColor = new Color(0.8f, 0.6f, 1f, 0.6f);
    private static readonly Color BaseAttackableColor = new Color(1f, 0.3f, 0.3f, 0.35f);
    private static readonly Color ActionableColor = new Color(0.4f, 1f, 0.4f, 0.3f);
    private static readonly Color TauntColor = new Color(0.9f, 0.7f, 0.2f, 0.3f);
    private static readonly Color ProtectedColor = new Color(0.5f, 0.5f, 0.6f, 0.3f);

    private Collider _collider;
    private UnitView _unitView;
    private AnimatorOverrideController _fxOverrideController;

    private bool _selected, _selectedEnemy;
    private bool _summonable;
    private bool _attackTarget, _attackTargetEnemy;
    private bool _pattern, _patternOrigin;
    private byte _patternColorMode;
    private bool _baseAttackable;
    private bool _actionable;
    private bool _taunt, _protected;

    public int DataIndex { get; private set; } = -1;

    public Collider CellCollider => _collider != null ? _collider : (_collider = GetComponentInChildren<Collider>(true));

    public UnitView UnitView => _unitView != null ? _unitView : (_unitView = GetComponentInChildren<UnitView>(true));

    /// <summary>Called by the board with the cell's index in its cells array.</summary>
    public void Initialize(int index)
    {
        DataIndex = index;
        _collider = GetComponentInChildren<Collider>(true);
        _unitView = GetComponentInChildren<UnitView>(true);
    }

    /// <summary>Drops every highlight and marker.</summary>
    public void ClearAll()
    {
        _selected = _selectedEnemy = false;
        _summonable = false;
        _attackTarget = _attackTargetEnemy = false;
        _pattern = _patternOrigin = false;
        _patternColorMode = 0;
        _baseAttackable = false;
        _actionable = false;
        _taunt = _protected = false;
        Refresh();
    }

    public void SetSelected(bool selected, bool useEnemyHighlight)
    {
        _selected = selected;
        _selectedEnemy = useEnemyHighlight;
        Refresh();
    }

    public void SetSummonable(bool summonable)
    {
        _summonable = summonable;
        Refresh();
    }

    public void SetAttackTarget(bool isTarget, bool useEnemyHighlight)
    {
        _attackTarget = isTarget;
        _attackTargetEnemy = useEnemyHighlight;
        Refresh();
    }

    /// <summary>Pattern preview: colorMode 0 for a harmful pattern, otherwise a friendly one.</summary>
    public void SetPattern(bool inPattern, bool isOrigin, byte colorMode)
    {
        _pattern = inPattern;
        _patternOrigin = isOrigin;
        _patternColorMode = colorMode;
        Refresh();
    }

    public void SetBaseAttackable(bool attackable)
    {
        _baseAttackable = attackable;
        Refresh();
    }

    public void SetActionable(bool actionable)
    {
        _actionable = actionable;
        Refresh();
    }

    /// <summary>The cell holds a unit with taunt.</summary>
    public void SetTauntUnit(bool hasTaunt)
    {
        _taunt = hasTaunt;
        Refresh();
    }

    /// <summary>The cell is shielded by a taunt unit.</summary>
    public void SetProtected(bool isProtected)
    {
        _protected = isProtected;
        Refresh();
    }

    public void UpdateStealthVisual(bool stealthed)
    {
        var unit = UnitView;
        if (unit != null) unit.SetStealthed(stealthed);
    }

    /// <summary>
    /// Plays an area or pattern FX clip on the empty cell, the way UnitView.PlayFX plays it on a
    /// unit: the clip replaces "FX_Placeholder" of the FX animator, and the FX sprite hides when
    /// the clip has run.
    /// </summary>
    public void PlayCellFX(AnimationClip clip)
    {
        if (fxAnimator == null || clip == null) return;
        _fxOverrideController = ProjectDual.Units.UnitView.PlayFXClip(fxAnimator, fxRenderer, _fxOverrideController, clip);
        CancelInvoke(nameof(StopCellFX));
        Invoke(nameof(StopCellFX), clip.length);
    }

    private void StopCellFX()
    {
        if (fxAnimator != null) fxAnimator.enabled = false;
        if (fxRenderer != null) fxRenderer.enabled = false;
    }

    /// <summary>Shows the strongest state: selection, then attack target, pattern, summon, base attack, actionable, taunt, protected.</summary>
    private void Refresh()
    {
        if (highlight == null) return;

        Color? color = null;
        if (_selected) color = _selectedEnemy ? EnemySelectedColor : SelectedColor;
        else if (_attackTarget) color = _attackTargetEnemy ? EnemyAttackTargetColor : AttackTargetColor;
        else if (_pattern) color = _patternOrigin ? PatternOriginColor : (_patternColorMode == 0 ? PatternColor : PatternAllyColor);
        else if (_summonable) color = SummonableColor;
        else if (_baseAttackable) color = BaseAttackableColor;
        else if (_actionable) color = ActionableColor;
        else if (_taunt) color = TauntColor;
        else if (_protected) color = ProtectedColor;

        highlight.enabled = color.HasValue;
        if (color.HasValue) highlight.color = color.Value;
    }
}

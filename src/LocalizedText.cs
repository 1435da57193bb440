using UnityEngine;
using TMPro;
using ProjectDual.Localization;

/// <summary>
/// TMP 텍스트 컴포넌트에 부착하여 LocaleManager의 Locale 딕셔너리에서 문자열을 가져와 표시하는 컴포넌트.
/// Key 값을 Inspector에서 지정하거나 런타임에 변경해서 사용.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class LocalizedText : MonoBehaviour
{
    [Tooltip("Locale 키 (예: battle.btn.end_turn)")]
    [SerializeField] private string localeKey;
    
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        LocaleManager.OnLocaleChanged += OnLocaleChanged;
        // Applying on every enable picks up language changes missed while disabled.
        Apply();
    }

    private void OnDisable()
    {
        LocaleManager.OnLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(GameLanguage lang)
    {
        Apply();
    }

    public void SetKey(string key)
    {
        // If Awake has not run yet, Apply does nothing and the key takes effect on OnEnable.
        localeKey = key;
        Apply();
    }

    private void Apply()
    {
        // Without a key the text set in the editor is kept.
        if (_text == null || string.IsNullOrEmpty(localeKey)) return;
        _text.text = Loc.Get(localeKey);
    }
}

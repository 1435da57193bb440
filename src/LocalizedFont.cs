/*
 * Sets the attached TMP text's font for the current language, preferring this component's override
 * and falling back to LocaleFontConfig. It can also rescale the font size. The font is applied
 * again on each enable and on every OnLocaleChanged while enabled. The subscription is removed on
 * disable.
 */
using UnityEngine;
using TMPro;
using ProjectDual.Localization;

/// <summary>
/// 텍스트에 언어별 폰트 자동 적용.
/// TMP_Text(TextMeshPro) 컴포넌트가 필요함.
/// 
/// 사용법:
/// 1. TextMeshProUGUI에 이 컴포넌트 추가 (LocalizedText와 함께)
/// 2. 폰트 에셋은 LocaleFontConfig에서 글로벌 설정
/// 3. 개별 오버라이드도 가능
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class LocalizedFont : MonoBehaviour
{
    [Header("Font Override (비워두면 LocaleFontConfig 사용)")]
    [Tooltip("이 텍스트 전용 한국어 폰트 (비우면 글로벌 설정)")]
    [SerializeField] private TMP_FontAsset koreanFontOverride;
    
    [Tooltip("이 텍스트 전용 영어 폰트 (비우면 글로벌 설정)")]
    [SerializeField] private TMP_FontAsset englishFontOverride;
    
    
    [Header("Size Adjustment")]
    [Tooltip("true면 영어 전환 시 크기 배율 적용")]
    [SerializeField] private bool adjustSize = false;
    
    private TMP_Text _text;
    private float _originalSize;
    
    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        // The size is captured once as a fixed baseline, so repeated language switches do not
        // compound the multiplier. For example, a base size of 30 with a 0.9 multiplier always
        // gives 27.
        _originalSize = _text != null ? _text.fontSize : 0;
    }
    
    private void OnEnable()
    {
        LocaleManager.OnLocaleChanged += OnLocaleChanged;
        ApplyFont();
    }
    
    private void OnDisable()
    {
        LocaleManager.OnLocaleChanged -= OnLocaleChanged;
    }
    
    private void OnLocaleChanged(GameLanguage lang)
    {
        ApplyFont();
    }
    
    private void ApplyFont()
    {
        if (_text == null) return;
        
        var config = LocaleFontConfig.Instance;
        
        // 폰트 결정
        TMP_FontAsset font = null;
        
        // Every language other than Ko takes the English font path.
        if (Loc.IsKo)
        {
            font = koreanFontOverride != null ? koreanFontOverride : config?.KoreanFont;
        }
        else
        {
            font = englishFontOverride != null ? englishFontOverride : config?.EnglishFont;
        }

        // If neither an override nor the config supplies a font, the text keeps its current font.
        if (font != null)
        {
            _text.font = font;
        }
        
        // 크기 조정 (영어 전환 시)
        if (adjustSize && config != null && _originalSize > 0)
        {
            float multiplier = config.GetCurrentSizeMultiplier();
            _text.fontSize = _originalSize * multiplier;
        }
    }
}

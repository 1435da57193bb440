using UnityEngine;
using TMPro;
using ProjectDual.Localization;
using UnityEngine.SceneManagement;

/// <summary>
/// 언어 변경 시 씬의 모든 TextMeshProUGUI에 폰트 적용.
/// 씬 시작 시 또는 언어 변경 시 자동 동기화.
/// 
/// 사용법:
/// 1. 아무 GameObject에 추가 (GameManager 등 필수 아님)
/// 2. 씬 시작 시 자동 적용
/// 3. 별도 폰트 설정 불필요 - LocaleFontConfig 사용
/// 
/// 설정:
/// - includeInactive: 비활성 UI 포함 여부
/// - skipLocalizedFont: LocalizedFont 컴포넌트 있는 건 건너뜀
/// </summary>
public class FontSwitcher : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("true면 비활성 오브젝트도 포함")]
    [SerializeField] private bool includeInactive = true;
    
    [Tooltip("LocalizedFont 컴포넌트가 있는 텍스트는 건너뜀 (개별 설정 우선)")]
    [SerializeField] private bool skipLocalizedFont = true;
    
    private void OnEnable()
    {
        // These events are static, so removing the handlers in OnDisable keeps a disabled or
        // destroyed switcher from being called.
        LocaleManager.OnLocaleChanged += OnLocaleChanged;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }
    
    private void Start()
    {
        SwitchAllFonts();
    }
    
    private void OnDisable()
    {
        LocaleManager.OnLocaleChanged -= OnLocaleChanged;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
    
    private void OnLocaleChanged(GameLanguage lang)
    {
        SwitchAllFonts();
    }
    
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // 씬 로드 후 한 프레임 대기 (UI 초기화 완료 대기)
        StartCoroutine(ApplyNextFrame());
    }
    
    private System.Collections.IEnumerator ApplyNextFrame()
    {
        // Waiting one frame lets objects from the new scene finish their own setup before their
        // fonts are replaced.
        yield return null;
        SwitchAllFonts();
    }
    
    /// <summary>
    /// 씬의 모든 TextMeshProUGUI에 현재 언어 폰트 적용
    /// </summary>
    public void SwitchAllFonts()
    {
        var config = LocaleFontConfig.Instance;
        if (config == null)
        {
            Debug.LogWarning("[FontSwitcher] LocaleFontConfig not found in Resources!");
            return;
        }
        
        var font = config.GetCurrentFont();
        // With no font for the current language, texts keep whatever font they already had,
        // including one from a previous language.
        if (font == null)
        {
            return; // 설정 안됨 - 기본 폰트 사용
        }
        
        // 씬의 모든 TMP_Text 찾기
        var allTexts = FindObjectsByType<TMP_Text>(
            includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);
        
        int switchedCount = 0;
        
        // TMP_Text covers world-space TextMeshPro as well as TextMeshProUGUI, so both get
        // switched.
        foreach (var text in allTexts)
        {
            // LocalizedFont 컴포넌트가 있으면 건너뜀 (개별 설정 우선)
            if (skipLocalizedFont && text.GetComponent<LocalizedFont>() != null)
                continue;
            
            text.font = font;
            switchedCount++;
        }
        
        Debug.Log($"[FontSwitcher] Switched {switchedCount} TMP_Text to {font.name}");
    }
}

using ProjectDual.Localization;

/// <summary>
/// 다국어 지원을 위한 Short Static Helper Class.
/// 간편한 접근을 위해 `Loc.Get(key)` 형태로 호출함.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Every member tolerates a missing LocaleManager: lookups return the key itself and Has
    /// returns false.
    /// </summary>
    private static LocaleManager M => LocaleManager.Instance;

    /// <summary>현재 적용되고 있는 언어</summary>
    public static GameLanguage Lang => M != null ? M.CurrentLanguage : GameLanguage.Ko;
    /// <summary>
    /// With no manager the language reads as Ko, so IsKo is true and IsEn false.
    /// </summary>
    public static bool IsEn => Lang == GameLanguage.En;
    public static bool IsKo => Lang == GameLanguage.Ko;
    
    /// <summary>현재 언어 코드</summary>
    public static string Code => M != null ? M.CurrentLanguageCode : "ko";

    /// <summary>키값으로 로캘 메시지를 조회. 조회 실패 시 키값 자체를 반환.</summary>
    public static string Get(string key)
    {
        return M != null ? M.Get(key) : key;
    }

    /// <summary>키가 있으면 로캘 메시지를, 없으면 fallback을 반환.</summary>
    public static string GetOr(string key, string fallback)
    {
        // Without a manager this returns the fallback, unlike Get, which would return the key.
        return Has(key) ? Get(key) : fallback;
    }

    /// <summary>키에 해당하는 로캘 메시지를 파라미터와 함께 포맷하여 조회.</summary>
    public static string Format(string key, params object[] args)
    {
        return M != null ? M.Format(key, args) : key;
    }

    /// <summary>특정 언어 코드로 메시지를 조회 (미리보기 등 임시 사용)</summary>
    public static string Get(string key, string langCode)
    {
        return M != null ? M.Get(key, langCode) : key;
    }

    /// <summary>키가 로캘 데이터에 존재하는지 여부</summary>
    public static bool Has(string key)
    {
        return M != null && M.HasKey(key);
    }
}

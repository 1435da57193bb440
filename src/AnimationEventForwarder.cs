using UnityEngine;

/// <summary>
/// 애니메이션 Event에서 부모의 UnitView 메서드를 호출하는 중계 스크립트
/// 
/// 설치 방법:
/// 1. Hit.anim, Attack.anim 같은 애니메이션에 이 스크립트 추가
/// 2. Inspector에서 Target Unit View 설정 (자동으로 부모 찾기도 가능)
/// 3. 애니메이션 Event 이름: OnAnimAttackHit, OnAnimAttackEnd, OnAnimHitEnd 등
/// </summary>
public class AnimationEventForwarder : MonoBehaviour
{
    [Header("Manual Reference (Optional)")]
    [Tooltip("수동으로 UnitView 지정 (비워두면 자동 탐색)")]
    [SerializeField] private ProjectDual.Units.UnitView targetUnitView;
    
    [Header("Auto-find")]
    [Tooltip("자동으로 부모에서 UnitView 찾기")]
    [SerializeField] private bool autoFindUnitView = true;
    
    [Header("Debug")]
    [SerializeField] private bool logEvents = false;
    
    private void Awake()
    {
        // 자동으로 부모에서 UnitView 찾기
        if (autoFindUnitView && targetUnitView == null)
        {
            // GetComponentInParent also checks this object itself. The lookup runs only once here,
            // so reparenting later does not rebind, and a reference set in the Inspector is never
            // replaced.
            targetUnitView = GetComponentInParent<ProjectDual.Units.UnitView>();
            
            if (targetUnitView == null)
            {
                // Without a UnitView, every forwarder below silently does nothing.
                Debug.LogWarning($"[AnimationEventForwarder] UnitView not found in parent hierarchy of {gameObject.name}");
            }
        }
    }
    
    // ===== 애니메이션 Event에서 호출될 메서드들 =====
    
    /// <summary>
    /// 애니메이션: Attack_05.anim
    /// 함수명: OnAnimAttackHit
    /// </summary>
    public void OnAnimAttackHit()
    {
        // Event method names must match the function names typed into the animation clips exactly.
        // Renaming one breaks that event without a compile error.
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnAnimAttackHit -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimAttackHit();
    }
    
    /// <summary>
    /// 애니메이션: Attack_05.anim (마지막 프레임)
    /// 함수명: OnAnimAttackEnd
    /// </summary>
    public void OnAnimAttackEnd()
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnAnimAttackEnd -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimAttackEnd();
    }
    
    /// <summary>
    /// 애니메이션: Hit.anim (마지막 프레임)
    /// 함수명: OnAnimHitEnd
    /// </summary>
    public void OnAnimHitEnd()
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnAnimHitEnd -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimHitEnd();
    }
    
    /// <summary>
    /// 애니메이션: Death.anim (마지막 프레임)
    /// 함수명: OnAnimDeathEnd
    /// </summary>
    public void OnAnimDeathEnd()
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnAnimDeathEnd -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimDeathEnd();
    }
    
    /// <summary>
    /// 사운드 재생 (애니메이션 Event에서 호출)
    /// 함수명: OnAnimPlaySound
    /// 파라미터: String (사운드 이름)
    /// </summary>
    public void OnAnimPlaySound(string soundName)
    {
        if (logEvents)
        {
            // soundName comes from the clip's string parameter and is passed on unchanged, even if
            // empty.
            Debug.Log($"[AnimEventForwarder] OnAnimPlaySound({soundName}) -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimPlaySound(soundName);
    }
    
    /// <summary>
    /// 이펙트 재생 (애니메이션 Event에서 호출)
    /// 함수명: OnAnimPlayEffect
    /// </summary>
    public void OnAnimPlayEffect(string effectName)
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnAnimPlayEffect({effectName}) -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnAnimPlayEffect(effectName);
    }
    
    /// <summary>
    /// FX 완료 (애니메이션 Event에서 호출)
    /// 함수명: OnFXComplete
    /// </summary>
    public void OnFXComplete()
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] OnFXComplete -> {targetUnitView?.name}");
        }
        
        targetUnitView?.OnFXComplete();
    }

    /// <summary>
    /// Unit_Death.anim 의 Animation Event 에서 호출.
    /// UnitView.OnFXComplete()에 위임.
    /// targetUnitView가 바인딩되지 않은 경우 SpriteRenderer를 직접 숨김.
    /// </summary>
    public void DestroySelf()
    {
        if (logEvents)
        {
            Debug.Log($"[AnimEventForwarder] DestroySelf (-> OnFXComplete) -> {targetUnitView?.name}");
        }

        // Unity's overloaded != also treats a destroyed UnitView as missing, so in that case this
        // falls through to hiding the sprite.
        if (targetUnitView != null)
        {
            // A finished death clip is routed to the same handler as a finished effect, not to
            // OnAnimDeathEnd.
            targetUnitView.OnFXComplete();
        }
        else
        {
            // Only a SpriteRenderer on this same object is looked up, not on children. It is
            // disabled rather than destroyed, so the GameObject stays alive and active.
            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            if (sr != null) sr.enabled = false;
        }
    }
}

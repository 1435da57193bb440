/*
 * Fills one achievement row from an AchievementStatus and passes claim presses up as the
 * achievement id. The listener wired in Awake reads AchievementId only when the button is pressed,
 * so a press before Setup passes null. Setup sets the text, the progress bar and text, the reward
 * preview, the claim button, the border, the checkmark and the fade from the status's IsClaimed
 * and CanClaim flags. Any reference left unassigned is skipped. InjectRewardPopup hands a popup
 * controller on to the reward preview.
 */
using ProjectDual.Cards;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ProjectDual.UI.Common;

/// <summary>
/// 칭호 아이템 UI 컴포넌트. 프리팹의 루트에 부착됨.
/// 에셋의 "State 시스템" 구조를 참고하여 개편됨.
/// </summary>
public class AchievementItemUI : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI descText;
    [SerializeField] private TextMeshProUGUI progressText;
    [SerializeField] private Slider progressBar;
    [SerializeField] private Button claimButton;
    [SerializeField] private TextMeshProUGUI claimButtonText;
    
    [SerializeField] private GameObject goldenBorder;
    [SerializeField] private GameObject completedCheckmark;
    [SerializeField] private CanvasGroup canvasGroup;
    
    [Header("Reward Preview")]
    [SerializeField] private RewardPreviewGroup rewardPreview;
    
    public string AchievementId { get; private set; }
    public event System.Action<string> OnClaimClicked;

    private void Awake()
    {
        claimButton?.onClick.AddListener(() => OnClaimClicked?.Invoke(AchievementId));
    }

    private void OnDestroy()
    {
        claimButton?.onClick.RemoveAllListeners();
    }
    
    /// <summary>외부(AchievementWindow)에서 팝업 컨트롤러를 주입 (Start 지연 방지)</summary>
    public void InjectRewardPopup(ProjectDual.UI.Common.RewardPopupController popup)
    {
        if (rewardPreview != null)
        {
            rewardPreview.SetRewardPopup(popup);
        }
    }

    public void Setup(AchievementStatus status)
    {
        // A null status or a status with no Def leaves the row as it was, including its active
        // state and its previous AchievementId.
        if (status?.Def == null) return;
        
        gameObject.SetActive(true);
        AchievementId = status.Def.achievementId;
        AchievementDef def = status.Def;

        // 텍스트
        if (titleText != null)
            titleText.text = Loc.Has(def.titleKey) ? Loc.Get(def.titleKey) : def.achievementId;
        if (descText != null)
            descText.text = Loc.Has(def.descriptionKey) ? Loc.Get(def.descriptionKey) : "";

        // 다이내믹 progress bar 렌더링
        bool isProgressBased = def.IsProgressBased;
        if (progressBar != null)
        {
            // 진행형이고 아직 보상을 수령하지 않았을 때만 보여줌
            bool showBar = isProgressBased && !status.IsClaimed;
            progressBar.gameObject.SetActive(showBar);
            // The bar's values are written whenever the achievement is progress-based, even when a
            // claimed row hides the bar.
            if (isProgressBased)
            {
                progressBar.maxValue = def.targetValue;
                // Clamping keeps the bar from overfilling. For example, progress 12 against a
                // target of 10 shows a full bar at 10.
                progressBar.value = Mathf.Min(status.CurrentProgress, def.targetValue);
            }
        }

        if (progressText != null)
        {
            bool showText = isProgressBased && !status.IsClaimed;
            progressText.gameObject.SetActive(showText);
            if (isProgressBased)
            {
                // The same clamp keeps the label consistent with the bar. For example, progress 12
                // of 10 reads "10 / 10".
                progressText.text = $"{Mathf.Min(status.CurrentProgress, def.targetValue)} / {def.targetValue}";
            }
        }

        // 보상 설정 
        if (rewardPreview != null)
        {
            // This uses the same localized-or-id title as titleText, and it is computed even when
            // titleText is not assigned.
            var titleForPopup = Loc.Has(def.titleKey) ? Loc.Get(def.titleKey) : def.achievementId;
            rewardPreview.SetRewards(def.rewards, titleForPopup);
        }

        // Claim 하단 버튼 제어
        bool canClaim = status.CanClaim;
        bool isClaimed = status.IsClaimed;
        // If the button sits on the row's root object, deactivating it would hide the whole row.
        // In that case only interactable follows CanClaim.
        if (claimButton != null)
        {
            // 버튼이 루트 오브젝트가 아닐 때만 버튼 오브젝트를 숨김
            if (claimButton.gameObject != gameObject)
                claimButton.gameObject.SetActive(canClaim);
            
            claimButton.interactable = canClaim;
        }
        if (claimButtonText != null)
            claimButtonText.text = Loc.GetOr("achievement.claim", "Claim");

        // 상태별 Golden/Checkmark 오브젝트 제어 (State 기반)
        if (goldenBorder != null)
        {
            // The border marks rows that are claimable but not yet claimed. The checkmark below
            // marks rows already claimed.
            goldenBorder.SetActive(canClaim);
        }
        
        if (completedCheckmark != null)
        {
            completedCheckmark.SetActive(isClaimed);
        }

        // 전체 페이드 (보상 수령 완료 시 약간 흐리게)
        if (canvasGroup != null)
        {
            // Claimed rows dim to 0.6 alpha and other rows stay fully opaque.
            canvasGroup.alpha = isClaimed ? 0.6f : 1f;
        }
    }
}

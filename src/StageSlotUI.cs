/*
 * Shows one stage slot with its name, its stars, a lock overlay and a current-stage glow, and
 * raises OnClicked with the stage id. Setup stores the id that the click listener wired in Awake
 * reads at press time. The button is interactable only when the stage is unlocked.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 스테이지 슬롯 UI. 프리팹 루트에 부착.
/// 기존 bottom_SlotListFull의 구조를 참고하여 개편됨.
/// </summary>
public class StageSlotUI : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Button button;
    [SerializeField] private TextMeshProUGUI stageNameText;
    [SerializeField] private Image[] starImages = new Image[3];
    [SerializeField] private Sprite starFilledSprite;
    [SerializeField] private Sprite starEmptySprite;
    [SerializeField] private GameObject lockOverlay;
    [SerializeField] private GameObject currentGlow;

    private string _stageId;
    public event System.Action<string> OnClicked;

    private void Awake()
    {
        button?.onClick.AddListener(() => OnClicked?.Invoke(_stageId));
    }

    private void OnDestroy()
    {
        button?.onClick.RemoveAllListeners();
    }

    public void Setup(string stageId, string displayName, int stars, bool unlocked, bool isCurrent)
    {
        _stageId = stageId;
        gameObject.SetActive(true);

        if (stageNameText != null)
            stageNameText.text = displayName;

        // 3칸 별 표시 (별 개수에 따라 채움/빈 스프라이트, 잠금 시 숨김)
        for (int i = 0; i < starImages.Length; i++)
        {
            if (starImages[i] != null)
            {
                if (unlocked)
                {
                    starImages[i].gameObject.SetActive(true);
                    // With three images and stars = 2, the first two images are filled and the
                    // third is empty. Any value of stars at or above the array length fills them
                    // all, and any value of zero or below fills none.
                    starImages[i].sprite = i < stars ? starFilledSprite : starEmptySprite;
                }
                else
                {
                    starImages[i].gameObject.SetActive(false);
                }
            }
        }

        // lockOverlay = unlocked 의 반대
        if (lockOverlay != null)
            lockOverlay.SetActive(!unlocked);

        // The glow needs the stage to be unlocked, so a locked stage marked current shows no glow.
        if (currentGlow != null)
            currentGlow.SetActive(isCurrent && unlocked);

        if (button != null)
            button.interactable = unlocked;
    }
}

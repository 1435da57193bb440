/*
 * Shows five element buttons plus a back button, and raises OnEnemySelected with the element's
 * name when one of them is pressed. Listeners are attached in OnEnable and removed in OnDisable,
 * so each activation starts with one runtime listener per button. Back hides the panel and then
 * raises OnBack.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// AI 상대 속성 선택 패널.
    /// 5개 원소를 버튼으로 표시. 선택 시 OnEnemySelected 이벤트 발행.
    /// </summary>
    public class EnemySelectPanel : MonoBehaviour
    {
        [Header("Element Buttons (좌→우: Fire, Water, Nature, Dark, Light)")]
        [SerializeField] private Button fireButton;
        [SerializeField] private Button waterButton;
        [SerializeField] private Button natureButton;
        [SerializeField] private Button darkButton;
        [SerializeField] private Button lightButton;

        [Header("Navigation")]
        [SerializeField] private Button backButton;

        public event Action<string> OnEnemySelected; // 원소명
        public event Action OnBack;

        private void OnEnable()
        {
            // Each lambda fixes the element name sent for its button; these are the same names
            // that ChallengePanelController.Setup localizes.
            fireButton?.onClick.AddListener(() => { SelectEnemy("Fire"); });
            waterButton?.onClick.AddListener(() => { SelectEnemy("Water"); });
            natureButton?.onClick.AddListener(() => { SelectEnemy("Nature"); });
            darkButton?.onClick.AddListener(() => { SelectEnemy("Dark"); });
            lightButton?.onClick.AddListener(() => { SelectEnemy("Light"); });
            backButton?.onClick.AddListener(HandleBack);
        }

        private void OnDisable()
        {
            // This pairs with OnEnable; without it, each re-enable would add another copy, and one
            // click would call SelectEnemy several times. It clears every runtime listener on
            // these buttons, not only the ones added here.
            fireButton?.onClick.RemoveAllListeners();
            waterButton?.onClick.RemoveAllListeners();
            natureButton?.onClick.RemoveAllListeners();
            darkButton?.onClick.RemoveAllListeners();
            lightButton?.onClick.RemoveAllListeners();
            backButton?.onClick.RemoveAllListeners();
        }

        private void SelectEnemy(string element)
        {
            Debug.Log($"[EnemySelect] Selected: {element}");
            OnEnemySelected?.Invoke(element);
        }

        private void HandleBack()
        {
            // Hiding triggers OnDisable, so the buttons lose their listeners before the OnBack
            // subscribers run.
            gameObject.SetActive(false);
            OnBack?.Invoke();
        }
    }
}

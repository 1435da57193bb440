/*
 * Lets the player pick one of several starter decks and reports the chosen element name once. Show
 * stores a confirmation callback and activates the object, and OnEnable then clears the selection,
 * hides highlights and rewires the buttons. A slot click moves the highlight, updates the
 * description and enables confirm. Confirming locks the buttons, deactivates the panel and passes
 * the element name to the stored callback, or raises OnDeckConfirmed when none is set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ProjectDual.Audio;

namespace ProjectDual.UI.Lobby
{
    public class StarterDeckSelectionPanel : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] TMPro.TMP_Text titleLabel;
        [SerializeField] TMPro.TMP_Text descriptionLabel;
        [SerializeField] UnityEngine.UI.Button confirmButton;
        [SerializeField] TMPro.TMP_Text confirmButtonText;

        [Header("Deck Buttons (5개, StarterDeckConfig 순서)")]
        [SerializeField] UnityEngine.UI.Button[] deckButtons = new UnityEngine.UI.Button[5];

        [Header("Highlight Objects (선택 시 활성화되는 테두리/글로우)")]
        [SerializeField] UnityEngine.GameObject[] highlights = new UnityEngine.GameObject[5];

        [Header("Element Names (코드에서 사용, Config 순서와 동일)")]
        [SerializeField]
        private string[] elementNames =
        {
            "Fire",     // Index 0
            "Water",    // Index 1
            "Nature",   // Index 2
            "Light",    // Index 3
            "Dark"      // Index 4
        };

        /// <summary>
        /// -1 means no slot is picked; OnEnable resets it, so a reopened panel never carries over
        /// the last choice.
        /// </summary>
        private int _selectedIndex = -1;
        public event Action<string> OnDeckConfirmed;

        private Action<string> _confirmCallback;

        public void Show(Action<string> onConfirmed)
        {
            // Stored before SetActive so it is in place when OnEnable runs; OnEnable leaves it
            // alone, while OnDisable clears it.
            _confirmCallback = onConfirmed;
            gameObject.SetActive(true);
            Debug.Log($"[StarterSelect] Show() called, callback={onConfirmed != null}");
        }

        void OnEnable()
        {
            // 상태 초기화
            _selectedIndex = -1;

            // 모든 하이라이트 비활성화
            for (int i = 0; i < highlights.Length; i++)
            {
                if (highlights[i] != null)
                    highlights[i].SetActive(false);
            }

            // 확인 버튼 비활성화
            SetConfirmState(false);

            // 설명 텍스트 초기화
            if (descriptionLabel != null)
                descriptionLabel.text = Loc.Get("starter.select_prompt");

            // 버튼 리스너 등록 (중복 방지: 먼저 제거 후 등록)
            for (int i = 0; i < deckButtons.Length; i++)
            {
                if (deckButtons[i] == null) continue;
                // Without this copy every lambda would share the loop variable and see its final
                // value, e.g. 5 for five buttons, which OnSlotClicked rejects.
                int index = i; // 클로저 캡처
                // Removing first keeps repeated enables from stacking extra OnSlotClicked handlers
                // on the same button.
                deckButtons[i].onClick.RemoveAllListeners();
                deckButtons[i].onClick.AddListener(() => OnSlotClicked(index));
                deckButtons[i].interactable = true;
            }

            // 확인 버튼 리스너
            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveAllListeners();
                confirmButton.onClick.AddListener(OnConfirmClicked);
            }
        }

        void OnDisable()
        {
            // 리스너 정리
            for (int i = 0; i < deckButtons.Length; i++)
            {
                if (deckButtons[i] != null)
                    deckButtons[i].onClick.RemoveAllListeners();
            }
            if (confirmButton != null)
                confirmButton.onClick.RemoveAllListeners();

            // Reopening with SetActive alone, without Show, therefore routes confirmation to the
            // OnDeckConfirmed event.
            _confirmCallback = null;
        }

        void OnSlotClicked(int index)
        {
            // Bounded by deckButtons only, so highlights and elementNames are checked separately
            // below in case they are shorter.
            if (index < 0 || index >= deckButtons.Length) return;

            // 이전 선택 하이라이트 끄기
            if (_selectedIndex >= 0 && _selectedIndex < highlights.Length && highlights[_selectedIndex] != null)
                highlights[_selectedIndex].SetActive(false);

            // 새 선택 하이라이트 켜기
            _selectedIndex = index;
            if (index < highlights.Length && highlights[index] != null)
                highlights[index].SetActive(true);

            AudioManager.Play(SFXType.ButtonClick);

            // 설명 갱신
            if (descriptionLabel != null)
            {
                // Maps the stored name to a localized theme label; index 2 gives "Nature" and then
                // the starter.theme.nature entry.
                string elementName = GetElementDisplayName(GetElementName(index));
                descriptionLabel.text = Loc.Format("starter.desc", elementName);
            }

            // 확인 버튼 활성화
            SetConfirmState(true);

            Debug.Log($"[StarterSelect] Selected: [{index}] {GetElementName(index)}");
        }

        void OnConfirmClicked()
        {
            // Covers a confirm before any slot was picked, while _selectedIndex is still -1.
            if (_selectedIndex < 0) return;

            string selectedElement = GetElementName(_selectedIndex);
            Debug.Log($"[StarterSelect] Confirmed: {selectedElement}");

            AudioManager.Play(SFXType.MatchStart);

            // UI 잠금 (더블클릭 방지)
            LockAllButtons();
            // This text lasts only until the next OnEnable, whose SetConfirmState(false) restores
            // the prompt.
            if (confirmButtonText != null)
                confirmButtonText.text = Loc.Get("starter.granting");

            // 콜백 방식으로 호출
            var callback = _confirmCallback;
            // The callback was copied to a local first because deactivating runs OnDisable, which
            // nulls _confirmCallback; reading the field after this line would find null.
            gameObject.SetActive(false);

            // Only one path runs: when Show supplied a callback, OnDeckConfirmed is not raised.
            if (callback != null)
            {
                Debug.Log($"[StarterSelect] Invoking callback for: {selectedElement}");
                callback(selectedElement);
            }
            else
            {
                // 콜백 없으면 이벤트 방식으로 폴백
                Debug.Log($"[StarterSelect] Invoking event for: {selectedElement}");
                OnDeckConfirmed?.Invoke(selectedElement);
            }
        }

        /// <summary>
        /// Buttons stay non-interactable after close; the OnEnable that follows re-enables the deck
        /// buttons, and SetConfirmState(false) keeps the confirm button off until a slot is
        /// picked.
        /// </summary>
        void LockAllButtons()
        {
            for (int i = 0; i < deckButtons.Length; i++)
            {
                if (deckButtons[i] != null)
                    deckButtons[i].interactable = false;
            }
            if (confirmButton != null)
                confirmButton.interactable = false;
        }

        string GetElementName(int index)
        {
            if (index >= 0 && index < elementNames.Length)
                return elementNames[index];
            return "";
        }

        void SetConfirmState(bool ready)
        {
            if (confirmButton != null)
                confirmButton.interactable = ready;
            // When not ready, the confirm button shows the select prompt in place of the confirm
            // label.
            if (confirmButtonText != null)
                confirmButtonText.text = ready ? Loc.Get("starter.confirm") : Loc.Get("starter.select_prompt");
        }

        static string GetElementDisplayName(string element)
        {
            // Names without a case fall through unchanged, so an inspector entry such as "Wind" is
            // displayed as its raw string.
            return element switch
            {
                "Fire" => Loc.Get("starter.theme.fire"),
                "Dark" => Loc.Get("starter.theme.dark"),
                "Water" => Loc.Get("starter.theme.water"),
                "Nature" => Loc.Get("starter.theme.nature"),
                "Light" => Loc.Get("starter.theme.light"),
                _ => element,
            };
        }
    }
}

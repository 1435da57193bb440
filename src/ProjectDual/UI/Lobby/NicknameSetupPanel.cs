/*
 * Lets a player choose a nickname, checking it locally and against a server callable before
 * registering it. Each edit is trimmed and run through ValidateLocal, and valid text starts a
 * debounced checkNickname call. The call's result is kept only if the input still matches, and is
 * cached in _lastCheckedName and _isAvailable. The confirm button changes only through
 * UpdateConfirmButton, which also blocks it while a check or save is in flight. Confirm validates
 * again, calls registerNickname, updates the local profile on success, hides the panel and raises
 * OnNicknameConfirmed. Awake hides the object, so Show must be called to open it, and Show resets
 * all state.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Functions;
using ProjectDual.Backend;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 닉네임 설정 패널 — CF 경유 중복 체크 + 등록.
    /// profiles 읽기/쓰기는 CF(Admin SDK)로만 처리.
    /// </summary>
    public class NicknameSetupPanel : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TMPro.TMP_Text titleText;
        [SerializeField] private TMPro.TMP_InputField nicknameInput;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button randomButton;

        [Header("Optional Feedback")]
        [SerializeField] private TMPro.TMP_Text validationText;
        [SerializeField] private TMPro.TMP_Text charCountText;

        [Header("Settings")]
        [SerializeField] private int minLength = 2;
        [SerializeField] private int maxLength = 12;
        /// <summary>
        /// In seconds; DebouncedCheckAsync converts it to milliseconds, so 0.5 gives a 500 ms wait
        /// after the last keystroke.
        /// </summary>
        [SerializeField] private float checkDebounceTime = 0.5f;

        public event Action<string> OnNicknameConfirmed;

        /// <summary>
        /// Accepts only Hangul syllables, ASCII letters and digits, so any space or symbol inside
        /// the name fails.
        /// </summary>
        private static readonly Regex ValidPattern = new Regex(@"^[가-힣a-zA-Z0-9]+$");

        /// <summary>
        /// Set when a registration starts and cleared only on failure; after success it stays true
        /// until the next Show.
        /// </summary>
        private bool _isSaving = false;
        /// <summary>
        /// True while a checkNickname call is awaited; OnConfirmClicked ignores clicks and
        /// UpdateConfirmButton keeps the button off during that time.
        /// </summary>
        private bool _isChecking = false;
        /// <summary>
        /// Paired with _lastCheckedName: together they record that this exact trimmed name was
        /// reported available.
        /// </summary>
        private bool _isAvailable = false;
        private string _lastCheckedName = "";
        /// <summary>
        /// Replaced on every new check, so cancelling it aborts only the newest pending check.
        /// </summary>
        private CancellationTokenSource _debounceCts;
        private FirebaseFunctions _functions;

        /// <summary>
        /// Re-reads and re-splits the localized list on every access, including both accesses in
        /// one index expression.
        /// </summary>
        private string[] Adjectives => Loc.Get("nick.adjectives").Split(',');
        private string[] Nouns => Loc.Get("nick.nouns").Split(',');

        private void Awake()
        {
            // Callables are resolved in this fixed region, so the server functions must be
            // deployed there.
            _functions = FirebaseFunctions.GetInstance("asia-northeast3");

            if (nicknameInput != null)
            {
                // Caps raw typing at maxLength; ValidateLocal checks the trimmed length against
                // the same bound.
                nicknameInput.characterLimit = maxLength;
                nicknameInput.onValueChanged.AddListener(OnInputChanged);
            }
            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmClicked);
            if (randomButton != null)
                randomButton.onClick.AddListener(OnRandomClicked);

            // The panel starts hidden; it appears only when Show is called.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Stops a pending delayed check; its Task.Delay then throws
            // OperationCanceledException, which DebouncedCheckAsync swallows.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            if (nicknameInput != null) nicknameInput.onValueChanged.RemoveListener(OnInputChanged);
            if (confirmButton != null) confirmButton.onClick.RemoveListener(OnConfirmClicked);
            if (randomButton != null) randomButton.onClick.RemoveListener(OnRandomClicked);
        }

        public void Show()
        {
            // Clears flags left by an earlier session, including _isSaving, which stays set after
            // a successful registration.
            _isSaving = false;
            _isChecking = false;
            _isAvailable = false;
            _lastCheckedName = "";

            if (titleText != null)
                titleText.text = Loc.Get("nick.title");
            if (confirmButton != null)
            {
                var label = confirmButton.GetComponentInChildren<TMPro.TMP_Text>();
                if (label != null) label.text = Loc.Get("nick.confirm_btn");
            }
            if (randomButton != null)
            {
                var label = randomButton.GetComponentInChildren<TMPro.TMP_Text>();
                if (label != null) label.text = Loc.Get("nick.random_btn");
            }
            if (nicknameInput != null)
            {
                nicknameInput.text = "";
                nicknameInput.interactable = true;
                if (nicknameInput.placeholder is TMPro.TMP_Text placeholder)
                    placeholder.text = Loc.Get("nick.placeholder");
            }

            SetValidation("", ValidationState.Neutral);
            UpdateCharCount(0);
            // Starts disabled, because nothing has been checked yet.
            UpdateConfirmButton(false);
            gameObject.SetActive(true);

            if (nicknameInput != null)
                nicknameInput.ActivateInputField();

            Debug.Log("[NicknameSetupPanel] Show");
        }

        public void Hide()
        {
            // Stops an in-flight check from updating the hidden panel's text and button.
            _debounceCts?.Cancel();
            gameObject.SetActive(false);
        }

        // ============================================================
        // Input Validation
        // ============================================================

        private void OnInputChanged(string text)
        {
            // Trimming means leading and trailing spaces neither count toward the length nor get
            // sent to the server.
            string trimmed = text.Trim();
            int len = trimmed.Length;

            UpdateCharCount(len);

            var (isValidLocal, localError) = ValidateLocal(trimmed);

            if (!isValidLocal)
            {
                // Cancels any pending check so a late "available" result cannot re-enable confirm
                // for text that now fails locally.
                _debounceCts?.Cancel();
                _isAvailable = false;
                SetValidation(localError, ValidationState.Error);
                UpdateConfirmButton(false);
                return;
            }

            // Skips a server round trip when the trimmed text equals the last name confirmed
            // available, for example "abc" then "abc " after it passed.
            if (trimmed == _lastCheckedName && _isAvailable)
            {
                SetValidation(Loc.Get("nick.available"), ValidationState.Success);
                UpdateConfirmButton(true);
                return;
            }

            // Confirm stays off until the new name's check returns.
            _isAvailable = false;
            UpdateConfirmButton(false);
            SetValidation(Loc.Get("nick.checking"), ValidationState.Checking);
            DebouncedCheckNickname(trimmed);
        }

        private void DebouncedCheckNickname(string nickname)
        {
            _debounceCts?.Cancel();
            _debounceCts = new CancellationTokenSource();
            var ct = _debounceCts.Token;
            // Fire-and-forget: DebouncedCheckAsync catches its own exceptions, so the discarded
            // task never surfaces an error.
            _ = DebouncedCheckAsync(nickname, ct);
        }

        private async Task DebouncedCheckAsync(string nickname, CancellationToken ct)
        {
            try
            {
                // If a newer keystroke cancels the token during this wait, Task.Delay throws
                // OperationCanceledException and no server call is made.
                await Task.Delay((int)(checkDebounceTime * 1000), ct);
                if (ct.IsCancellationRequested) return;

                // Set only after the debounce, so typing alone never blocks the confirm button.
                _isChecking = true;

                // CF 경유 중복 체크
                var functions = _functions.GetHttpsCallable("checkNickname");
                var data = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "nickname", nickname }
                };
                var result = await functions.CallAsync(data);

                // A cancellation after the call began drops its result; the finally block still
                // clears _isChecking.
                if (ct.IsCancellationRequested) return;

                Debug.Log($"[NicknameSetupPanel] checkNickname result type: {result.Data?.GetType().Name}, value: {result.Data}");
                // Null means the response shape was not recognized; the name is then left
                // unavailable and confirm stays disabled.
                var resultData = ParseCFResult(result.Data);
                if (resultData == null)
                {
                    SetValidation(Loc.Get("nick.server_error"), ValidationState.Error);
                    return;
                }
                // A missing "available" key counts as unavailable.
                bool available = resultData.ContainsKey("available") && Convert.ToBoolean(resultData["available"]);
                string cfError = resultData.ContainsKey("error") ? resultData["error"]?.ToString() : null;

                // 체크 도중 입력이 바뀌었으면 결과 무시
                string currentInput = nicknameInput != null ? nicknameInput.text.Trim() : "";
                // Drops a result for text the player has since changed; this path leaves the
                // cached name and availability untouched.
                if (currentInput != nickname) return;

                _lastCheckedName = nickname;
                _isAvailable = available;
                // Cleared before UpdateConfirmButton(true) runs, because that method keeps the
                // button off while a check is in flight.
                _isChecking = false;

                if (available)
                {
                    SetValidation(Loc.Get("nick.available"), ValidationState.Success);
                    UpdateConfirmButton(true);
                }
                else
                {
                    // A server-supplied error message takes priority over the generic unavailable
                    // text.
                    SetValidation(cfError ?? Loc.Get("nick.unavailable"), ValidationState.Error);
                    UpdateConfirmButton(false);
                }
            }
            catch (OperationCanceledException)
            {
                // 정상: 사용자가 계속 입력 중
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation, such as a network error, lands here.
                Debug.LogWarning($"[NicknameSetupPanel] Check failed: {ex.Message}");
                // 네트워크 실패 시 confirm 버튼은 유지
                string currentInput = nicknameInput != null ? nicknameInput.text.Trim() : "";
                // When the input still matches, the name is treated as available without a server
                // answer, so registerNickname's own result decides the outcome.
                if (currentInput == nickname)
                {
                    SetValidation(Loc.Get("nick.available_offline"), ValidationState.Success);
                    _isAvailable = true;
                    _lastCheckedName = nickname;
                    _isChecking = false;
                    UpdateConfirmButton(true);
                }
            }
            finally
            {
                // Runs on every exit path, including cancellation and stale results, so
                // _isChecking cannot stay set and lock the confirm button.
                _isChecking = false;
            }
        }

        // ============================================================
        // Confirm — CF registerNickname
        // ============================================================

        private async void OnConfirmClicked()
        {
            // Blocks double submission and confirming while availability is still being checked.
            if (_isSaving || _isChecking) return;

            // Re-reads the field instead of trusting _lastCheckedName, so the submitted value is
            // whatever is shown now.
            string nickname = nicknameInput != null ? nicknameInput.text.Trim() : "";
            var (isValid, error) = ValidateLocal(nickname);
            if (!isValid)
            {
                SetValidation(error, ValidationState.Error);
                return;
            }

            // Set before UpdateConfirmButton so the button turns off for the whole registration.
            _isSaving = true;
            UpdateConfirmButton(false);
            SetValidation(Loc.Get("nick.registering"), ValidationState.Checking);

            try
            {
                // The payload sends isChange as false, marking this as a first-time registration.
                var functions = _functions.GetHttpsCallable("registerNickname");
                var data = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "nickname", nickname },
                    { "isChange", false }
                };
                var result = await functions.CallAsync(data);

                // CF 응답 파싱 (Dictionary or JSON 모두 대응)
                var resultData = ParseCFResult(result.Data);
                // On an unrecognized response the button is re-enabled, so the same name can be
                // retried directly.
                if (resultData == null)
                {
                    SetValidation(Loc.Get("nick.server_response_error"), ValidationState.Error);
                    _isSaving = false;
                    UpdateConfirmButton(true);
                    return;
                }

                bool success = resultData.ContainsKey("success") && Convert.ToBoolean(resultData["success"]);
                string errMsg = resultData.ContainsKey("error") ? resultData["error"]?.ToString() : null;

                // A missing "success" key counts as failure.
                if (!success)
                {
                    SetValidation(errMsg ?? Loc.Get("nick.register_failed"), ValidationState.Error);
                    _isSaving = false;
                    _isAvailable = false;
                    // Clearing the cached name makes the next edit run a fresh server check, even
                    // for the same text.
                    _lastCheckedName = "";
                    UpdateConfirmButton(true);
                    return;
                }

                // 로컬 Profile 업데이트
                var mgr = UserDataManager.Instance;
                // Only the in-memory profile is updated here; a missing manager or profile simply
                // skips this step.
                if (mgr?.Profile != null)
                {
                    mgr.Profile.DisplayName = nickname;
                }

                Debug.Log($"[NicknameSetupPanel] ✅ Nickname registered via CF: {nickname}");

                // Hide runs before the event, so listeners see the panel already closed and any
                // pending check cancelled.
                Hide();
                OnNicknameConfirmed?.Invoke(nickname);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[NicknameSetupPanel] Register error: {ex.Message}");
                SetValidation(Loc.Get("nick.generic_error"), ValidationState.Error);
                _isSaving = false;
                UpdateConfirmButton(true);
            }
        }

        // ============================================================
        // Random Nickname
        // ============================================================

        private void OnRandomClicked()
        {
            // Setting the field's text raises onValueChanged, so the generated name goes through
            // OnInputChanged, including the debounced server check.
            string generated = GenerateRandomNickname();
            if (nicknameInput != null)
                nicknameInput.text = generated;
        }

        // ============================================================
        // CF Result Parsing
        // ============================================================

        /// <summary>
        /// CF callable 반환값을 Dictionary로 파싱.
        /// Firebase SDK는 Dictionary, List, string, number 등 다양한 타입을 반환할 수 있음.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> ParseCFResult(object data)
        {
            // A null result returns null, which callers show as a server error.
            if (data == null) return null;

            // 직접 Dictionary인 경우 (가장 일반적)
            if (data is System.Collections.Generic.Dictionary<string, object> dict)
                return dict;

            // IDictionary 계열 (Mono 에뮬레이터에서 다른 타입 반환 가능)
            if (data is System.Collections.IDictionary idict)
            {
                // Copies non-generic dictionaries into string keys; if two keys have the same
                // ToString text, the later entry wins.
                var result = new System.Collections.Generic.Dictionary<string, object>();
                foreach (System.Collections.DictionaryEntry entry in idict)
                    result[entry.Key.ToString()] = entry.Value;
                return result;
            }

            // string으로 JSON 반환된 경우 — JsonUtility
            if (data is string jsonStr && jsonStr.StartsWith("{"))
            {
                // A parse exception is swallowed and falls through to the warning and the null
                // return.
                try
                {
                    return JsonUtility.FromJson<System.Collections.Generic.Dictionary<string, object>>(jsonStr);
                }
                catch { }
            }

            Debug.LogWarning($"[NicknameSetupPanel] Unexpected CF result type: {data.GetType().FullName}, value: {data}");
            return null;
        }

        // ============================================================
        // Local Validation
        // ============================================================

        private (bool isValid, string errorMessage) ValidateLocal(string name)
        {
            // Empty input fails with an empty message, so the validation text stays blank rather
            // than showing an error.
            if (string.IsNullOrEmpty(name))
                return (false, "");

            // Length is checked before characters; with the defaults, "a" reports too short and a
            // 13-character name reports too long.
            if (name.Length < minLength)
                return (false, Loc.Format("nick.too_short", minLength));

            if (name.Length > maxLength)
                return (false, Loc.Format("nick.too_long", maxLength));

            if (!ValidPattern.IsMatch(name))
                return (false, Loc.Get("nick.invalid_chars"));

            if (string.IsNullOrWhiteSpace(name))
                return (false, Loc.Get("nick.only_spaces"));

            return (true, "");
        }

        private string GenerateRandomNickname()
        {
            // Random.Range with ints excludes the upper bound, so every index is valid.
            string adj = Adjectives[UnityEngine.Random.Range(0, Adjectives.Length)];
            string noun = Nouns[UnityEngine.Random.Range(0, Nouns.Length)];
            // Yields 0 to 99, adding one or two digits.
            string num = UnityEngine.Random.Range(0, 100).ToString();

            string result = adj + noun + num;

            // Drops the number first; for example, a 6-letter adjective, a 6-letter noun and "42"
            // give 14 characters, which is over 12, so the result becomes the 12-character word
            // pair.
            if (result.Length > maxLength)
                result = adj + noun;

            // If the word pair alone is still too long, it is cut to maxLength characters.
            if (result.Length > maxLength)
                result = result.Substring(0, maxLength);

            return result;
        }

        private void SetValidation(string message, ValidationState state)
        {
            // The field is optional; without it, feedback is simply not shown.
            if (validationText == null) return;

            validationText.text = message;
            // Success is green, Error red, Checking yellow, and Neutral or any other state grey.
            validationText.color = state switch
            {
                ValidationState.Success => new Color(0.2f, 0.8f, 0.2f),
                ValidationState.Error => new Color(0.8f, 0.3f, 0.3f),
                ValidationState.Checking => new Color(0.8f, 0.8f, 0.3f),
                _ => new Color(0.6f, 0.6f, 0.6f)
            };
        }

        private void UpdateCharCount(int count)
        {
            // Shows the trimmed length against the cap, for example "5 / 12".
            if (charCountText != null)
                charCountText.text = $"{count} / {maxLength}";
        }

        private void UpdateConfirmButton(bool interactable)
        {
            if (confirmButton == null) return;
            // Callers can request an enabled button, but an in-flight check or save always
            // overrides that request.
            bool canConfirm = interactable && !_isSaving && !_isChecking;
            if (confirmButton.interactable == canConfirm)
            {
                confirmButton.interactable = !canConfirm;
            }
            confirmButton.interactable = canConfirm;
        }

        /// <summary>
        /// Selects the feedback colour in SetValidation; Neutral uses the switch's default grey
        /// arm.
        /// </summary>
        private enum ValidationState
        {
            Neutral,
            Success,
            Error,
            Checking
        }
    }
}

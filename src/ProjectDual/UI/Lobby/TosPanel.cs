/*
 * Shows a consent panel with two required agreement toggles, a select-all toggle and a confirm
 * button, and raises OnTosAccepted once both required agreements are checked and the user
 * confirms. Awake wires the UI listeners and starts the panel hidden. Show resets every toggle,
 * loads the combined legal text into the scroll view, scrolls it to the top and refreshes the
 * button before activating the panel. The toggle handlers keep the select-all toggle and the two
 * required toggles in step, using the shared _isUpdatingToggles flag so that values set from code
 * do not re-enter the handlers.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectDual.UI.Lobby
{
    /// <summary>
    /// 약관/개인정보 동의 패널.
    /// 토글 + 동의 버튼 배치. Hide()로 해제.
    ///
    /// [구조]
    /// 1. ScrollContent — TMP_Text (약관 + 개인정보 텍스트)
    /// 2. Toggles — 필수 약관, 필수 개인정보, 전체 동의
    /// 3. ConfirmButton
    ///
    /// Awake에서 리스너 등록.
    /// </summary>
    public class TosPanel : MonoBehaviour
    {
        // ── Inspector: Toggles ──

        [Header("Toggles")]
        [SerializeField] private Toggle tosToggle;          // 필수 약관
        [SerializeField] private Toggle privacyToggle;      // 필수 개인정보
        /// <summary>
        /// Not counted by IsAllRequired; it only mirrors whether both required toggles are on, and
        /// it sets both of them when the user changes it.
        /// </summary>
        [SerializeField] private Toggle allToggle;          // 전체 동의

        // ── Inspector: Buttons ──

        [Header("Buttons")]
        [SerializeField] private Button confirmButton;      // 동의하고 시작

        // ── Inspector: Scroll Content ──

        [Header("Scroll View Content")]
        [SerializeField] private TMP_Text scrollContentText;    // ScrollContent 내부 Text
        /// <summary>
        /// Used only by Show, which sets its vertical normalized position to 1 (the top) so each
        /// opening starts at the beginning of the text.
        /// </summary>
        [SerializeField] private ScrollRect scrollRect;          // ScrollView (맨 위로 리셋용)

        // ── Inspector: Optional ──

        [Header("Optional")]
        [SerializeField] private TMP_Text titleText;             // 배너 타이틀 (선택)

        // ── State ──

        private bool _isUpdatingToggles; // 전체 토글 ↔ 개별 토글 순환 방지

        // ── Events ──

        public event Action OnTosAccepted;

        // ── Constants ──

        private const string SEPARATOR = "\n\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n";

        // ── Text ──

        private const string TOS_TEXT =
            "<b><size=120%>서비스 이용약관</size></b>\n" +
            "<i>시행일: 2026년 3월 1일 | 버전 1.0</i>\n\n" +

            "<b>제1조 (목적)</b>\n" +
            "본 약관은 ProjectDual(이하 \"서비스\")의 이용과 관련하여 " +
            "서비스 제공자(이하 \"운영자\")와 이용자(이하 \"회원\") 간의 권리, " +
            "의무 및 책임 사항을 규정함을 목적으로 합니다.\n\n" +

            "<b>제2조 (용어의 정의)</b>\n" +
            "① \"서비스\"란 운영자가 제공하는 ProjectDual 모바일 카드 게임 및 이에 " +
            "부수하는 모든 서비스를 말합니다.\n" +
            "② \"회원\"이란 본 약관에 동의하고 서비스에 가입한 자를 말합니다.\n" +
            "③ \"계정\"이란 회원의 식별 및 서비스 이용을 위해 회원이 설정한 닉네임과 " +
            "인증 정보의 조합을 말합니다.\n" +
            "④ \"게임 재화\"란 서비스 내에서 사용되는 골드, 젬, 더스트 등 가상 화폐를 말합니다.\n" +
            "⑤ \"콘텐츠\"란 카드, 덱, 프로필 아이콘, 카드백 등 서비스 내 디지털 아이템을 말합니다.\n\n" +

            "<b>제3조 (약관의 효력 및 변경)</b>\n" +
            "① 본 약관은 서비스 화면에 게시하거나 기타 방법으로 회원에게 공지함으로써 " +
            "효력이 발생합니다.\n" +
            "② 운영자는 합리적인 사유가 있을 경우 약관을 변경할 수 있으며, " +
            "변경된 약관은 적용일자 7일 전부터 공지합니다.\n" +
            "③ 회원이 변경된 약관에 동의하지 않는 경우 서비스 이용을 중단하고 " +
            "탈퇴할 수 있습니다.\n\n" +

            "<b>제4조 (서비스 가입)</b>\n" +
            "① 서비스 가입은 이용 희망자가 본 약관에 동의하고, 운영자가 정한 절차를 " +
            "완료함으로써 성립됩니다.\n" +
            "② 회원은 만 14세 이상이어야 하며, 만 14세 미만인 경우 법정 대리인의 " +
            "동의가 필요합니다.\n" +
            "③ 다음 각 호에 해당하는 경우 가입을 거부하거나 사후에 취소할 수 있습니다.\n" +
            "  - 타인의 정보를 도용한 경우\n" +
            "  - 허위 정보를 기재한 경우\n" +
            "  - 이전에 이용 자격을 상실한 경우\n\n" +

            "<b>제5조 (계정 관리)</b>\n" +
            "① 회원은 자신의 계정을 직접 관리할 책임이 있습니다.\n" +
            "② 닉네임은 2~12자의 한글, 영문, 숫자 조합으로 설정하며, " +
            "다음 내용을 포함할 수 없습니다.\n" +
            "  - 욕설, 비속어 또는 타인을 모욕하는 표현\n" +
            "  - 운영자 또는 관계자를 사칭하는 표현\n" +
            "  - 사회 통념상 부적절한 표현\n" +
            "③ 닉네임 변경은 최초 설정 후 7일에 1회 가능합니다.\n" +
            "④ 계정의 양도, 판매, 대여는 금지됩니다.\n\n" +

            "<b>제6조 (게임 재화 및 콘텐츠)</b>\n" +
            "① 게임 재화와 콘텐츠는 서비스 내에서만 사용할 수 있으며, " +
            "현금으로 환전할 수 없습니다.\n" +
            "② 유료 결제를 통해 획득한 재화는 관련 법령에 따라 청약 철회가 가능합니다.\n" +
            "③ 무료로 지급된 재화(이벤트 보상, 게임 보상 등)는 청약 철회 대상이 " +
            "아닙니다.\n" +
            "④ 서비스 종료 시 미사용 유료 재화에 대해서는 관련 법령에 따라 보상합니다.\n\n" +

            "<b>제7조 (서비스 이용)</b>\n" +
            "① 서비스는 연중무휴 24시간 제공을 원칙으로 하되, 운영상 필요한 경우 " +
            "일시적으로 중단될 수 있습니다.\n" +
            "② 정기 점검 시간은 사전에 공지하며, 긴급 점검의 경우 사후에 공지할 수 " +
            "있습니다.\n" +
            "③ 매칭, 대전 등 네트워크 기능은 인터넷 연결 상태에 따라 원활하지 않을 수 " +
            "있습니다.\n\n" +

            "<b>제8조 (회원의 의무)</b>\n" +
            "회원은 다음 각 호의 행위를 해서는 안 됩니다.\n" +
            "① 비정상적인 방법으로 게임을 이용하는 행위 (핵, 매크로, 버그 악용 등)\n" +
            "② 다른 회원의 정상적인 게임 이용을 방해하는 행위\n" +
            "③ 의도적으로 게임을 이탈(탈주)하여 상대방에게 피해를 주는 행위\n" +
            "④ 서비스의 안정적 운영을 방해하는 행위\n" +
            "⑤ 기타 관련 법령 및 본 약관에 위반되는 행위\n\n" +

            "<b>제9조 (이용 제한)</b>\n" +
            "① 운영자는 제8조를 위반한 회원에 대해 경고, 일시 정지, 영구 정지 등의 " +
            "조치를 취할 수 있습니다.\n" +
            "② 이용 제한 조치에 대해 이의가 있는 경우 운영자에게 이의를 제기할 수 " +
            "있습니다.\n\n" +

            "<b>제10조 (지적재산권)</b>\n" +
            "① 서비스에 포함된 모든 콘텐츠에 대한 저작권은 운영자 또는 원저작권자에게 " +
            "있습니다.\n" +
            "② 게임 내 캐릭터 스프라이트는 오픈소스 라이선스(CC-BY 4.0)에 따라 " +
            "사용됩니다.\n" +
            "③ 회원은 서비스 콘텐츠를 운영자의 사전 동의 없이 상업적으로 이용할 수 없습니다.\n\n" +

            "<b>제11조 (면책)</b>\n" +
            "① 운영자는 천재지변, 전쟁 등 불가항력으로 인한 서비스 중단에 대해 책임지지 " +
            "않습니다.\n" +
            "② 회원의 귀책 사유로 인한 서비스 이용 장애에 대해 책임지지 않습니다.\n" +
            "③ 회원 간 또는 회원과 제3자 간의 분쟁에 개입하지 않으며, 이에 대한 책임을 " +
            "지지 않습니다.\n\n" +

            "<b>제12조 (서비스 종료)</b>\n" +
            "① 운영자는 경영상 판단에 따라 서비스를 종료할 수 있으며, 종료 30일 전에 " +
            "공지합니다.\n" +
            "② 서비스 종료 시 미사용 유료 재화에 대해서는 관련 법령에 따라 환불 절차를 " +
            "진행합니다.\n\n" +

            "<b>제13조 (분쟁 해결)</b>\n" +
            "① 본 약관에 관한 분쟁은 대한민국 법률에 따릅니다.\n" +
            "② 서비스 관련 분쟁은 운영자의 소재지를 관할하는 법원을 전속 관할 법원으로 " +
            "합니다.";

        /// <summary>
        /// Joined after TOS_TEXT by GetTosFullText; the angle-bracket tags are TextMeshPro
        /// rich-text markup that the scroll text component renders as bold, italic and size
        /// changes.
        /// </summary>
        private const string PRIVACY_TEXT =
            "<b><size=120%>개인정보 처리방침</size></b>\n" +
            "<i>시행일: 2026년 3월 1일 | 버전 1.0</i>\n\n" +

            "<b>제1조 (수집하는 개인정보)</b>\n" +
            "운영자는 서비스 제공을 위해 다음의 개인정보를 수집합니다.\n\n" +
            "① <b>필수 수집 항목</b>\n" +
            "  - 인증 정보: Firebase 익명 인증 UID\n" +
            "  - 게임 정보: 닉네임, 게임 전적, 레이팅, 보유 카드/재화\n\n" +
            "② <b>자동 수집 항목</b>\n" +
            "  - 기기 정보: 기기 모델명, OS 버전\n" +
            "  - 접속 정보: 접속 일시, 접속 IP\n" +
            "  - 게임 로그: 매치 기록, 카드 사용 이력\n\n" +
            "③ <b>선택 수집 항목</b>\n" +
            "  - 소셜 로그인 시: 이메일, 프로필 이미지 (Google/Apple 로그인 연동 시)\n\n" +

            "<b>제2조 (개인정보의 이용 목적)</b>\n" +
            "수집된 개인정보는 다음의 목적으로만 이용됩니다.\n" +
            "① 서비스 제공 및 계정 관리\n" +
            "② 매칭 시스템 운영 (Elo 레이팅 기반)\n" +
            "③ 리더보드 및 랭킹 서비스 제공\n" +
            "④ 서비스 개선 및 통계 분석\n" +
            "⑤ 부정 이용 방지 및 제재\n" +
            "⑥ 공지사항 및 이벤트 안내 (마케팅 동의 시)\n\n" +

            "<b>제3조 (개인정보의 보유 및 파기)</b>\n" +
            "① 회원 탈퇴 시 개인정보는 즉시 파기합니다.\n" +
            "  단, 부정 이용 방지를 위해 다음 정보는 탈퇴 후 30일간 보관합니다.\n" +
            "  - 인증 UID, 닉네임, 제재 이력\n" +
            "② 관련 법령에 의한 보존 의무가 있는 경우 해당 기간 동안 보관합니다.\n" +
            "  - 계약 또는 청약 철회 기록: 5년\n" +
            "  - 소비자 불만 처리 기록: 3년\n\n" +

            "<b>제4조 (개인정보의 제3자 제공)</b>\n" +
            "운영자는 원칙적으로 회원의 개인정보를 제3자에게 제공하지 않습니다.\n" +
            "단, 다음의 경우에는 예외로 합니다.\n" +
            "① 회원이 사전에 동의한 경우\n" +
            "② 법령에 의해 요구되는 경우\n" +
            "③ 서비스 제공에 필요한 최소한의 범위에서 위탁하는 경우\n\n" +

            "<b>제5조 (개인정보 처리 위탁)</b>\n" +
            "운영자는 서비스 제공을 위해 다음과 같이 개인정보 처리를 위탁합니다.\n" +
            "  - Google (Firebase): 인증, 데이터 저장, 호스팅 | 계정 삭제 시 파기\n" +
            "  - Photon Engine: 실시간 매칭/대전 서버 | 세션 종료 시 파기\n\n" +

            "<b>제6조 (공개 정보)</b>\n" +
            "다음 정보는 리더보드 및 외부 API를 통해 공개될 수 있습니다.\n" +
            "  - 닉네임, 레이팅, 랭크, 전적(승/패), 프로필 아이콘\n" +
            "골드, 젬, 더스트, 이메일 등 민감 정보는 공개되지 않습니다.\n\n" +

            "<b>제7조 (회원의 권리)</b>\n" +
            "① 회원은 언제든지 자신의 개인정보를 조회·수정할 수 있습니다.\n" +
            "② 회원은 개인정보의 삭제를 요청할 수 있으며, 이 경우 계정이 탈퇴 처리됩니다.\n" +
            "③ 만 14세 미만 아동의 법정 대리인은 해당 아동의 개인정보 열람, 정정, 삭제를 " +
            "요청할 수 있습니다.\n\n" +

            "<b>제8조 (개인정보의 안전성 확보 조치)</b>\n" +
            "운영자는 개인정보의 안전성 확보를 위해 다음 조치를 취합니다.\n" +
            "① 데이터 암호화: Firebase 보안 규칙 및 HTTPS 통신\n" +
            "② 접근 제한: 관리자 인증 및 IP 제한\n" +
            "③ 보안 업데이트: 정기적인 취약점 점검 및 패치\n\n" +

            "<b>제9조 (쿠키 및 추적 기술)</b>\n" +
            "본 서비스는 쿠키를 사용하지 않습니다.\n" +
            "Firebase Analytics를 통해 익명화된 이용 통계를 수집할 수 있으며, " +
            "이는 개인을 식별하지 않습니다.\n\n" +

            "<b>제10조 (개인정보 보호책임자)</b>\n" +
            "개인정보 관련 문의는 아래 연락처로 접수해주세요.\n" +
            "  - 이메일: privacy@contact.example\n" +
            "  - 응답 기한: 접수일로부터 7영업일 이내\n\n" +

            "<b>제11조 (처리방침의 변경)</b>\n" +
            "본 개인정보 처리방침이 변경되는 경우 시행일 7일 전부터 서비스 내 공지사항을 " +
            "통해 안내합니다.";

        // ================================================================
        //  Lifecycle
        // ================================================================

        private void Awake()
        {
            // Every reference is null-checked, so a panel with some Inspector slots left empty
            // still wires whatever is assigned.
            if (tosToggle != null)
                tosToggle.onValueChanged.AddListener(OnRequiredToggleChanged);

            if (privacyToggle != null)
                privacyToggle.onValueChanged.AddListener(OnRequiredToggleChanged);

            if (allToggle != null)
                allToggle.onValueChanged.AddListener(OnAllToggleChanged);

            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmClicked);

            // The panel starts hidden; Show is the call that makes it visible.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Removes exactly the handlers Awake added, with the same null checks, so each
        /// registration has a matching removal.
        /// </summary>
        private void OnDestroy()
        {
            if (tosToggle != null)
                tosToggle.onValueChanged.RemoveListener(OnRequiredToggleChanged);

            if (privacyToggle != null)
                privacyToggle.onValueChanged.RemoveListener(OnRequiredToggleChanged);

            if (allToggle != null)
                allToggle.onValueChanged.RemoveListener(OnAllToggleChanged);

            if (confirmButton != null)
                confirmButton.onClick.RemoveListener(OnConfirmClicked);
        }

        // ================================================================
        //  Public API
        // ================================================================

        /// <summary>약관/개인정보 패널 표시.</summary>
        public void Show()
        {
            // 토글 초기화
            _isUpdatingToggles = true;
            // Setting isOn raises onValueChanged. With the flag set, both handlers return at once,
            // so this reset neither cascades between toggles nor refreshes the button midway.
            if (tosToggle != null) tosToggle.isOn = false;
            if (privacyToggle != null) privacyToggle.isOn = false;
            if (allToggle != null) allToggle.isOn = false;
            _isUpdatingToggles = false;

            // ScrollContent에 약관 + 개인정보 텍스트 채우기
            if (scrollContentText != null)
                scrollContentText.text = GetTosFullText();

            // ScrollView 맨 위로 리셋
            if (scrollRect != null)
                scrollRect.verticalNormalizedPosition = 1f;

            // Needed because the handlers were silenced during the reset. With both required
            // toggles assigned, this leaves the button non-interactable until the user agrees.
            UpdateConfirmButton();
            gameObject.SetActive(true);
            // Activation comes last, so the panel first appears with the reset toggles, the new
            // text and the correct button state.
            Debug.Log("[TosPanel] Show");
        }

        /// <summary>패널 숨김.</summary>
        public void Hide()
        {
            // Only deactivates the panel; toggle state is left as it is and is cleared by the next
            // Show.
            gameObject.SetActive(false);
        }

        // ================================================================
        //  Toggle Logic
        // ================================================================

        private void OnRequiredToggleChanged(bool _)
        {
            // Skips events caused by this class's own assignments to isOn.
            if (_isUpdatingToggles) return;

            // Example: terms checked and privacy unchecked gives false, so the select-all toggle
            // is cleared.
            bool all = IsAllRequired();
            // Without the flag, clearing allToggle would call OnAllToggleChanged(false), which
            // would also uncheck the terms toggle the user had just left on.
            _isUpdatingToggles = true;
            if (allToggle != null) allToggle.isOn = all;
            _isUpdatingToggles = false;

            // Runs on every user change to a required toggle, so the button follows the current
            // pair of values.
            UpdateConfirmButton();
        }

        /// <summary>
        /// A user change to the select-all toggle copies its value to both required toggles.
        /// </summary>
        private void OnAllToggleChanged(bool isOn)
        {
            if (_isUpdatingToggles) return;

            // The flag makes OnRequiredToggleChanged ignore the two assignments below, so
            // allToggle is not written back while it is being handled.
            _isUpdatingToggles = true;
            if (tosToggle != null) tosToggle.isOn = isOn;
            if (privacyToggle != null) privacyToggle.isOn = isOn;
            _isUpdatingToggles = false;

            // Refreshed here because the suppressed required-toggle handlers did not do it.
            UpdateConfirmButton();
        }

        // ================================================================
        //  Confirm
        // ================================================================

        private void OnConfirmClicked()
        {
            // Repeats the check that enables the button, so the accept event never fires unless
            // both required agreements hold at the moment of the click.
            if (!IsAllRequired()) return;

            Debug.Log("[TosPanel] TOS accepted");
            // The panel is hidden before subscribers run, so a handler that calls Show again
            // leaves the panel active.
            Hide();
            OnTosAccepted?.Invoke();
        }

        // ================================================================
        //  Helpers
        // ================================================================

        private bool IsAllRequired()
        {
            // An unassigned toggle counts as agreed. With both required toggles missing, this is
            // always true and the button is always enabled.
            bool tos = tosToggle == null || tosToggle.isOn;
            bool privacy = privacyToggle == null || privacyToggle.isOn;
            // The result is true only when both required values are true.
            return tos && privacy;
        }

        /// <summary>
        /// Makes the button's interactable state equal to IsAllRequired. It is called by Show and
        /// by both toggle handlers, which are the places where the toggle values change.
        /// </summary>
        private void UpdateConfirmButton()
        {
            if (confirmButton != null)
                confirmButton.interactable = IsAllRequired();
        }

        // ================================================================
        //  Text Accessors
        // ================================================================

        private static string GetTosFullText()
        {
            // Gives the terms text, a blank line, a horizontal rule, another blank line, then the
            // privacy text. All parts are constants, so the result is the same on every call.
            return TOS_TEXT + SEPARATOR + PRIVACY_TEXT;
        }

    }
}

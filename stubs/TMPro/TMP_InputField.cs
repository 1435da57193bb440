// Stand-in for TextMesh Pro's input field and dropdown (TMPro): TMP_InputField keeps its text and fires
// its events like the engine (setting text fires onValueChanged, SetTextWithoutNotify doesn't); the
// host's `type` sets text, then invokes onEndEdit and onSubmit itself. No keyboard, caret or drawing.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        private bool m_Focused;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        /// <summary>The most characters the text keeps (0 = no limit).</summary>
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = value; }
        public bool isFocused => m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (notify) m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>Gives the field the keyboard focus.</summary>
        public void ActivateInputField() => m_Focused = true;
    }

    /// <summary>The scripts only hold a dropdown in a field.</summary>
    public class TMP_Dropdown : Selectable { }
}

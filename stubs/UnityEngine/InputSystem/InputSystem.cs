// Stand-in for Unity's Input System devices: Mouse, Touchscreen and Keyboard. The host's `tap` and
// `click` commands press the pointer for one frame; a click aims the pointer at the object clicked.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The pointer and key state the host sets for one frame.</summary>
    public static class InputState
    {
        internal static bool PressedThisFrame;
        internal static bool Held;
        internal static Vector2 PointerPosition;
        internal static Collider PointerTarget;
        internal static readonly HashSet<string> KeysPressed = new HashSet<string>();

        /// <summary>Presses the pointer this frame at a screen point (a tap or a click).</summary>
        public static void Press(Vector2 position, Collider target = null)
        {
            PressedThisFrame = true; Held = true; PointerPosition = position; PointerTarget = target;
        }
        public static void PressKey(string keyName) => KeysPressed.Add(keyName);

        internal static void EndFrame()
        {
            if (!PressedThisFrame) { Held = false; PointerTarget = null; }
            PressedThisFrame = false;
            KeysPressed.Clear();
        }
        internal static void Clear() { PressedThisFrame = Held = false; PointerPosition = Vector2.zero; PointerTarget = null; KeysPressed.Clear(); }
    }

    public abstract class InputDevice { }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl(() => InputState.PressedThisFrame, () => InputState.Held);
        public ButtonControl rightButton { get; } = new ButtonControl(() => false, () => false);
        public Vector2Control position { get; } = new Vector2Control(() => InputState.PointerPosition);
    }

    public class Touchscreen : InputDevice
    {
        public static Touchscreen current { get; } = new Touchscreen();
        public TouchControl primaryTouch { get; } = new TouchControl();
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl escapeKey { get; } = Key("escape");
        public ButtonControl spaceKey { get; } = Key("space");
        public ButtonControl enterKey { get; } = Key("enter");
        /// <summary>
        /// Both the pressed and held readers check the same set, which EndFrame clears. A key
        /// therefore counts as held only on the frame PressKey named it. In Unity, isPressed stays
        /// true for as long as the key is down.
        /// </summary>
        private static ButtonControl Key(string n) => new ButtonControl(() => InputState.KeysPressed.Contains(n), () => InputState.KeysPressed.Contains(n));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly System.Func<bool> _pressed, _held;
        internal ButtonControl(System.Func<bool> pressed, System.Func<bool> held) { _pressed = pressed; _held = held; }
        public bool wasPressedThisFrame => _pressed();
        /// <summary>
        /// This stub never reports a release, so this is always false. Unity's wasReleasedThisFrame
        /// is true on the frame the button goes up.
        /// </summary>
        public bool wasReleasedThisFrame => false;
        public bool isPressed => _held();
        public float ReadValue() => _held() ? 1f : 0f;
    }

    public class Vector2Control
    {
        private readonly System.Func<Vector2> _read;
        internal Vector2Control(System.Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl(() => InputState.PressedThisFrame, () => InputState.Held);
        public Vector2Control position { get; } = new Vector2Control(() => InputState.PointerPosition);
    }
}

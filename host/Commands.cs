// The typed commands of the start (tap, click, type, screen, wait, quit), also used by the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ProjectDual.Host
{
    /// <summary>
    /// Turns text command lines into simulated input and UI readouts. Run splits a line into at
    /// most three parts, picks the command by the first part, and writes each result to the given
    /// writer. Tap and Click press through InputState after setting EventSystem.PointerOverUI.
    /// Click and Type first resolve their target with Find, which matches active Transforms against
    /// a slash path ending in the object's own name, with an optional #N pick. Type sets a
    /// TMP_InputField's text and fires its onEndEdit, and Screen lists the active buttons, toggles,
    /// inputs and loose texts by their full hierarchy path.
    /// </summary>
    public static class Commands
    {
        /// <summary>Applies one command line; returns the seconds to wait before the next one.</summary>
        public static float Run(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return 0;
            // Splitting into at most three parts keeps the rest of the line whole: "type Name
            // hello world" gives "type", "Name" and "hello world", so typed text keeps its spaces.
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // The when guards send a command with too few arguments, or a wait with other than
                // one, to the default usage line.
                switch (parts[0])
                {
                    case "tap": Tap(); break;
                    // Click takes everything after the six characters of "click ", so a name
                    // containing spaces survives the split.
                    case "click" when parts.Length >= 2: output.WriteLine(Click(line.Substring(6).Trim())); break;
                    case "type" when parts.Length >= 2: output.WriteLine(Type(parts[1], parts.Length > 2 ? parts[2] : "")); break;
                    case "screen": output.Write(Screen()); break;
                    // Only wait returns a nonzero delay; a number that fails to parse throws, the
                    // catch reports it, and the method returns 0.
                    case "wait" when parts.Length == 2: return float.Parse(parts[1], CultureInfo.InvariantCulture);
                    case "quit": Application.Quit(); break;
                    default: output.WriteLine("commands: tap | click NAME | type NAME TEXT | screen | wait SECONDS | quit"); break;
                }
            }
            catch (Exception e) { output.WriteLine($"[Host] {parts[0]} failed: {e.Message}"); }
            return 0;
        }

        /// <summary>A touch/click this frame, at no object.</summary>
        public static void Tap()
        {
            // The pointer is over no UI object, and the press lands at the centre of the screen.
            EventSystem.PointerOverUI = null;
            InputState.Press(new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f));
        }

        /// <summary>Finds an active object by name, path (Parent/Child) and #N (1-based) among same-named ones.</summary>
        public static GameObject Find(string name)
        {
            int nth = 1;
            var hash = name.LastIndexOf('#');
            // Only a numeric suffix after at least one character counts as a pick: "Slot#2" gives
            // the second Slot, while "#2" or "A#b" stay plain names.
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out var n)) { nth = n; name = name.Substring(0, hash); }
            var path = name.Split('/');
            // The search is unsorted, so which match counts as #N follows the order the engine
            // returns, not the hierarchy order.
            var matches = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => Matches(t, path)).Select(t => t.gameObject).ToList();
            // A pick of zero, a negative pick or one past the last match gives null.
            return nth >= 1 && nth <= matches.Count ? matches[nth - 1] : null;
        }

        private static bool Matches(Transform t, string[] path)
        {
            // Compares from the last path segment upward through the parents, so the path need not
            // reach the root: "Panel/OK" matches any OK whose parent is named Panel.
            for (int i = path.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != path[i]) return false;
            return true;
        }

        public static string Click(string name)
        {
            var go = Find(name);
            if (go == null) return $"[Host] no active object '{name}'";
            // Each handler is the nearest one on the object or its ancestors, and the three may
            // come from different objects.
            var click = go.GetComponentsInParent<IPointerClickHandler>().FirstOrDefault();
            var down = go.GetComponentsInParent<IPointerDownHandler>().FirstOrDefault();
            var up = go.GetComponentsInParent<IPointerUpHandler>().FirstOrDefault();
            if (click != null || down != null || up != null)
            {
                var pos = (Vector2)go.transform.position;
                EventSystem.PointerOverUI = go;
                InputState.Press(pos);
                var ev = new PointerEventData(EventSystem.current) { position = pos, button = PointerEventData.InputButton.Left, pointerPress = go };
                // Down, then up, then click, the order of a real press.
                down?.OnPointerDown(ev);
                up?.OnPointerUp(ev);
                click?.OnPointerClick(ev);
                return $"[Host] clicked {name}";
            }
            // With no UI handler, a world object such as a board cell is pressed through its
            // collider at the collider's position.
            var collider = go.GetComponentInChildren<Collider>();
            if (collider != null)
            {
                EventSystem.PointerOverUI = null;
                InputState.Press(collider.transform.position, collider);
                return $"[Host] pointer pressed on {name}";
            }
            return $"[Host] '{name}' has nothing to click";
        }

        public static string Type(string name, string text)
        {
            var go = Find(name);
            var field = go == null ? null : go.GetComponentInChildren<TMP_InputField>();
            if (field == null) return $"[Host] no input field '{name}'";
            field.text = text;
            // onEndEdit is fired with the new text, so listeners that act when editing ends run as
            // they would after real typing.
            field.onEndEdit.Invoke(field.text);
            return $"[Host] typed into {name}";
        }

        /// <summary>The active objects with a button, toggle, input field or text, and their texts.</summary>
        public static string Screen()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"== {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} ==");
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                var go = t.gameObject;
                string line = null;
                if (go.GetComponent<Button>() is Button b)
                    line = $"[Button{(b.IsInteractable() ? "" : ", off")}] \"{Label(go)}\"";
                else if (go.GetComponent<Toggle>() is Toggle tg)
                    line = $"[Toggle {(tg.isOn ? "on" : "off")}] \"{Label(go)}\"";
                else if (go.GetComponent<TMP_InputField>() is TMP_InputField f)
                    line = $"[Input] \"{f.text}\"";
                else if (go.GetComponent<TMP_Text>() is TMP_Text txt && !string.IsNullOrEmpty(txt.text)
                         && go.GetComponentInParent<Button>() == null && go.GetComponentInParent<TMP_InputField>() == null)
                    line = $"\"{txt.text}\"";
                // Texts inside a button or input field are left out above, since they show as that
                // control's label or value; objects matching no case add no line.
                if (line != null) sb.AppendLine($"{PathOf(t)} {line}");
            }
            return sb.ToString();
        }

        private static string Label(GameObject go)
            => string.Join(" ", go.GetComponentsInChildren<TMP_Text>().Select(x => x.text).Where(x => !string.IsNullOrEmpty(x)));

        /// <summary>
        /// Builds the path from the root down, which Find accepts as written, so a path printed by
        /// Screen can be passed to click.
        /// </summary>
        private static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t != null; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }
}

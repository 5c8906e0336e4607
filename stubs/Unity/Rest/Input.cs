// Stand-in for Unity's Input System: actions with bindings and their callbacks. Nothing reads
// a real device; InputSystem.Press (stand-in only) presses a control path.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
    }

    public struct InputBinding
    {
        public string path;
        public InputBinding(string path) { this.path = path; }
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled,
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputActionPhase phase { get; internal set; }
        }

        readonly List<InputBinding> list = new List<InputBinding>();

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// Only the binding is kept: interactions and processors are ignored. An action made with a
        /// hold interaction still fires at once on Press.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) list.Add(new InputBinding(binding));
        }

        public void Enable()
        {
            if (!enabled) InputSystem.enabledActions.Add(this);
            enabled = true;
        }

        /// <summary>
        /// No canceled callback fires here, even for a control held down through Hold, while
        /// Unity's Disable cancels an action that is in progress.
        /// </summary>
        public void Disable()
        {
            enabled = false;
            InputSystem.enabledActions.Remove(this);
        }

        internal bool IsBoundTo(string controlPath)
        {
            // Only an exact path matches, ignoring case, where Unity bindings also match through
            // wildcards and layouts.
            foreach (var b in list)
                if (string.Equals(b.path, controlPath, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal void Raise(bool down = true, bool up = true)
        {
            if (down) started?.Invoke(new CallbackContext { action = this, phase = InputActionPhase.Started });
            if (down) performed?.Invoke(new CallbackContext { action = this, phase = InputActionPhase.Performed });
            if (up) canceled?.Invoke(new CallbackContext { action = this, phase = InputActionPhase.Canceled });
        }

        // "<Keyboard>/r" shows as "R", "<Mouse>/middleButton" as "Middle Button".
        public string GetBindingDisplayString(int bindingIndex = 0)
        {
            string path = list[bindingIndex].path ?? "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            if (control.Length == 1) return control.ToUpperInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(control[i - 1]))) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();

        // Stand-in: presses and releases a control, e.g. "<Keyboard>/r", on every enabled action bound to it.
        public static void Press(string controlPath) => Raise(controlPath, true, true);

        // Stand-in: holds a control down until Release lets it go.
        public static void Hold(string controlPath) => Raise(controlPath, true, false);
        public static void Release(string controlPath) => Raise(controlPath, false, true);

        static void Raise(string controlPath, bool down, bool up)
        {
            foreach (var a in enabledActions.ToArray())
                if (a.enabled && a.IsBoundTo(controlPath)) a.Raise(down, up);
        }
    }
}

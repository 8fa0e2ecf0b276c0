// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputAction, InputActionType, InputActionPhase): an action bound by a control path such as "<keyboard>/<key>" or "<gamepad>/*"; while enabled, each change of a bound control performs it (as a pass-through action does).
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Actions here perform on every change of a bound control, whatever their type, and never
    /// raise Started or Canceled; in Unity, Button and Value actions go through those phases too.
    /// </summary>
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public class InputAction : IDisposable
    {
        private readonly string[] m_BindingParts;
        private Action<CallbackContext> m_Performed;

        /// <summary>
        /// interactions, processors and expectedControlType are ignored here; in Unity they decide
        /// when the action performs and what value it reads.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            m_BindingParts = string.IsNullOrEmpty(binding) ? new string[0] : binding.Trim('/').Split('/');
        }

        public string name { get; }

        public InputActionType type { get; }

        public bool enabled { get; private set; }

        public event Action<CallbackContext> performed
        {
            add => m_Performed += value;
            remove => m_Performed -= value;
        }

        public void Enable()
        {
            if (enabled)
                return;
            enabled = true;
            InputSystem.AddEnabledAction(this);
        }

        public void Disable()
        {
            if (!enabled)
                return;
            enabled = false;
            InputSystem.RemoveEnabledAction(this);
        }

        public void Dispose()
        {
            Disable();
            m_Performed = null;
        }

        // The path runs from the device down: each part is "<layout>", a control name, or "*".
        internal bool Binds(InputControl control)
        {
            int depth = 0;
            for (var c = control; c != null; c = c.parent)
                depth++;
            if (depth != m_BindingParts.Length)
                return false;
            var current = control;
            for (int i = m_BindingParts.Length - 1; i >= 0; i--, current = current.parent)
            {
                if (!PartMatches(m_BindingParts[i], current))
                    return false;
            }
            return true;
        }

        private static bool PartMatches(string part, InputControl control)
        {
            if (part == "*")
                return true;
            if (part.Length > 2 && part[0] == '<' && part[part.Length - 1] == '>')
                return control.MatchesLayout(part.Substring(1, part.Length - 2));
            return string.Equals(part, control.name, StringComparison.OrdinalIgnoreCase);
        }

        internal void Perform(InputControl control)
        {
            m_Performed?.Invoke(new CallbackContext(this, control, InputActionPhase.Performed));
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                this.action = action;
                this.control = control;
                this.phase = phase;
            }

            public InputAction action { get; }

            public InputControl control { get; }

            public InputActionPhase phase { get; }
        }
    }
}

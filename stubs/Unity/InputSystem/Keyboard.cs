// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Keyboard): a keyboard with one KeyControl per Key, text input and IME composition. The host's side of the stand-in: the keys' SetValue/Press/Release, TypeText and SetIMEComposition.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] m_Keys;
        private Action<char> m_TextInput;
        private Action<IMECompositionString> m_IMECompositionChange;

        public Keyboard() : base("Keyboard")
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[keys.Length];
            foreach (var key in keys)
            {
                if (key == Key.None)
                    continue;
                string keyName = key.ToString();
                m_Keys[(int)key] = AddChild(new KeyControl(char.ToLowerInvariant(keyName[0]) + keyName.Substring(1), key));
            }
        }

        public static Keyboard current { get; private set; }

        public KeyControl this[Key key] => key == Key.None ? null : m_Keys[(int)key];

        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl capsLockKey => this[Key.CapsLock];

        public event Action<char> onTextInput
        {
            add => m_TextInput += value;
            remove => m_TextInput -= value;
        }

        public event Action<IMECompositionString> onIMECompositionChange
        {
            add => m_IMECompositionChange += value;
            remove => m_IMECompositionChange -= value;
        }

        /// <summary>
        /// Host's side: the characters typed, one text input event each.
        /// </summary>
        public void TypeText(string text)
        {
            foreach (char character in text)
                m_TextInput?.Invoke(character);
        }

        /// <summary>
        /// Host's side: the IME's composition string changes (empty when it ends).
        /// </summary>
        public void SetIMEComposition(string composition)
        {
            m_IMECompositionChange?.Invoke(new IMECompositionString(composition));
        }

        public override void MakeCurrent()
        {
            current = this;
        }

        internal override void OnRemoved()
        {
            if (current == this)
                current = null;
        }
    }
}

/*
 * Turns Unity Input System keyboard activity into view key events and queues them on the owning
 * UIInputSystem. A static pass-through action bound to all keys calls OnKeyboardAction, which
 * builds KeyDown or KeyUp data and records held keys in m_PressedKeys. Each tracked keyboard's
 * text input becomes Char events, and its IME composition changes are forwarded.
 * GenerateKeyEvents, called once per dispatch, re-sends every held key as auto-repeat whenever the
 * shared DelayTimer reports Performed. The action, the timer and the modifier state are static, so
 * each new instance takes them over from the previous one.
 */
using System;
using System.Collections.Generic;
using cohtml.InputSystem;
using cohtml.Net;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace Colossal.UI
{
    public class UIKeyboardModule : UIInputModule
    {
        /// <summary>
        /// Passed to the DelayTimer as its two timing arguments. The names mark them as the initial
        /// delay before repeating and the repeat interval.
        /// </summary>
        private const float kKeyRepeatDelay = 0.5f;
        private const float kKeyRepeatRate = 0.033f;

        /// <summary>
        /// Shared by all instances. Only the instance recorded in s_Owner may disable it or detach
        /// from it on dispose.
        /// </summary>
        private static InputAction s_KeyboardAction;
        private static UIKeyboardModule s_Owner;
        private static DelayTimer s_KeyRepeatDelayTimer;
        /// <summary>
        /// One shared object, refreshed in place by UpdateKeyboardModifiers and returned by every
        /// GetKeyboardModifiers call.
        /// </summary>
        private static EventModifiersState s_ModifiersState;

        /// <summary>
        /// Keyed by the Unity Key value. Holds the KeyDown data built for each key that is still
        /// held, and GenerateKeyEvents re-sends these objects as repeats.
        /// </summary>
        private readonly Dictionary<int, KeyEventDataCached> m_PressedKeys;
        /// <summary>
        /// Stays null until the first keyboard is added. Every method that reads it checks for null
        /// first.
        /// </summary>
        private List<Keyboard> m_Keyboards;

        public bool emulateBackspaceOnTextEvent { get; set; }

        public UIKeyboardModule(UIInputSystem system) : base(system)
        {
            m_PressedKeys = new Dictionary<int, KeyEventDataCached>();
            // Each construction replaces the shared repeat timer too, along with the action below.
            s_KeyRepeatDelayTimer = new DelayTimer(kKeyRepeatDelay, kKeyRepeatRate);
            // The previous instance's action is disposed, so only the newest instance takes key
            // presses.
            s_KeyboardAction?.Dispose();
            s_Owner = this;
            s_KeyboardAction = new InputAction("COUI_ProcessKeyboard", InputActionType.PassThrough, "<keyboard>/<key>");
            s_KeyboardAction.performed += OnKeyboardAction;
            // Enable runs while m_Keyboards is still null, so its text subscription loop does
            // nothing. The keyboards found next are subscribed by AddKeyboard instead.
            Enable();
            ReadOnlyArray<InputDevice> devices = UnityEngine.InputSystem.InputSystem.devices;
            foreach (var device in devices)
            {
                if (device is Keyboard keyboard)
                    AddKeyboard(keyboard);
            }
            // Keyboards connected later are picked up here. Dispose removes this handler.
            UnityEngine.InputSystem.InputSystem.onDeviceChange += OnDeviceChange;
        }

        private void OnDeviceChange(InputDevice device, InputDeviceChange deviceChange)
        {
            // Only keyboards matter. Other device changes and other kinds of change fall through
            // unhandled.
            if (!(device is Keyboard keyboard))
                return;

            switch (deviceChange)
            {
                case InputDeviceChange.Added:
                case InputDeviceChange.Reconnected:
                    AddKeyboard(keyboard);
                    break;
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                    RemoveKeyboard(keyboard);
                    break;
            }
        }

        private void AddKeyboard(Keyboard keyboard)
        {
            if (m_Keyboards == null)
                m_Keyboards = new List<Keyboard>();
            // Adding a keyboard that is already tracked does nothing, so its handlers are never
            // attached a second time by this path.
            if (m_Keyboards.Contains(keyboard))
                return;
            m_Keyboards.Add(keyboard);
            keyboard.onTextInput += OnSendCharKey;
            keyboard.onIMECompositionChange += OnIMECompositionChange;
        }

        private void RemoveKeyboard(Keyboard keyboard)
        {
            // Removing a keyboard that is not tracked, or removing one before any was added, does
            // nothing.
            if (m_Keyboards == null || !m_Keyboards.Contains(keyboard))
                return;
            m_Keyboards.Remove(keyboard);
            keyboard.onTextInput -= OnSendCharKey;
            keyboard.onIMECompositionChange -= OnIMECompositionChange;
        }

        private void OnSendCharKey(char character)
        {
            // When emulation is on, a backspace character first becomes a KeyDown/KeyUp pair. The
            // Char event below is queued in every case.
            if (emulateBackspaceOnTextEvent)
                TextEventToKeyAction(character);

            var keyData = new KeyEventDataCached
            {
                KeyCode = character,
                Type = KeyEventData.EventType.Char,
                Modifiers = GetKeyboardModifiers(),
                Location = KeyEventData.EventLocation.Standard,
                IsAutoRepeat = false,
                IsNumPad = false,
                IsSystemKey = false
            };
            EnqueueInputEvent(new GenericInputEvent { EventType = GenericInputEvent.InputEventType.Key, KeyData = keyData });
        }

        private void OnIMECompositionChange(IMECompositionString str)
        {
            EnqueueIMECompositionEvent(str);
        }

        private void TextEventToKeyAction(char character)
        {
            // Only '\b' is turned into key actions. Any other character produces nothing here.
            if (character == '\b')
            {
                var keyDown = new KeyEventDataCached
                {
                    KeyCode = character,
                    Type = KeyEventData.EventType.KeyDown,
                    Modifiers = GetKeyboardModifiers(),
                    Location = KeyEventData.EventLocation.Standard,
                    IsAutoRepeat = false,
                    IsNumPad = false,
                    IsSystemKey = false
                };
                var keyUp = new KeyEventDataCached
                {
                    KeyCode = character,
                    Type = KeyEventData.EventType.KeyUp,
                    Modifiers = GetKeyboardModifiers(),
                    Location = KeyEventData.EventLocation.Standard,
                    IsAutoRepeat = false,
                    IsNumPad = false,
                    IsSystemKey = false
                };
                // KeyDown is queued before KeyUp, so the view sees a full press before the Char
                // event that OnSendCharKey queues next.
                EnqueueInputEvent(new GenericInputEvent { EventType = GenericInputEvent.InputEventType.Key, KeyData = keyDown });
                EnqueueInputEvent(new GenericInputEvent { EventType = GenericInputEvent.InputEventType.Key, KeyData = keyUp });
            }
        }

        private void OnKeyboardAction(InputAction.CallbackContext context)
        {
            // Non-key controls make ProcessKeyEvent return null, and that null is still queued as
            // the key data.
            var evt = new GenericInputEvent
            {
                EventType = GenericInputEvent.InputEventType.Key,
                KeyData = ProcessKeyEvent(context.control)
            };
            EnqueueInputEvent(evt);
        }

        private EventModifiersState UpdateKeyboardModifiers(bool isControlDown, bool isAltDown, bool isShiftDown, bool isCapsLockDown, bool isMetaDown)
        {
            if (s_ModifiersState == null)
                s_ModifiersState = new EventModifiersState();
            s_ModifiersState.IsCtrlDown = isControlDown;
            s_ModifiersState.IsAltDown = isAltDown;
            s_ModifiersState.IsShiftDown = isShiftDown;
            s_ModifiersState.IsCapsOn = isCapsLockDown;
            s_ModifiersState.IsMetaDown = isMetaDown;
            return s_ModifiersState;
        }

        /// <summary>
        /// Left and right keys are merged into one flag per modifier. With no current keyboard
        /// every flag is false.
        /// </summary>
        public EventModifiersState GetKeyboardModifiers()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                return UpdateKeyboardModifiers(
                    keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed,
                    keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed,
                    keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed,
                    keyboard.capsLockKey.isPressed,
                    keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed);
            }
            return UpdateKeyboardModifiers(false, false, false, false, false);
        }

        private void SetKeyCode(ref KeyEventDataCached eventData, int keyCode)
        {
            // Keys missing from the table keep the KeyEventDataCached default KeyCode.
            if (KeyCodeMapping.keysMap.ContainsKey(keyCode))
                eventData.KeyCode = KeyCodeMapping.keysMap[keyCode];
        }

        private bool IsNumPadKey(int key)
        {
            // Relies on the order of the Key enum: every value from NumpadEnter to Numpad9
            // inclusive counts as numpad.
            return (int)Key.NumpadEnter <= key && key <= (int)Key.Numpad9;
        }

        private bool IsSystemKey()
        {
            return Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed;
        }

        /// <summary>
        /// Numpad takes priority. Otherwise the side is found by looking up the key in the left and
        /// right modifier tables.
        /// </summary>
        private KeyEventData.EventLocation GetKeyLocation(KeyEventDataCached evtData, Key key)
        {
            if (evtData.IsNumPad)
                return KeyEventData.EventLocation.Numpad;
            if (Array.Exists(KeyCodeMapping.leftKeysMap, k => k == (int)key))
                return KeyEventData.EventLocation.Left;
            if (Array.Exists(KeyCodeMapping.rightKeysMap, k => k == (int)key))
                return KeyEventData.EventLocation.Right;
            return KeyEventData.EventLocation.Standard;
        }

        private KeyEventDataCached ProcessKeyEvent(InputControl inputControl)
        {
            if (inputControl is KeyControl keyControl)
            {
                var eventData = new KeyEventDataCached();
                SetKeyCode(ref eventData, (int)keyControl.keyCode);
                eventData.IsNumPad = IsNumPadKey((int)keyControl.keyCode);
                // The system-key flag is set whenever either Alt is held, whatever the key itself
                // is.
                eventData.IsSystemKey = IsSystemKey();
                eventData.Modifiers = GetKeyboardModifiers();
                // This writes to the shared modifiers object, so it also changes the modifiers
                // held by earlier events that reference it.
                eventData.Modifiers.IsNumLockOn = eventData.IsNumPad;
                eventData.Location = GetKeyLocation(eventData, keyControl.keyCode);
                if (keyControl.isPressed)
                {
                    eventData.Type = KeyEventData.EventType.KeyDown;
                    // Only the first KeyDown for a key is stored. Later KeyDown reports while it
                    // is held leave the stored data as it is.
                    if (!m_PressedKeys.ContainsKey((int)keyControl.keyCode))
                        m_PressedKeys.Add((int)keyControl.keyCode, eventData);
                }
                else
                {
                    eventData.Type = KeyEventData.EventType.KeyUp;
                    // A release removes the key, which stops its repeats. Releasing a key that was
                    // never stored does nothing.
                    m_PressedKeys.Remove((int)keyControl.keyCode);
                }
                eventData.IsAutoRepeat = false;
                return eventData;
            }
            return null;
        }

        /// <summary>
        /// True only when exactly one key is held and it appears in either modifier
        /// table. Modifier chords with other keys still repeat.
        /// </summary>
        private static bool IsModifierKey(Dictionary<int, KeyEventDataCached> pressed)
        {
            if (pressed.Count == 1)
            {
                foreach (var key in pressed)
                {
                    if (Array.Exists(KeyCodeMapping.leftKeysMap, k => k == key.Key))
                        return true;
                    if (Array.Exists(KeyCodeMapping.rightKeysMap, k => k == key.Key))
                        return true;
                }
            }
            return false;
        }

        public void GenerateKeyEvents()
        {
            // Releasing every key, or holding only a single modifier, resets the timer, so the
            // next key press starts the full delay again.
            if (m_PressedKeys.Count == 0 || IsModifierKey(m_PressedKeys))
            {
                s_KeyRepeatDelayTimer.Reset();
                return;
            }
            s_KeyRepeatDelayTimer.Update();
            if (s_KeyRepeatDelayTimer.Phase == DelayTimer.PhaseType.Performed)
            {
                foreach (var pressedKey in m_PressedKeys)
                {
                    // The stored KeyDown object is marked as a repeat and queued again as that
                    // same object on every Performed phase.
                    pressedKey.Value.IsAutoRepeat = true;
                    EnqueueInputEvent(new GenericInputEvent { EventType = GenericInputEvent.InputEventType.Key, KeyData = pressedKey.Value });
                }
            }
        }

        private void SubscribeTextInput()
        {
            if (m_Keyboards == null)
                return;
            foreach (var keyboard in m_Keyboards)
            {
                keyboard.onTextInput += OnSendCharKey;
                keyboard.onIMECompositionChange += OnIMECompositionChange;
            }
        }

        private void UnsubscribeTextInput()
        {
            if (m_Keyboards == null)
                return;
            foreach (var keyboard in m_Keyboards)
            {
                keyboard.onTextInput -= OnSendCharKey;
                keyboard.onIMECompositionChange -= OnIMECompositionChange;
            }
        }

        /// <summary>
        /// Detaching before attaching leaves each handler attached once per keyboard, even if
        /// Enable is called again or AddKeyboard has already subscribed.
        /// </summary>
        public override void Enable()
        {
            s_KeyboardAction.Enable();
            UnsubscribeTextInput();
            SubscribeTextInput();
            base.Enable();
        }

        public override void Disable()
        {
            s_KeyboardAction.Disable();
            UnsubscribeTextInput();
            base.Disable();
        }

        public override void Dispose()
        {
            // Disable already detaches the action and the text handlers before the subscriptions
            // are removed. An instance replaced by a newer one leaves the newer one's action alone.
            if (s_Owner == this)
            {
                Disable();
                s_KeyboardAction.performed -= OnKeyboardAction;
            }
            // These steps run for every instance, including one already replaced by a newer one,
            // so its device and text handlers are always removed.
            UnityEngine.InputSystem.InputSystem.onDeviceChange -= OnDeviceChange;
            UnsubscribeTextInput();
            m_Keyboards?.Clear();
            base.Dispose();
        }

        private static class KeyCodeMapping
        {
            /// <summary>
            /// Maps a Unity Key value to the key code written into KeyEventDataCached. Left and
            /// right variants of a modifier map to one shared code.
            /// </summary>
            public static readonly Dictionary<int, int> keysMap;
            public static readonly int[] rightKeysMap;
            public static readonly int[] leftKeysMap;

            static KeyCodeMapping()
            {
                keysMap = new Dictionary<int, int>();
                keysMap[(int)Key.None] = 0;
                keysMap[(int)Key.Backspace] = 8;
                keysMap[(int)Key.Tab] = 9;
                keysMap[(int)Key.Enter] = 13;
                keysMap[(int)Key.Pause] = 19;
                keysMap[(int)Key.Escape] = 27;
                keysMap[(int)Key.Space] = 32;
                keysMap[(int)Key.Quote] = 222;
                keysMap[(int)Key.Comma] = 188;
                keysMap[(int)Key.Minus] = 189;
                keysMap[(int)Key.Period] = 190;
                keysMap[(int)Key.Slash] = 191;
                keysMap[(int)Key.Digit0] = 48;
                keysMap[(int)Key.Digit1] = 49;
                keysMap[(int)Key.Digit2] = 50;
                keysMap[(int)Key.Digit3] = 51;
                keysMap[(int)Key.Digit4] = 52;
                keysMap[(int)Key.Digit5] = 53;
                keysMap[(int)Key.Digit6] = 54;
                keysMap[(int)Key.Digit7] = 55;
                keysMap[(int)Key.Digit8] = 56;
                keysMap[(int)Key.Digit9] = 57;
                keysMap[(int)Key.Semicolon] = 186;
                keysMap[(int)Key.Equals] = 187;
                keysMap[(int)Key.LeftBracket] = 219;
                keysMap[(int)Key.Backslash] = 220;
                keysMap[(int)Key.RightBracket] = 221;
                keysMap[(int)Key.A] = 65;
                keysMap[(int)Key.B] = 66;
                keysMap[(int)Key.C] = 67;
                keysMap[(int)Key.D] = 68;
                keysMap[(int)Key.E] = 69;
                keysMap[(int)Key.F] = 70;
                keysMap[(int)Key.G] = 71;
                keysMap[(int)Key.H] = 72;
                keysMap[(int)Key.I] = 73;
                keysMap[(int)Key.J] = 74;
                keysMap[(int)Key.K] = 75;
                keysMap[(int)Key.L] = 76;
                keysMap[(int)Key.M] = 77;
                keysMap[(int)Key.N] = 78;
                keysMap[(int)Key.O] = 79;
                keysMap[(int)Key.P] = 80;
                keysMap[(int)Key.Q] = 81;
                keysMap[(int)Key.R] = 82;
                keysMap[(int)Key.S] = 83;
                keysMap[(int)Key.T] = 84;
                keysMap[(int)Key.U] = 85;
                keysMap[(int)Key.V] = 86;
                keysMap[(int)Key.W] = 87;
                keysMap[(int)Key.X] = 88;
                keysMap[(int)Key.Y] = 89;
                keysMap[(int)Key.Z] = 90;
                keysMap[(int)Key.Delete] = 46;
                keysMap[(int)Key.Numpad0] = 96;
                keysMap[(int)Key.Numpad1] = 97;
                keysMap[(int)Key.Numpad2] = 98;
                keysMap[(int)Key.Numpad3] = 99;
                keysMap[(int)Key.Numpad4] = 100;
                keysMap[(int)Key.Numpad5] = 101;
                keysMap[(int)Key.Numpad6] = 102;
                keysMap[(int)Key.Numpad7] = 103;
                keysMap[(int)Key.Numpad8] = 104;
                keysMap[(int)Key.Numpad9] = 105;
                keysMap[(int)Key.NumpadPeriod] = 110;
                keysMap[(int)Key.NumpadDivide] = 111;
                keysMap[(int)Key.NumpadMultiply] = 106;
                keysMap[(int)Key.NumpadMinus] = 109;
                keysMap[(int)Key.NumpadPlus] = 107;
                keysMap[(int)Key.NumpadEnter] = 13;
                keysMap[(int)Key.NumpadEquals] = 0;
                keysMap[(int)Key.UpArrow] = 38;
                keysMap[(int)Key.DownArrow] = 40;
                keysMap[(int)Key.RightArrow] = 39;
                keysMap[(int)Key.LeftArrow] = 37;
                keysMap[(int)Key.Insert] = 45;
                keysMap[(int)Key.Home] = 36;
                keysMap[(int)Key.End] = 35;
                keysMap[(int)Key.PageUp] = 33;
                keysMap[(int)Key.PageDown] = 34;
                keysMap[(int)Key.F1] = 112;
                keysMap[(int)Key.F2] = 113;
                keysMap[(int)Key.F3] = 114;
                keysMap[(int)Key.F4] = 115;
                keysMap[(int)Key.F5] = 116;
                keysMap[(int)Key.F6] = 117;
                keysMap[(int)Key.F7] = 118;
                keysMap[(int)Key.F8] = 119;
                keysMap[(int)Key.F9] = 120;
                keysMap[(int)Key.F10] = 121;
                keysMap[(int)Key.F11] = 122;
                keysMap[(int)Key.F12] = 123;
                keysMap[(int)Key.NumLock] = 144;
                keysMap[(int)Key.CapsLock] = 20;
                keysMap[(int)Key.ScrollLock] = 145;
                keysMap[(int)Key.RightShift] = 16;
                keysMap[(int)Key.LeftShift] = 16;
                keysMap[(int)Key.RightCtrl] = 17;
                keysMap[(int)Key.LeftCtrl] = 17;
                keysMap[(int)Key.RightAlt] = 18;
                keysMap[(int)Key.LeftAlt] = 18;
                keysMap[(int)Key.RightMeta] = 92;
                keysMap[(int)Key.LeftMeta] = 91;
                keysMap[(int)Key.PrintScreen] = 44;
                keysMap[(int)Key.ContextMenu] = 93;

                // Both tables hold Key values, not mapped codes: left and right share their codes.
                rightKeysMap = new[]
                {
                    (int)Key.RightShift,
                    (int)Key.RightCtrl,
                    (int)Key.RightAlt,
                    (int)Key.RightMeta,
                    (int)Key.RightMeta
                };
                leftKeysMap = new[]
                {
                    (int)Key.LeftShift,
                    (int)Key.LeftCtrl,
                    (int)Key.LeftAlt,
                    (int)Key.LeftMeta,
                    (int)Key.LeftMeta
                };
            }
        }
    }
}

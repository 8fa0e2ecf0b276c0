/*
 * Base for UI input sources that push events, IME composition strings and gamepad state into a
 * UIInputSystem. Derived modules build GamepadMap values and pass them to the protected native
 * helpers. These helpers forward the id, name, array sizes and values to the system. Dispose,
 * Enable and Disable only log the concrete type unless a derived module overrides them.
 */
using System;
using cohtml.InputSystem;
using Colossal.Logging;
using UnityEngine.InputSystem.LowLevel;

namespace Colossal.UI
{
    public abstract class UIInputModule : IDisposable
    {
        /// <summary>
        /// Copied from UIManager.log when this type is initialised, and shared by all modules.
        /// </summary>
        protected static ILog log = UIManager.log;

        private UIInputSystem m_System;

        /// <summary>
        /// Private, so derived classes must go through the constructor that supplies a system.
        /// </summary>
        private UIInputModule()
        {
        }

        public UIInputModule(UIInputSystem system)
        {
            m_System = system;
        }

        public virtual void DispatchCustomInput() {}

        protected void EnqueueInputEvent(GenericInputEvent evt)
        {
            m_System.EnqueueInputEvent(evt);
        }

        protected void EnqueueIMECompositionEvent(IMECompositionString str)
        {
            m_System.EnqueueIMECompositionEvent(str);
        }

        // Gamepad

        protected struct GamepadMap
        {
            public uint Id;
            public string Name;
            public float[] Buttons;
            public float[] Axes;

            public GamepadMap(uint id, int buttonsLength, int axesLength)
            {
                // Starting from default assigns every field, so in this id-only constructor Name
                // stays null.
                this = default(GamepadMap);
                Id = id;
                Buttons = new float[buttonsLength];
                Axes = new float[axesLength];
            }

            public GamepadMap(uint id, string name, int buttonsLength, int axesLength)
            {
                this = default(GamepadMap);
                Id = id;
                Name = name;
                Buttons = new float[buttonsLength];
                Axes = new float[axesLength];
            }
        }

        protected void RegisterNative(GamepadMap gamepad)
        {
            // Axis and button counts come from the current array lengths, axes first; for example,
            // 6 axes and 17 buttons register as (6, 17).
            m_System.RegisterGamepad(gamepad.Id, gamepad.Name, (uint)gamepad.Axes.Length, (uint)gamepad.Buttons.Length);
        }

        protected void UpdateGamepadStateNative(GamepadMap gamepad)
        {
            // Passes axes before buttons, the reverse of the struct's field order.
            m_System.UpdateGamepadState(gamepad.Id, gamepad.Axes, gamepad.Buttons);
        }

        protected void UnregisterNative(uint id)
        {
            m_System.UnregisterGamepad(id);
        }

        public virtual void Dispose()
        {
            log.DebugFormat("{0} disposed", GetType());
        }

        public virtual void Enable()
        {
            log.DebugFormat("{0} enabled", GetType());
        }

        public virtual void Disable()
        {
            log.DebugFormat("{0} disabled", GetType());
        }
    }
}

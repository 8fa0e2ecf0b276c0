// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputControl, InputControl<TValue>): a control of a device holding its value. The host's side of the stand-in is SetValue: it sets the value as a device would and, on a change, runs the enabled actions bound to the control or to a control above it.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public InputControl parent { get; private set; }

        public InputDevice device => this as InputDevice ?? parent?.device;

        public abstract object ReadValueAsObject();

        // True when a binding's <layout> part names this control's layout or one it is based on.
        internal virtual bool MatchesLayout(string layout)
        {
            return false;
        }

        protected TControl AddChild<TControl>(TControl child) where TControl : InputControl
        {
            child.parent = this;
            return child;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        private TValue m_Value;

        protected InputControl(string name) : base(name)
        {
        }

        public virtual TValue ReadValue()
        {
            return m_Value;
        }

        public override object ReadValueAsObject()
        {
            return ReadValue();
        }

        /// <summary>
        /// Host's side: sets the control as its device would; a change runs the bound actions.
        /// </summary>
        public void SetValue(TValue value)
        {
            if (EqualityComparer<TValue>.Default.Equals(m_Value, value))
                return;
            m_Value = value;
            InputSystem.OnControlChanged(this);
        }

        // Puts the control back without a notification, as a delta does between frames.
        internal void ResetValue()
        {
            m_Value = default;
        }
    }

    public static class InputControlExtensions
    {
        public static bool IsPressed(this InputControl control, float buttonPressPoint = 0F)
        {
            if (control is Controls.ButtonControl button)
                return buttonPressPoint <= 0F ? button.isPressed : button.ReadValue() >= buttonPressPoint;
            object value = control.ReadValueAsObject();
            float magnitude = value is float f ? Math.Abs(f) : value is Vector2 v ? v.magnitude : 0F;
            return magnitude >= (buttonPressPoint <= 0F ? Controls.ButtonControl.kDefaultPressPoint : buttonPressPoint);
        }
    }
}

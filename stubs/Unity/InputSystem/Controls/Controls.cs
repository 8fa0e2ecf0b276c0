// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls: AxisControl, ButtonControl, KeyControl, Vector2Control, StickControl, DpadControl): the kinds of controls the devices have. The host's side of the stand-in: ButtonControl.Press and Release (and SetValue, see InputControl).
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name) : base(name)
        {
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Axis", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ButtonControl : AxisControl
    {
        internal const float kDefaultPressPoint = 0.5F;

        public ButtonControl(string name) : base(name)
        {
        }

        public bool isPressed => ReadValue() >= kDefaultPressPoint;

        /// <summary>
        /// Host's side: presses the button (value 1).
        /// </summary>
        public void Press()
        {
            SetValue(1F);
        }

        /// <summary>
        /// Host's side: releases the button (value 0).
        /// </summary>
        public void Release()
        {
            SetValue(0F);
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Button", StringComparison.OrdinalIgnoreCase) || base.MatchesLayout(layout);
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name, Key keyCode) : base(name)
        {
            this.keyCode = keyCode;
        }

        public Key keyCode { get; }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Key", StringComparison.OrdinalIgnoreCase) || base.MatchesLayout(layout);
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name)
        {
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Vector2", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name)
        {
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Stick", StringComparison.OrdinalIgnoreCase) || base.MatchesLayout(layout);
        }
    }

    /// <summary>
    /// Its value is made from its four buttons (right minus left, up minus down).
    /// </summary>
    public class DpadControl : Vector2Control
    {
        public DpadControl(string name) : base(name)
        {
            up = AddChild(new ButtonControl("up"));
            down = AddChild(new ButtonControl("down"));
            left = AddChild(new ButtonControl("left"));
            right = AddChild(new ButtonControl("right"));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public override Vector2 ReadValue()
        {
            return new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Dpad", StringComparison.OrdinalIgnoreCase) || base.MatchesLayout(layout);
        }
    }
}

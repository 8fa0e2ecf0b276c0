// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Pointer, Mouse, Touchscreen): pointing devices in screen pixels (origin bottom left). The host's side of the stand-in: MoveTo, Scroll, and the buttons' SetValue/Press/Release.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class Pointer : InputDevice
    {
        protected Pointer(string name) : base(name)
        {
            position = AddChild(new Vector2Control("position"));
            delta = AddChild(new Vector2Control("delta"));
            press = AddChild(new ButtonControl("press"));
        }

        public Vector2Control position { get; }

        public Vector2Control delta { get; }

        public ButtonControl press { get; }

        /// <summary>
        /// Host's side: moves the pointer; delta takes the move and goes back to zero afterwards
        /// without a notification, as between two frames.
        /// </summary>
        public void MoveTo(Vector2 newPosition)
        {
            Vector2 move = newPosition - position.ReadValue();
            position.SetValue(newPosition);
            delta.SetValue(move);
            delta.ResetValue();
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, "Pointer", System.StringComparison.OrdinalIgnoreCase) || base.MatchesLayout(layout);
        }
    }

    public class Mouse : Pointer
    {
        public Mouse() : base("Mouse")
        {
            scroll = AddChild(new Vector2Control("scroll"));
            leftButton = AddChild(new ButtonControl("leftButton"));
            rightButton = AddChild(new ButtonControl("rightButton"));
            middleButton = AddChild(new ButtonControl("middleButton"));
            forwardButton = AddChild(new ButtonControl("forwardButton"));
            backButton = AddChild(new ButtonControl("backButton"));
        }

        public static Mouse current { get; private set; }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        /// <summary>
        /// Host's side: turns the wheel; scroll goes back to zero afterwards without a notification.
        /// </summary>
        public void Scroll(Vector2 amount)
        {
            scroll.SetValue(amount);
            scroll.ResetValue();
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

        // press follows the buttons: it is down while any of them is.
        internal override void OnControlChanged(InputControl control)
        {
            if (control is ButtonControl && control != press)
            {
                bool anyPressed = leftButton.isPressed || rightButton.isPressed || middleButton.isPressed || forwardButton.isPressed || backButton.isPressed;
                press.SetValue(anyPressed ? 1F : 0F);
            }
        }
    }

    public class Touchscreen : Pointer
    {
        public Touchscreen() : base("Touchscreen")
        {
        }

        public static Touchscreen current { get; private set; }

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

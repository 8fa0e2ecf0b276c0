// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Gamepad): a standard gamepad. The host's side of the stand-in is its controls' SetValue/Press/Release.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Gamepad : InputDevice
    {
        public Gamepad() : base("Gamepad")
        {
            buttonSouth = AddChild(new ButtonControl("buttonSouth"));
            buttonEast = AddChild(new ButtonControl("buttonEast"));
            buttonWest = AddChild(new ButtonControl("buttonWest"));
            buttonNorth = AddChild(new ButtonControl("buttonNorth"));
            leftShoulder = AddChild(new ButtonControl("leftShoulder"));
            rightShoulder = AddChild(new ButtonControl("rightShoulder"));
            leftTrigger = AddChild(new ButtonControl("leftTrigger"));
            rightTrigger = AddChild(new ButtonControl("rightTrigger"));
            selectButton = AddChild(new ButtonControl("select"));
            startButton = AddChild(new ButtonControl("start"));
            leftStickButton = AddChild(new ButtonControl("leftStickPress"));
            rightStickButton = AddChild(new ButtonControl("rightStickPress"));
            dpad = AddChild(new DpadControl("dpad"));
            leftStick = AddChild(new StickControl("leftStick"));
            rightStick = AddChild(new StickControl("rightStick"));
        }

        public static Gamepad current { get; private set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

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

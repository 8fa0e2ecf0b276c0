// Stand-in for Coherent Gameface (cohtml.Net.MouseEventData, KeyEventData, EventModifiersState, EventMouseModifiersState): the input events a view receives.
namespace cohtml.Net
{
    public class EventModifiersState
    {
        public bool IsCtrlDown { get; set; }
        public bool IsAltDown { get; set; }
        public bool IsShiftDown { get; set; }
        public bool IsCapsOn { get; set; }
        public bool IsNumLockOn { get; set; }
        public bool IsMetaDown { get; set; }

        internal EventModifiersState Copy()
        {
            return (EventModifiersState)MemberwiseClone();
        }
    }

    public class EventMouseModifiersState
    {
        public bool IsLeftButtonDown { get; set; }
        public bool IsMiddleButtonDown { get; set; }
        public bool IsRightButtonDown { get; set; }
        public bool IsBackButtonDown { get; set; }
        public bool IsForwardButtonDown { get; set; }

        internal EventMouseModifiersState Copy()
        {
            return (EventMouseModifiersState)MemberwiseClone();
        }
    }

    public class MouseEventData
    {
        public enum EventType
        {
            MouseMove,
            MouseDown,
            MouseUp,
            MouseWheel
        }

        public enum MouseButton
        {
            Primary,
            Middle,
            Secondary,
            X1,
            X2
        }

        public EventType Type { get; set; }
        public MouseButton Button { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public float WheelX { get; set; }
        public float WheelY { get; set; }
        public EventModifiersState Modifiers { get; set; } = new EventModifiersState();
        public EventMouseModifiersState MouseModifiers { get; set; } = new EventMouseModifiersState();
    }

    public class KeyEventData
    {
        public enum EventType
        {
            KeyDown,
            KeyUp,
            Char
        }

        public enum EventLocation
        {
            Standard,
            Left,
            Right,
            Numpad
        }

        public int KeyCode { get; set; }
        public EventType Type { get; set; }
        public EventLocation Location { get; set; }
        public bool IsAutoRepeat { get; set; }
        public bool IsNumPad { get; set; }
        public bool IsSystemKey { get; set; }
        public EventModifiersState Modifiers { get; set; } = new EventModifiersState();
    }
}

// Stand-in for Coherent Gameface (cohtml.InputSystem.GenericInputEvent, MouseEventDataCached, KeyEventDataCached): the managed input events the game queues before handing them to a view.
using System;
using cohtml.Net;

namespace cohtml.InputSystem
{
    public class GenericInputEvent
    {
        [Flags]
        public enum InputEventType
        {
            Mouse = 1,
            Touch = 2,
            Key = 4,
            Gesture = 8
        }

        public InputEventType EventType { get; set; }
        public MouseEventDataCached MouseData { get; set; }
        public KeyEventDataCached KeyData { get; set; }
    }

    /// <summary>
    /// Converts to a fresh MouseEventData holding copies of its values and modifiers.
    /// </summary>
    public class MouseEventDataCached
    {
        public MouseEventData.EventType Type { get; set; }
        public MouseEventData.MouseButton Button { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public float WheelX { get; set; }
        public float WheelY { get; set; }
        public EventModifiersState Modifiers { get; set; } = new EventModifiersState();
        public EventMouseModifiersState MouseModifiers { get; set; } = new EventMouseModifiersState();

        public static implicit operator MouseEventData(MouseEventDataCached cached)
        {
            if (cached == null)
                return null;
            return new MouseEventData
            {
                Type = cached.Type,
                Button = cached.Button,
                X = cached.X,
                Y = cached.Y,
                WheelX = cached.WheelX,
                WheelY = cached.WheelY,
                Modifiers = cached.Modifiers?.Copy() ?? new EventModifiersState(),
                MouseModifiers = cached.MouseModifiers?.Copy() ?? new EventMouseModifiersState()
            };
        }
    }

    /// <summary>
    /// Converts to a fresh KeyEventData holding copies of its values and modifiers.
    /// </summary>
    public class KeyEventDataCached
    {
        public int KeyCode { get; set; }
        public KeyEventData.EventType Type { get; set; }
        public KeyEventData.EventLocation Location { get; set; }
        public bool IsAutoRepeat { get; set; }
        public bool IsNumPad { get; set; }
        public bool IsSystemKey { get; set; }
        public EventModifiersState Modifiers { get; set; } = new EventModifiersState();

        public static implicit operator KeyEventData(KeyEventDataCached cached)
        {
            if (cached == null)
                return null;
            return new KeyEventData
            {
                KeyCode = cached.KeyCode,
                Type = cached.Type,
                Location = cached.Location,
                IsAutoRepeat = cached.IsAutoRepeat,
                IsNumPad = cached.IsNumPad,
                IsSystemKey = cached.IsSystemKey,
                Modifiers = cached.Modifiers?.Copy() ?? new EventModifiersState()
            };
        }
    }
}

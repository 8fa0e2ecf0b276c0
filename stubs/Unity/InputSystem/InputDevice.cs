// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputDevice): a device, the root of its controls.
using System;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name)
        {
        }

        public int deviceId { get; internal set; }

        public bool added { get; internal set; }

        public override object ReadValueAsObject()
        {
            return null;
        }

        /// <summary>
        /// Makes this the device of its kind that <c>current</c> gives.
        /// </summary>
        public virtual void MakeCurrent()
        {
        }

        // Called when the device leaves the system.
        internal virtual void OnRemoved()
        {
        }

        // Called after one of the device's controls changed, before the actions run.
        internal virtual void OnControlChanged(InputControl control)
        {
        }

        internal override bool MatchesLayout(string layout)
        {
            return string.Equals(layout, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}

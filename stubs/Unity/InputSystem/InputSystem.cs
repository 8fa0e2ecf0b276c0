// Stand-in for Unity's Input System package (UnityEngine.InputSystem.InputSystem, InputDeviceChange): the devices present and the actions enabled. The host's side of the stand-in: AddDevice and RemoveDevice (as in the package's own test setup).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        private static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        private static int s_NextDeviceId = 1;

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(s_Devices.ToArray());

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>
        /// Host's side: a new device joins and becomes the current one of its kind.
        /// </summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.deviceId = s_NextDeviceId++;
            device.added = true;
            s_Devices.Add(device);
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        /// <summary>
        /// Host's side: the device leaves.
        /// </summary>
        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device))
                return;
            device.added = false;
            device.OnRemoved();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        internal static void AddEnabledAction(InputAction action)
        {
            s_EnabledActions.Add(action);
        }

        internal static void RemoveEnabledAction(InputAction action)
        {
            s_EnabledActions.Remove(action);
        }

        // The control and each control above it (below the device) perform the enabled actions
        // bound to them; a device that is not added performs nothing.
        internal static void OnControlChanged(InputControl control)
        {
            var device = control.device;
            if (device == null || !device.added)
                return;
            device.MakeCurrent();
            var actions = s_EnabledActions.ToArray();
            for (var c = control; c != null && c != device; c = c.parent)
            {
                foreach (var action in actions)
                {
                    if (action.enabled && action.Binds(c))
                        action.Perform(c);
                }
            }
            device.OnControlChanged(control);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Colossal.UI
{
    /// <summary>
    /// Feeds Input System gamepads to the UI as HTML5 standard gamepads. Each gamepad is registered
    /// with the UI system while connected, and any change of one of its controls sends its whole
    /// state again. The action is static, like those of the mouse and keyboard modules, so a new
    /// instance replaces the action of the previous one.
    /// </summary>
    public class UIGamepadModule : UIInputModule
    {
        /// <summary>
        /// Standard layout: face buttons, shoulders, triggers, select, start, stick presses and the
        /// four d-pad directions; axes are left X/Y and right X/Y.
        /// </summary>
        private const int kButtonCount = 16;
        private const int kAxisCount = 4;

        private static InputAction s_GamepadAction;

        /// <summary>
        /// Keyed by Input System device id, which is also the id the UI knows the gamepad by.
        /// </summary>
        private readonly Dictionary<int, GamepadMap> m_Gamepads = new Dictionary<int, GamepadMap>();

        public UIGamepadModule(UIInputSystem system) : base(system)
        {
            s_GamepadAction = new InputAction("COUI_ProcessGamepad", InputActionType.PassThrough, "<gamepad>/*");
            s_GamepadAction.performed += OnGamepadAction;
            foreach (var device in UnityEngine.InputSystem.InputSystem.devices)
            {
                if (device is Gamepad gamepad)
                    AddGamepad(gamepad);
            }
            UnityEngine.InputSystem.InputSystem.onDeviceChange += OnDeviceChange;
            Enable();
        }

        private void OnDeviceChange(InputDevice device, InputDeviceChange deviceChange)
        {
            if (!(device is Gamepad gamepad))
                return;

            switch (deviceChange)
            {
                case InputDeviceChange.Added:
                case InputDeviceChange.Reconnected:
                    AddGamepad(gamepad);
                    break;
                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                    RemoveGamepad(gamepad);
                    break;
            }
        }

        private void AddGamepad(Gamepad gamepad)
        {
            if (m_Gamepads.ContainsKey(gamepad.deviceId))
                return;
            var map = new GamepadMap((uint)gamepad.deviceId, gamepad.name, kButtonCount, kAxisCount);
            m_Gamepads.Add(gamepad.deviceId, map);
            RegisterNative(map);
            // The UI starts from the pad's current state rather than from all zeros.
            ReadState(gamepad, map);
            UpdateGamepadStateNative(map);
        }

        private void RemoveGamepad(Gamepad gamepad)
        {
            if (m_Gamepads.Remove(gamepad.deviceId))
                UnregisterNative((uint)gamepad.deviceId);
        }

        private void OnGamepadAction(InputAction.CallbackContext context)
        {
            if (context.control.device is Gamepad gamepad && m_Gamepads.TryGetValue(gamepad.deviceId, out var map))
            {
                ReadState(gamepad, map);
                UpdateGamepadStateNative(map);
            }
        }

        /// <summary>
        /// Buttons are read as analog values, so triggers report how far they are pressed. The
        /// Y axes are flipped, because up is negative for the UI and positive for the Input System.
        /// </summary>
        private static void ReadState(Gamepad gamepad, GamepadMap map)
        {
            var buttons = map.Buttons;
            buttons[0] = gamepad.buttonSouth.ReadValue();
            buttons[1] = gamepad.buttonEast.ReadValue();
            buttons[2] = gamepad.buttonWest.ReadValue();
            buttons[3] = gamepad.buttonNorth.ReadValue();
            buttons[4] = gamepad.leftShoulder.ReadValue();
            buttons[5] = gamepad.rightShoulder.ReadValue();
            buttons[6] = gamepad.leftTrigger.ReadValue();
            buttons[7] = gamepad.rightTrigger.ReadValue();
            buttons[8] = gamepad.selectButton.ReadValue();
            buttons[9] = gamepad.startButton.ReadValue();
            buttons[10] = gamepad.leftStickButton.ReadValue();
            buttons[11] = gamepad.rightStickButton.ReadValue();
            buttons[12] = gamepad.dpad.up.ReadValue();
            buttons[13] = gamepad.dpad.down.ReadValue();
            buttons[14] = gamepad.dpad.left.ReadValue();
            buttons[15] = gamepad.dpad.right.ReadValue();

            Vector2 leftStick = gamepad.leftStick.ReadValue();
            Vector2 rightStick = gamepad.rightStick.ReadValue();
            var axes = map.Axes;
            axes[0] = leftStick.x;
            axes[1] = -leftStick.y;
            axes[2] = rightStick.x;
            axes[3] = -rightStick.y;
        }

        public override void Enable()
        {
            s_GamepadAction.Enable();
            base.Enable();
        }

        public override void Disable()
        {
            s_GamepadAction.Disable();
            base.Disable();
        }

        public override void Dispose()
        {
            Disable();
            s_GamepadAction.performed -= OnGamepadAction;
            UnityEngine.InputSystem.InputSystem.onDeviceChange -= OnDeviceChange;
            foreach (var id in m_Gamepads.Keys)
                UnregisterNative((uint)id);
            m_Gamepads.Clear();
            base.Dispose();
        }
    }
}

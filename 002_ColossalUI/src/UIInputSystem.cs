/*
 * Collects mouse, keyboard and custom-module input into one queue and delivers it each frame to
 * the active UI view. Modules push GenericInputEvent items through EnqueueInputEvent.
 * DispatchInputEvents first lets the keyboard module add auto-repeat events, then drains the queue
 * into the view's MouseEvent and KeyEvent, then lets each registered module dispatch its own
 * input. An active IME composition string, kept between frames, holds back mouse events and every
 * key event except Char until the composition ends. Gamepad calls go straight to the native
 * system.
 */
using System;
using System.Collections.Generic;
using cohtml.InputSystem;
using cohtml.Net;
using Colossal.Logging;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;

namespace Colossal.UI
{
    public class UIInputSystem : IDisposable
    {
        /// <summary>
        /// Every flag the dispatcher accepts. Only Mouse and Key events are ever handled, so Touch
        /// and Gesture events are dequeued and dropped.
        /// </summary>
        private const GenericInputEvent.InputEventType AllInputEventTypes = GenericInputEvent.InputEventType.Mouse | GenericInputEvent.InputEventType.Touch | GenericInputEvent.InputEventType.Key | GenericInputEvent.InputEventType.Gesture;

        private UIKeyboardModule m_KeyboardModule;
        private UIMouseModule m_MouseModule;
        private UIGamepadModule m_GamepadModule;
        private UISystem m_UISystem;
        /// <summary>
        /// Whether mouse events were passed on the previous dispatch. DispatchInputEvents uses it
        /// to spot the frame where passing switches from on to off.
        /// </summary>
        private bool m_MouseEventPassed;

        public bool emulateBackspaceOnTextEvent
        {
            get => m_KeyboardModule.emulateBackspaceOnTextEvent;
            set => m_KeyboardModule.emulateBackspaceOnTextEvent = value;
        }

        /// <summary>
        /// True creates a gamepad module only if there is none, so an existing one is kept. False
        /// just clears the reference.
        /// </summary>
        public bool enableGamepadModule
        {
            set
            {
                if (value)
                {
                    if (m_GamepadModule == null)
                        m_GamepadModule = new UIGamepadModule(this);
                }
                else
                {
                    m_GamepadModule = null;
                }
            }
        }

        private List<UIInputModule> m_InputModules = new List<UIInputModule>();
        /// <summary>
        /// Filled by modules between frames and emptied by each dispatch to a live view.
        /// </summary>
        private Queue<GenericInputEvent> m_InputEvents = new Queue<GenericInputEvent>();
        /// <summary>
        /// Empty when no IME composition is in progress. Any non-empty value changes how dispatch
        /// filters events.
        /// </summary>
        private string m_ActiveIMEComposition = string.Empty;

        public UIInputSystem(UISystem uiSystem, bool enableGamepad = true)
        {
            m_UISystem = uiSystem;
            m_KeyboardModule = new UIKeyboardModule(this);
            // The mouse module is built with the keyboard module, so the keyboard module must
            // exist first.
            m_MouseModule = new UIMouseModule(this, m_KeyboardModule);
            if (enableGamepad)
                m_GamepadModule = new UIGamepadModule(this);
        }

        public void RegisterInputModule(UIInputModule module)
        {
            // Adding the same module twice has no effect. A module added here is only enabled by
            // the next Enable call.
            if (!m_InputModules.Contains(module))
                m_InputModules.Add(module);
        }

        public void UnregisterInputModule(UIInputModule module)
        {
            // Removal disables the module first, so it stops producing input before it leaves the
            // list.
            if (m_InputModules.Contains(module))
            {
                module.Disable();
                m_InputModules.Remove(module);
            }
        }

        public void Enable()
        {
            log.DebugFormat("UIInputSystem enabled");
            m_KeyboardModule.Enable();
            m_MouseModule.Enable();
            m_GamepadModule?.Enable();
            foreach (var module in m_InputModules)
                module.Enable();
        }

        public void Disable()
        {
            log.DebugFormat("UIInputSystem disabled");
            m_KeyboardModule.Disable();
            m_MouseModule.Disable();
            m_GamepadModule?.Disable();
            foreach (var module in m_InputModules)
                module.Disable();
        }

        public void EnqueueInputEvent(GenericInputEvent evt)
        {
            m_InputEvents.Enqueue(evt);
        }

        /// <summary>
        /// GenerateKeyEvents runs first so that held-key repeats join this frame's queue. With no
        /// active view nothing is dequeued, and queued events wait for a later call.
        /// </summary>
        public void DispatchInputEvents(bool passMouseEvent = true)
        {
            m_KeyboardModule.GenerateKeyEvents();
            var activeView = m_UISystem.activeUIView;
            if (activeView != null)
                DispatchInputEvents(activeView, passMouseEvent, true, AllInputEventTypes);
            foreach (var module in m_InputModules)
                module.DispatchCustomInput();
        }

        /// <summary>
        /// Returns early, without touching the queue, when there is no native view or the view
        /// refuses input and forceReceiveInput is false. The public overload always forces input.
        /// </summary>
        private void DispatchInputEvents(UIView uiView, bool passMouseEvent, bool forceReceiveInput = false, GenericInputEvent.InputEventType allInputEvents = AllInputEventTypes)
        {
            if (uiView == null || uiView.View == null || !(uiView.acceptsInput | forceReceiveInput))
                return;

            // The on-screen composition is cleared while events are replayed and restored after
            // the loop.
            if (!string.IsNullOrEmpty(m_ActiveIMEComposition))
                uiView.IMESetComposition(string.Empty, 0u, 0u);

            // Every queued event is removed, whether it is delivered or dropped by the filters
            // below.
            while (m_InputEvents.Count > 0)
            {
                var evt = m_InputEvents.Dequeue();
                var eventType = evt.EventType;
                if (eventType == GenericInputEvent.InputEventType.Mouse)
                {
                    // During an IME composition, or when passMouseEvent is false, mouse events are
                    // dequeued and discarded.
                    if ((allInputEvents & GenericInputEvent.InputEventType.Mouse) != 0 && passMouseEvent && string.IsNullOrEmpty(m_ActiveIMEComposition))
                    {
                        // Press and release events use the positions the mouse module recorded for
                        // them; every other mouse event uses the current pointer position.
                        if (evt.MouseData.Type == MouseEventData.EventType.MouseDown)
                            SetMousePosition(uiView, m_MouseModule.lastMouseDownPosition, evt.MouseData);
                        else if (evt.MouseData.Type == MouseEventData.EventType.MouseUp)
                            SetMousePosition(uiView, m_MouseModule.lastMouseUpPosition, evt.MouseData);
                        else
                            SetMousePosition(uiView, m_MouseModule.pointerScreenPosition, evt.MouseData);

                        if (string.IsNullOrEmpty(m_ActiveIMEComposition))
                            uiView.View.MouseEvent(evt.MouseData);
                    }
                }
                else if (eventType == GenericInputEvent.InputEventType.Key
                         && (allInputEvents & GenericInputEvent.InputEventType.Key) != 0
                         && (string.IsNullOrEmpty(m_ActiveIMEComposition) || evt.KeyData.Type == KeyEventData.EventType.Char))
                {
                    // During a composition only Char events get through, so the composed text
                    // still reaches the view.
                    uiView.View.KeyEvent(evt.KeyData);
                }
            }

            if (!string.IsNullOrEmpty(m_ActiveIMEComposition))
                uiView.IMESetComposition(m_ActiveIMEComposition, 0u, (uint)m_ActiveIMEComposition.Length);

            // On the first frame where mouse passing turns off, the view gets one
            // default-constructed mouse event. Later frames with passing still off send nothing.
            if (m_MouseEventPassed && !passMouseEvent)
            {
                var mouseEvent = new MouseEventData();
                uiView.View.MouseEvent(mouseEvent);
            }
            m_MouseEventPassed = passMouseEvent;
        }

        /// <summary>
        /// The composition is applied to the active view right away rather than queued. An empty
        /// string cancels the composition and also clears the stored state that dispatch checks.
        /// </summary>
        public void EnqueueIMECompositionEvent(IMECompositionString ime)
        {
            m_ActiveIMEComposition = ime.ToString();
            if (!string.IsNullOrEmpty(m_ActiveIMEComposition))
            {
                m_UISystem.activeUIView.IMESetComposition(m_ActiveIMEComposition, 0u, (uint)m_ActiveIMEComposition.Length);
                return;
            }
            m_UISystem.activeUIView.IMECancelComposition();
        }

        /// <summary>
        /// Converts a screen position into view pixels and flips the vertical axis. Example: on a
        /// 1920x1080 screen with a 1280x720 view, (960, 270) gives X = 960/1920*1280 = 640 and Y =
        /// (1 - 270/1080)*720 = 540.
        /// </summary>
        private static void SetMousePosition(UIView uiView, Vector2 mousePosition, MouseEventDataCached mouseData)
        {
            mouseData.X = (int)(mousePosition.x / Screen.width * uiView.width);
            mouseData.Y = (int)((1f - mousePosition.y / Screen.height) * uiView.height);
        }

        public void RegisterGamepad(uint id, string gamepad, uint axesCount, uint buttonsCount)
        {
            m_UISystem.nativeSystem.RegisterGamepad(id, gamepad, axesCount, buttonsCount);
            log.InfoFormat("Gamepad ID:({0}) registered", id);
        }

        public void UpdateGamepadState(uint id, float[] axes, float[] buttons)
        {
            m_UISystem.nativeSystem.UpdateGamepadState(id, axes, buttons);
        }

        public void UnregisterGamepad(uint id)
        {
            m_UISystem.nativeSystem.UnregisterGamepad(id);
            log.InfoFormat("Gamepad ID:({0}) unregistered", id);
        }

        /// <summary>
        /// Disposes the built-in modules and then every registered module. The list itself is left
        /// as it is.
        /// </summary>
        public void Dispose()
        {
            m_KeyboardModule.Dispose();
            m_MouseModule.Dispose();
            m_GamepadModule?.Dispose();
            foreach (var module in m_InputModules)
                module.Dispose();
        }

        private static ILog log = UIManager.log;
    }
}

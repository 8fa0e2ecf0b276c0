/*
 * Turns Unity Input System mouse activity into cohtml mouse events and queues them through the
 * base input module. The two pass-through actions, one bound to every mouse button and one to
 * every mouse vector control, are static, so only one instance owns them at a time. The
 * constructor disposes any earlier instance's actions and takes ownership. Button callbacks build
 * a new event for each press or release and record the pointer position. Move and scroll reuse two
 * events built once, refreshing their button and keyboard modifier state before each enqueue.
 */
using cohtml;
using cohtml.InputSystem;
using cohtml.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Colossal.UI
{
	public class UIMouseModule : UIInputModule
	{
		private const string kDeltaString = "delta";
		private const string kScrollString = "scroll";
		private const string kPressString = "press";
		private const short kSkipCallsNumber = 10;
		
		/// <summary>
		/// Scroll values are scaled and inverted before they are sent; a reading of (0, 120)
		/// becomes (0, -30).
		/// </summary>
		private const float kScrollMultiplier = -0.25f;
		
		private static InputAction s_MouseAction;
		private static InputAction s_MouseVectorAction;
		/// <summary>
		/// Instance whose constructor created the current static actions; Dispose compares against
		/// it so that only this instance tears them down.
		/// </summary>
		private static UIMouseModule s_Owner;
		/// <summary>
		/// Overwritten by every GetMouseModifiers call, so it holds the most recently sampled
		/// button state.
		/// </summary>
		private static EventMouseModifiersState s_MouseModifiers;

		/// <summary>
		/// Built once and queued again for every delta change; only its modifier fields are updated
		/// per event.
		/// </summary>
		private GenericInputEvent m_MouseMoveData;
		private GenericInputEvent m_MouseScrollData;

		public Vector2 lastMouseDownPosition { get; private set; }
		public Vector2 lastMouseUpPosition { get; private set; }

		/// <summary>
		/// Prefers the mouse, falls back to the primary touch position, and returns (0, 0) when
		/// neither device is present.
		/// </summary>
		public Vector2 pointerScreenPosition {
			get {
				if (Mouse.current != null)
				{
					return Mouse.current.position.ReadValue();
				}
				else if (Touchscreen.current != null)
				{
					return Touchscreen.current.position.ReadValue();
				}
				else
				{
					return Vector2.zero;
				}
			}
		}

		private UIKeyboardModule m_Keyboard;

		/// <summary>
		/// Enable is called last because it enables the static actions, which must already be
		/// created by then.
		/// </summary>
		public UIMouseModule(UIInputSystem system, UIKeyboardModule keyboard) : base(system)
		{
			m_Keyboard = keyboard;

			m_MouseMoveData = new GenericInputEvent()
			{
				EventType = GenericInputEvent.InputEventType.Mouse,
				MouseData = new MouseEventDataCached()
				{
					Type = MouseEventData.EventType.MouseMove,
				},
			};

			m_MouseScrollData = new GenericInputEvent()
			{
				EventType = GenericInputEvent.InputEventType.Mouse,
				MouseData = new MouseEventDataCached()
				{
					Type = MouseEventData.EventType.MouseWheel,
				},
			};

			// The previous instance's actions are disposed, so only the newest instance takes mouse
			// input.
			s_MouseAction?.Dispose();
			s_MouseVectorAction?.Dispose();
			s_Owner = this;

			// A pass-through action reports every value change, so performed fires on both press
			// and release of any mouse button.
			s_MouseAction = new("COUI_ProcessMouse", InputActionType.PassThrough, binding: "<mouse>/<button>");
			s_MouseAction.performed += OnMouseAction;

			s_MouseVectorAction = new("COUI_ProcessMouseVectors", InputActionType.PassThrough, binding: "<mouse>/<vector2>");
			s_MouseVectorAction.performed += OnMouseVectorAction;

			Enable();
		}

		private void OnMouseAction(InputAction.CallbackContext context)
		{
			// The mouse's aggregate press control also matches the button binding; skipping it
			// prevents a second event next to the one for the specific button.
			if (context.control.name == kPressString)
			{
				return;
			}

			GenericInputEvent buttonEvent = new GenericInputEvent()
			{
				EventType = GenericInputEvent.InputEventType.Mouse,
				MouseData = new MouseEventDataCached()
				{
					Type = context.control.IsPressed() ? MouseEventData.EventType.MouseDown : MouseEventData.EventType.MouseUp,
					MouseModifiers = GetMouseModifiers(),
					Modifiers = m_Keyboard?.GetKeyboardModifiers(),
					Button = context.control.name switch
					{
						"leftButton"    => MouseEventData.MouseButton.Primary,
						"middleButton"  => MouseEventData.MouseButton.Middle,
						"rightButton"   => MouseEventData.MouseButton.Secondary,
						"forwardButton" => MouseEventData.MouseButton.X2,
						"backButton"    => MouseEventData.MouseButton.X1,
						_               => MouseEventData.MouseButton.Primary,
					},
				},
			};

			EnqueueInputEvent(buttonEvent);
			// The position is read after enqueueing, so it is the pointer position when the
			// callback runs.
			SetLastPosition(buttonEvent.MouseData.Type);
		}

		private void OnPrimaryAction(InputAction.CallbackContext context)
		{
			GenericInputEvent pressEvent = new GenericInputEvent()
			{
				EventType = GenericInputEvent.InputEventType.Mouse,
				MouseData = new MouseEventDataCached()
				{
					Button = MouseEventData.MouseButton.Primary,
					Type = context.control.IsPressed() ? MouseEventData.EventType.MouseDown : MouseEventData.EventType.MouseUp,
					Modifiers = m_Keyboard?.GetKeyboardModifiers(),
				},
			};

			EnqueueInputEvent(pressEvent);
			SetLastPosition(pressEvent.MouseData.Type);
		}

		private void OnSecondaryAction(InputAction.CallbackContext context)
		{
			GenericInputEvent pressEvent = new GenericInputEvent()
			{
				EventType = GenericInputEvent.InputEventType.Mouse,
				MouseData = new MouseEventDataCached()
				{
					Button = MouseEventData.MouseButton.Secondary,
					Type = context.control.IsPressed() ? MouseEventData.EventType.MouseDown : MouseEventData.EventType.MouseUp,
					Modifiers = m_Keyboard?.GetKeyboardModifiers(),
				},
			};

			EnqueueInputEvent(pressEvent);
			SetLastPosition(pressEvent.MouseData.Type);
		}

		/// <summary>
		/// Only down and up events update a stored position; other event types leave both
		/// unchanged.
		/// </summary>
		private void SetLastPosition(MouseEventData.EventType eventType)
		{
			switch (eventType)
			{
				case MouseEventData.EventType.MouseDown:
					lastMouseDownPosition = pointerScreenPosition;
					break;
				case MouseEventData.EventType.MouseUp:
					lastMouseUpPosition = pointerScreenPosition;
					break;
			}
		}

		private EventMouseModifiersState GetMouseModifiers()
		{
			s_MouseModifiers = new EventMouseModifiersState()
			{
				IsLeftButtonDown = Mouse.current.leftButton.isPressed,
				IsMiddleButtonDown = Mouse.current.middleButton.isPressed,
				IsRightButtonDown = Mouse.current.rightButton.isPressed,
				IsBackButtonDown = Mouse.current.backButton.isPressed,
				IsForwardButtonDown = Mouse.current.forwardButton.isPressed,
			};

			return s_MouseModifiers;
		}

		/// <summary>
		/// Only the delta and scroll controls produce events; any other vector control, such as
		/// position, falls through both branches.
		/// </summary>
		private void OnMouseVectorAction(InputAction.CallbackContext context)
		{
			if (context.control.name == kDeltaString)
			{
				m_MouseMoveData.MouseData.MouseModifiers = GetMouseModifiers();
				// The keyboard module is optional, so keyboard modifiers keep their previous value
				// when it is absent.
				if (m_Keyboard != null)
				{
					m_MouseMoveData.MouseData.Modifiers = m_Keyboard.GetKeyboardModifiers();
				}

				EnqueueInputEvent(m_MouseMoveData);
			}
			else if (context.control.name == kScrollString)
			{
				m_MouseScrollData.MouseData.MouseModifiers = GetMouseModifiers();
				if (m_Keyboard != null)
				{
					m_MouseScrollData.MouseData.Modifiers = m_Keyboard.GetKeyboardModifiers();
				}
				
				ProcessScrollEvent();
			}
		}

		private void ProcessScrollEvent()
		{
			// The scroll amount is read from the device, not from the callback context.
			var value = Mouse.current.scroll.ReadValue();
			// The scroll control also reports its reset to zero; those readings are dropped so
			// that no empty wheel event is sent.
			if (value == Vector2.zero) return;

			value *= kScrollMultiplier;

			m_MouseScrollData.MouseData.WheelX = value.x;
			m_MouseScrollData.MouseData.WheelY = value.y;

			EnqueueInputEvent(m_MouseScrollData);
		}
		
		/// <summary>
		/// The static actions are enabled before the base module, so callbacks may arrive as soon
		/// as the base state becomes enabled.
		/// </summary>
		public override void Enable()
		{
			s_MouseAction.Enable();
			s_MouseVectorAction.Enable();
			base.Enable();
		}

		public override void Disable()
		{
			s_MouseAction.Disable();
			s_MouseVectorAction.Disable();
			base.Disable();
		}

		public override void Dispose()
		{
			// The handlers are detached after disabling so that no callback runs between the two
			// steps. An instance replaced by a newer one leaves the newer one's actions alone.
			if (s_Owner == this)
			{
				Disable();
				s_MouseAction.performed -= OnMouseAction;
				s_MouseVectorAction.performed -= OnMouseVectorAction;
				s_MouseAction.Dispose();
				s_MouseVectorAction.Dispose();
			}
			base.Dispose();
		}
	}
}

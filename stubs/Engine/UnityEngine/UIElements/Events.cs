// Stand-in for UI Toolkit (UnityEngine.UIElements): events, callbacks and their propagation through the element tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class EventBase : IDisposable
    {
        private static long s_NextTypeId;
        protected static long RegisterEventType() => ++s_NextTypeId;

        public virtual long eventTypeId => -1;
        public long timestamp { get; protected set; } = (long)(Time.realtimeSinceStartupAsDouble * 1000);
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        public Vector2 originalMousePosition { get; internal set; }

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        protected virtual void Init() { isPropagationStopped = isImmediatePropagationStopped = isDefaultPrevented = false; target = null; currentTarget = null; }
        /// <summary>
        /// Empty here, so disposing an event does nothing; Unity's Dispose returns the event to its
        /// pool.
        /// </summary>
        public virtual void Dispose() { }
        internal void ResetPropagation() { isPropagationStopped = false; isImmediatePropagationStopped = false; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        private static readonly long s_TypeId = RegisterEventType();
        public static long TypeId() => s_TypeId;
        public override long eventTypeId => s_TypeId;
        /// <summary>
        /// Allocates a new event on every call and pools nothing, unlike Unity, which reuses
        /// released instances. Init clears the stopped and prevented flags and both targets.
        /// </summary>
        public static T GetPooled()
        {
            var e = new T();
            e.Init();
            return e;
        }
    }

    // ---- Pointer and mouse ----------------------------------------------------------------------

    public static class PointerId
    {
        public const int mousePointerId = 0;
        public const int touchPointerIdBase = 1;
    }

    public static class PointerType
    {
        public const string mouse = "mouse";
        public const string touch = "touch";
        public const string pen = "pen";
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int button { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public bool isPrimary { get; set; } = true;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; } = 1;
        public float pressure { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }

        public static T GetPooled(Vector3 position, int button = 0)
        {
            var e = GetPooled();
            e.position = position;
            e.localPosition = position;
            e.button = button;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerStationaryEvent : PointerEventBase<PointerStationaryEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; }
    }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; }
    }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent> { }

    public sealed class PointerCaptureEvent : EventBase<PointerCaptureEvent> { public int pointerId { get; set; } }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public int pointerId { get; set; } }
    public sealed class MouseCaptureEvent : EventBase<MouseCaptureEvent> { }
    public sealed class MouseCaptureOutEvent : EventBase<MouseCaptureOutEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition { get; set; }
        public Vector2 mouseDelta { get; set; }
        public int clickCount { get; set; } = 1;
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public sealed class MouseOverEvent : MouseEventBase<MouseOverEvent> { }
    public sealed class MouseOutEvent : MouseEventBase<MouseOutEvent> { }
    public sealed class ContextClickEvent : MouseEventBase<ContextClickEvent> { }
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; }
    }
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        protected override void Init() { base.Init(); bubbles = false; }
    }
    public sealed class MouseEnterWindowEvent : MouseEventBase<MouseEnterWindowEvent> { }
    public sealed class MouseLeaveWindowEvent : MouseEventBase<MouseLeaveWindowEvent> { }
    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    // ---- Keyboard, focus, navigation -----------------------------------------------------------

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
        public FocusController focusController { get; set; }
    }
    /// <summary>
    /// Neither FocusEvent nor BlurEvent sets its flags here, so bubbles and tricklesDown both stay
    /// false. In Unity these events trickle down and only skip bubbling.
    /// </summary>
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }
    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }
    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; set; }
        public Vector2 move { get; set; }
    }

    // ---- Values, input, layout, panel ----------------------------------------------------------

    public interface IChangeEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public sealed class InputEvent : EventBase<InputEvent>
    {
        public string previousData { get; set; }
        public string newData { get; set; }
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }
    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent> { }
    public sealed class TooltipEvent : EventBase<TooltipEvent> { public string tooltip { get; set; } public Rect rect { get; set; } }

    public abstract class TransitionEventBase<T> : EventBase<T> where T : TransitionEventBase<T>, new()
    {
        public StylePropertyNameCollection stylePropertyNames { get; } = new StylePropertyNameCollection();
        public double elapsedTime { get; set; }
    }
    public sealed class StylePropertyNameCollection : List<StylePropertyName>
    {
        public bool Contains(string name) => Exists(n => n.ToString() == name);
    }
    public sealed class TransitionRunEvent : TransitionEventBase<TransitionRunEvent> { }
    public sealed class TransitionStartEvent : TransitionEventBase<TransitionStartEvent> { }
    public sealed class TransitionEndEvent : TransitionEventBase<TransitionEndEvent> { }
    public sealed class TransitionCancelEvent : TransitionEventBase<TransitionCancelEvent> { }

    // ---- Handlers --------------------------------------------------------------------------------

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public object UserArgs;
            public bool HasUserArgs;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        private List<Registration> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback must not be null");
            m_Callbacks ??= new List<Registration>();
            if (m_Callbacks.Exists(r => r.EventType == typeof(TEventType) && r.Callback == (Delegate)callback && r.Phase == useTrickleDown && !r.HasUserArgs)) return;
            m_Callbacks.Add(new Registration { EventType = typeof(TEventType), Callback = callback, Phase = useTrickleDown, Invoke = e => callback((TEventType)e) });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback must not be null");
            m_Callbacks ??= new List<Registration>();
            m_Callbacks.RemoveAll(r => r.EventType == typeof(TEventType) && r.Callback == (Delegate)callback && r.Phase == useTrickleDown && r.HasUserArgs);
            m_Callbacks.Add(new Registration
            {
                EventType = typeof(TEventType), Callback = callback, UserArgs = userArgs, HasUserArgs = true, Phase = useTrickleDown,
                Invoke = e => callback((TEventType)e, userArgs),
            });
        }

        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            EventCallback<TEventType> once = null;
            once = e => { UnregisterCallback(once, useTrickleDown); callback(e); };
            RegisterCallback(once, useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() =>
            m_Callbacks?.RemoveAll(r => r.EventType == typeof(TEventType) && r.Callback == (Delegate)callback && r.Phase == useTrickleDown);

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() =>
            m_Callbacks?.RemoveAll(r => r.EventType == typeof(TEventType) && r.Callback == (Delegate)callback && r.Phase == useTrickleDown);

        public bool HasTrickleDownHandlers() => m_Callbacks?.Exists(r => r.Phase == TrickleDown.TrickleDown) == true;
        public bool HasBubbleUpHandlers() => m_Callbacks?.Exists(r => r.Phase == TrickleDown.NoTrickleDown) == true;

        /// <summary>True when a callback for <typeparamref name="TEventType"/> is registered here.</summary>
        public bool HasCallback<TEventType>() => m_Callbacks?.Exists(r => r.EventType == typeof(TEventType)) == true;

        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (m_Callbacks == null) return;
            var type = evt.GetType();
            foreach (var r in m_Callbacks.ToArray())
            {
                if (r.EventType != type || r.Phase != phase) continue;
                if (!m_Callbacks.Contains(r)) continue;
                try { r.Invoke(evt); }
                catch (Exception e) { Debug.LogException(e); }
                if (evt.isImmediatePropagationStopped) break;
            }
        }

        /// <summary>Dispatches the event: trickle down from the root to the target, then bubble back up.</summary>
        public abstract void SendEvent(EventBase e);

        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            if (evt.propagationPhase == PropagationPhase.DefaultAction || evt.propagationPhase == PropagationPhase.DefaultActionAtTarget)
            {
                if (!evt.isDefaultPrevented) ExecuteDefaultAction(evt);
                return;
            }
            InvokeCallbacks(evt, evt.propagationPhase == PropagationPhase.TrickleDown ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown);
        }

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void RunDefaultActionAtTarget(EventBase evt) => ExecuteDefaultActionAtTarget(evt);
        internal void RunDefaultAction(EventBase evt) => ExecuteDefaultAction(evt);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }
        /// <summary>
        /// Calls SetFocus even when focusable is false, and ignores delegatesFocus; Unity's Focus
        /// only moves focus to an element that can grab it.
        /// </summary>
        public virtual void Focus() => focusController?.SetFocus(this);
        public virtual void Blur() { if (focusController?.focusedElement == this) focusController.SetFocus(null); }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Here focusedElement already holds the new element when all four events go out, and the
        /// old element gets Blur before FocusOut. Unity sends FocusOutEvent and FocusInEvent before
        /// the focus changes, and BlurEvent and FocusEvent after it.
        /// </summary>
        internal void SetFocus(Focusable element)
        {
            if (focusedElement == element) return;
            var old = focusedElement;
            focusedElement = element;
            if (old is VisualElement oldVe)
            {
                using (var e = BlurEvent.GetPooled()) { e.target = oldVe; e.relatedTarget = element; oldVe.SendEvent(e); }
                using (var e = FocusOutEvent.GetPooled()) { e.target = oldVe; e.relatedTarget = element; oldVe.SendEvent(e); }
            }
            if (element is VisualElement newVe)
            {
                using (var e = FocusEvent.GetPooled()) { e.target = newVe; e.relatedTarget = old; newVe.SendEvent(e); }
                using (var e = FocusInEvent.GetPooled()) { e.target = newVe; e.relatedTarget = old; newVe.SendEvent(e); }
            }
        }
    }
}

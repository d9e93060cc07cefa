// Stands in for Unity (UnityEngine.UIElements: events, callbacks and their dispatch).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Something events can be sent to.</summary>
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    /// <summary>Whether a callback runs while the event trickles down (before the target) or otherwise.</summary>
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    /// <summary>The stage of an event's trip through the tree.</summary>
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }

    /// <summary>A callback for one event type.</summary>
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>A callback for one event type that also receives the user data given at registration.</summary>
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    /// <summary>Base of every UI event: target, current target, propagation flags.</summary>
    public abstract class EventBase : IDisposable
    {
        /// <summary>The element the event was sent to.</summary>
        public IEventHandler target { get; set; }
        /// <summary>The element whose callbacks are running now.</summary>
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public long timestamp { get; private set; }
        /// <summary>True when the event climbs back up through the parents after the target.</summary>
        public bool bubbles { get; protected set; } = true;
        /// <summary>True when the parents see the event before the target.</summary>
        public bool tricklesDown { get; protected set; } = true;
        public virtual long eventTypeId => GetType().GetHashCode();

        protected EventBase()
        {
            timestamp = Environment.TickCount64;
        }

        public void StopPropagation() { isPropagationStopped = true; }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        /// <summary>Clears the flags so a pooled event can be sent again.</summary>
        protected virtual void Init()
        {
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            isPropagationStopped = false;
            isImmediatePropagationStopped = false;
            timestamp = Environment.TickCount64;
        }

        public virtual void Dispose() { }

        /// <summary>Called as each handler becomes the current target (pointer events re-localize).</summary>
        internal virtual void OnCurrentTargetChanged() { }
    }

    /// <summary>Typed event base; GetPooled hands out a fresh event (the stand-in keeps no pool).</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled()
        {
            T e = new T();
            e.Init();
            return e;
        }

        public override long eventTypeId => TypeId();

        public static long TypeId() => typeof(T).GetHashCode();
    }

    /// <summary>Holds callbacks and runs the dispatch of events sent to an element.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry
        {
            public Type EventType;
            public Delegate Callback;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
            public bool Removed;
        }

        private List<Entry> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Entry>();
            foreach (Entry x in callbacks)
            {
                if (x.EventType == typeof(TEventType) && x.Phase == useTrickleDown && Equals(x.Callback, callback)) return;
            }
            callbacks.Add(new Entry
            {
                EventType = typeof(TEventType), Callback = callback, Phase = useTrickleDown,
                Invoke = e => callback((TEventType)e)
            });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Entry>();
            callbacks.Add(new Entry
            {
                EventType = typeof(TEventType), Callback = callback, Phase = useTrickleDown,
                Invoke = e => callback((TEventType)e, userArgs)
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            RemoveCallback(typeof(TEventType), callback, useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            RemoveCallback(typeof(TEventType), callback, useTrickleDown);
        }

        private void RemoveCallback(Type type, Delegate callback, TrickleDown phase)
        {
            if (callbacks == null || callback == null) return;
            for (int i = callbacks.Count - 1; i >= 0; i--)
            {
                Entry x = callbacks[i];
                if (x.EventType == type && x.Phase == phase && Equals(x.Callback, callback))
                {
                    x.Removed = true;
                    callbacks.RemoveAt(i);
                }
            }
        }

        public bool HasTrickleDownHandlers() => HasHandlers(TrickleDown.TrickleDown);

        public bool HasBubbleUpHandlers() => HasHandlers(TrickleDown.NoTrickleDown);

        private bool HasHandlers(TrickleDown phase)
        {
            if (callbacks == null) return false;
            foreach (Entry x in callbacks) if (x.Phase == phase) return true;
            return false;
        }

        /// <summary>Runs this element's callbacks of one phase for the event.</summary>
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (callbacks == null || callbacks.Count == 0) return;
            Type type = evt.GetType();
            Entry[] snapshot = callbacks.ToArray();
            foreach (Entry x in snapshot)
            {
                if (x.Removed || x.Phase != phase || !x.EventType.IsAssignableFrom(type)) continue;
                x.Invoke(evt);
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        /// <summary>Runs the callbacks for an event at this element (as its current target).</summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            evt.currentTarget = this;
            evt.OnCurrentTargetChanged();
            if (evt.propagationPhase == PropagationPhase.TrickleDown) InvokeCallbacks(evt, TrickleDown.TrickleDown);
            else if (evt.propagationPhase == PropagationPhase.BubbleUp) InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
            else if (evt.propagationPhase == PropagationPhase.AtTarget)
            {
                InvokeCallbacks(evt, TrickleDown.TrickleDown);
                if (!evt.isImmediatePropagationStopped) InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
            }
        }

        /// <summary>The chain of handlers from the root down to this one (this one last).</summary>
        internal abstract List<CallbackEventHandler> PropagationPath();

        /// <summary>Sends the event now: trickle down from the root, the target, then bubble up.</summary>
        public virtual void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            var path = PropagationPath();
            int last = path.Count - 1;
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = 0; i < last && !e.isPropagationStopped; i++) path[i].HandleEvent(e);
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                path[last].HandleEvent(e);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = last - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].HandleEvent(e);
            }
            e.propagationPhase = PropagationPhase.None;
        }
    }

    /// <summary>Modifier keys held during an input event.</summary>
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    /// <summary>Events that fire at one element only and never bubble (enter/leave, focus, panel and geometry events).</summary>
    public abstract class TargetOnlyEvent<T> : EventBase<T> where T : TargetOnlyEvent<T>, new()
    {
        protected TargetOnlyEvent()
        {
            bubbles = false;
        }
    }

    /// <summary>Base of pointer events: positions, button, pointer id, modifiers.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        /// <summary>The button that changed (0 left, 1 right, 2 middle), -1 for none.</summary>
        public int button { get; set; } = -1;
        /// <summary>Position in panel space.</summary>
        public Vector3 position { get; set; }
        /// <summary>Position in the current target's space.</summary>
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;

        /// <summary>An event at a panel position (left button by default).</summary>
        public static T GetPooled(Vector2 panelPosition, int button = 0, int clickCount = 1, EventModifiers modifiers = EventModifiers.None)
        {
            T e = GetPooled();
            e.position = panelPosition;
            e.localPosition = panelPosition;
            e.button = button;
            e.clickCount = clickCount;
            e.modifiers = modifiers;
            return e;
        }

        protected override void Init()
        {
            base.Init();
            pointerId = 0;
            button = -1;
            position = default;
            localPosition = default;
            deltaPosition = default;
        }

        /// <summary>Keeps localPosition in the space of whichever element is handling the event.</summary>
        internal override void OnCurrentTargetChanged()
        {
            if (currentTarget is VisualElement ve) localPosition = ve.WorldToLocal(position);
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    /// <summary>The pointer entered an element (does not bubble).</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; }
    }

    /// <summary>The pointer left an element (does not bubble).</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; }
    }

    /// <summary>Mouse wheel: delta in lines (y positive scrolls down).</summary>
    public sealed class WheelEvent : PointerEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    /// <summary>Base of key events: key code, typed character, modifiers.</summary>
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    /// <summary>The element's layout rectangle changed.</summary>
    public sealed class GeometryChangedEvent : TargetOnlyEvent<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { tricklesDown = false; }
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

    /// <summary>The element joined a panel.</summary>
    public sealed class AttachToPanelEvent : TargetOnlyEvent<AttachToPanelEvent>
    {
        public AttachToPanelEvent() { tricklesDown = false; }
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    /// <summary>The element left its panel.</summary>
    public sealed class DetachFromPanelEvent : TargetOnlyEvent<DetachFromPanelEvent>
    {
        public DetachFromPanelEvent() { tricklesDown = false; }
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    /// <summary>Base of focus events: the element on the other side of the change.</summary>
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
    }

    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { bubbles = false; } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { bubbles = false; } }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    /// <summary>A field's value changed from previousValue to newValue.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }
}

// Stand-in for the engine's UI Toolkit events: pointer, click and value-change events, sent to a target and
// bubbled up its parents.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        internal bool immediatePropagationStopped;

        /// <summary>Stops the event here: no further callback on this element or any parent runs.</summary>
        public void StopImmediatePropagation()
        {
            immediatePropagationStopped = true;
        }
    }

    public abstract class PointerEventBase : EventBase
    {
        /// <summary>The button that changed: 0 left, 1 right, -1 none (a move).</summary>
        public int button { get; internal set; }

        public Vector2 position { get; internal set; }

        public Vector2 deltaPosition { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase
    {
    }

    public sealed class PointerUpEvent : PointerEventBase
    {
    }

    public sealed class ClickEvent : EventBase
    {
    }

    public sealed class ChangeEvent<T> : EventBase
    {
        internal ChangeEvent(T newValue)
        {
            this.newValue = newValue;
        }

        public T newValue { get; }
    }
}

// Stand-in for the engine's UI Toolkit element tree: names, classes, queries, inline style, events, enabled state,
// mouse capture and focus, written from what the game's scripts call.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly List<(Type type, Action<EventBase> callback)> callbacks = new List<(Type, Action<EventBase>)>();
        private readonly InlineStyle inlineStyle = new InlineStyle();

        /// <summary>Set on a document's root element only.</summary>
        internal Panel rootPanel;

        public VisualElement()
        {
            resolvedStyle = new ResolvedStyle(this);
            styleSheets = new VisualElementStyleSheetSet();
        }

        public string name { get; set; }

        public string tooltip { get; set; }

        public VisualElement parent { get; private set; }

        public IStyle style => inlineStyle;

        public IResolvedStyle resolvedStyle { get; }

        public VisualElementStyleSheetSet styleSheets { get; }

        public PickingMode pickingMode { get; set; }

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        /// <summary>The panel of the document this element is in; null while it is in none.</summary>
        public IPanel panel => attachedPanel;

        internal Panel attachedPanel => parent == null ? rootPanel : parent.attachedPanel;

        internal IReadOnlyList<string> classList => classes;

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        internal void Clear()
        {
            foreach (var child in children)
            {
                child.parent = null;
            }
            children.Clear();
        }

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className))
            {
                classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            classes.Remove(className);
        }

        public bool ClassListContains(string className) => classes.Contains(className);

        public void SetEnabled(bool value)
        {
            enabledSelf = value;
        }

        /// <summary>Draws (and picks) this element above its siblings.</summary>
        public void BringToFront()
        {
            if (parent == null)
            {
                return;
            }
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void Focus()
        {
            var p = attachedPanel;
            if (p != null)
            {
                p.focusedElement = this;
            }
        }

        public void CaptureMouse()
        {
            var p = attachedPanel;
            if (p != null)
            {
                p.mouseCapture = this;
            }
        }

        public bool HasMouseCapture() => attachedPanel?.mouseCapture == this;

        public void ReleaseMouse()
        {
            var p = attachedPanel;
            if (p != null && p.mouseCapture == this)
            {
                p.mouseCapture = null;
            }
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            callbacks.Add((typeof(TEventType), evt => callback((TEventType)evt)));
        }

        /// <summary>The first element of type T at or under this one (depth first) matching the name and class given.</summary>
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            return Query<T>(name, className).First();
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            var found = new List<T>();
            Collect(this, name, className, found);
            return new UQueryBuilder<T>(found);
        }

        private static void Collect<T>(VisualElement e, string name, string className, List<T> found) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                found.Add(t);
            }
            foreach (var child in e.children)
            {
                Collect(child, name, className, found);
            }
        }

        /// <summary>True when neither this element nor any parent has display none.</summary>
        internal bool displayedInHierarchy => inlineStyle.display.value != DisplayStyle.None && (parent == null || parent.displayedInHierarchy);

        /// <summary>
        /// Sends the event to this element, then up its parents; StopImmediatePropagation ends it. A Button raises
        /// clicked when a ClickEvent reaches it. An exception in a callback is logged and ends only that callback.
        /// </summary>
        internal void Dispatch(EventBase evt)
        {
            for (var e = this; e != null; e = e.parent)
            {
                foreach (var (type, callback) in e.callbacks.ToArray())
                {
                    if (!type.IsInstanceOfType(evt))
                    {
                        continue;
                    }
                    try
                    {
                        callback(evt);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                    if (evt.immediatePropagationStopped)
                    {
                        return;
                    }
                }
                if (evt is ClickEvent && e is Button button)
                {
                    button.RaiseClicked();
                }
            }
        }

        private sealed class ResolvedStyle : IResolvedStyle
        {
            private readonly VisualElement owner;

            public ResolvedStyle(VisualElement owner)
            {
                this.owner = owner;
            }

            public float left => Layout.Offset(owner).x;

            public float top => Layout.Offset(owner).y;
        }
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> matches;

        internal UQueryBuilder(List<T> matches)
        {
            this.matches = matches;
        }

        public T First() => matches.Count > 0 ? matches[0] : null;

        public T AtIndex(int index) => index >= 0 && index < matches.Count ? matches[index] : null;

        public UQueryBuilder<T> Where(Func<T, bool> predicate) => new UQueryBuilder<T>(matches.FindAll(m => predicate(m)));
    }

    /// <summary>The style sheets added to an element; the stand-in keeps them but does not apply their rules.</summary>
    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> sheets = new List<StyleSheet>();

        internal VisualElementStyleSheetSet()
        {
        }

        public void Add(StyleSheet styleSheet)
        {
            sheets.Add(styleSheet);
        }
    }
}

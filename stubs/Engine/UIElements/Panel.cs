// Stand-in for the engine's UI Toolkit panel: picking on a plain layout (the root fills the Screen; an element has a
// box when placed absolutely, or when given both width and height), mouse capture and focus.
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        /// <summary>The deepest displayed, pickable element whose box holds the point (panel pixels, y down); null if none.</summary>
        VisualElement Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        private readonly VisualElement root;

        internal VisualElement mouseCapture;
        internal VisualElement focusedElement;

        internal Panel(VisualElement root)
        {
            this.root = root;
        }

        public VisualElement Pick(Vector2 point) => Pick(root, point);

        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.value == DisplayStyle.None)
            {
                return null;
            }
            // Later children draw over earlier ones, so they are tried first.
            for (var i = e.children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(e.children[i], point);
                if (hit != null)
                {
                    return hit;
                }
            }
            if (e.pickingMode == PickingMode.Position && Layout.TryGetBox(e, out var box) && box.Contains(point))
            {
                return e;
            }
            return null;
        }
    }

    internal readonly struct Box
    {
        internal Box(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        internal float x { get; }
        internal float y { get; }
        internal float width { get; }
        internal float height { get; }

        internal Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        internal bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    /// <summary>
    /// The plain layout: a top element (a document's root) fills the Screen. An absolute element covers the box its
    /// left/top/right/bottom/width/height give within its parent's area (pixels, or percent of the parent's width or
    /// height), moved by its translate. A relative element has a box only with both width and height, at its parent's
    /// corner offset by left/top. An element without a box lays its children out in its parent's area.
    /// </summary>
    internal static class Layout
    {
        internal static bool TryGetBox(VisualElement e, out Box box)
        {
            if (e.parent == null)
            {
                box = new Box(0f, 0f, Screen.width, Screen.height);
                return true;
            }

            var area = Area(e.parent);
            var s = e.style;
            float x, y, w, h;
            if (s.position.value == Position.Absolute)
            {
                if (!Span(s.left, s.right, s.width, area.width, out x, out w) || !Span(s.top, s.bottom, s.height, area.height, out y, out h))
                {
                    box = default;
                    return false;
                }
            }
            else
            {
                if (!s.width.isSet || !s.height.isSet)
                {
                    box = default;
                    return false;
                }
                w = s.width.value.Resolve(area.width);
                h = s.height.value.Resolve(area.height);
                x = s.left.isSet ? s.left.value.Resolve(area.width) : 0f;
                y = s.top.isSet ? s.top.value.Resolve(area.height) : 0f;
            }

            if (s.translate.isSet)
            {
                x += s.translate.value.x.Resolve(w);
                y += s.translate.value.y.Resolve(h);
            }
            box = new Box(area.x + x, area.y + y, w, h);
            return true;
        }

        /// <summary>The area an element's children are laid out in: its own box, or its parent's area.</summary>
        internal static Box Area(VisualElement e)
        {
            if (TryGetBox(e, out var box))
            {
                return box;
            }
            return Area(e.parent);
        }

        /// <summary>The element's left and top within its parent's area, before translate (what resolvedStyle reads).</summary>
        internal static Vector2 Offset(VisualElement e)
        {
            if (e.parent == null)
            {
                return new Vector2(0f, 0f);
            }
            var area = Area(e.parent);
            var s = e.style;
            if (s.position.value == Position.Absolute
                && Span(s.left, s.right, s.width, area.width, out var x, out _)
                && Span(s.top, s.bottom, s.height, area.height, out var y, out _))
            {
                return new Vector2(x, y);
            }
            return new Vector2(s.left.isSet ? s.left.value.Resolve(area.width) : 0f, s.top.isSet ? s.top.value.Resolve(area.height) : 0f);
        }

        /// <summary>Start and size along one axis from the near edge, far edge and size; false when the size is unknown.</summary>
        private static bool Span(StyleLength near, StyleLength far, StyleLength size, float extent, out float start, out float length)
        {
            float n = near.isSet ? near.value.Resolve(extent) : 0f;
            if (size.isSet)
            {
                length = size.value.Resolve(extent);
                start = !near.isSet && far.isSet ? extent - far.value.Resolve(extent) - length : n;
                return true;
            }
            if (near.isSet && far.isSet)
            {
                length = extent - n - far.value.Resolve(extent);
                start = n;
                return true;
            }
            start = n;
            length = 0f;
            return false;
        }
    }
}

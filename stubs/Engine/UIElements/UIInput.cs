// Stand-in's UI input: what the console (and the tests) use in place of a screen, mouse and keyboard. Not part of the
// engine's API.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Reads the displayed UI and acts on elements as a user would. Every action is refused (false) when the element is
    /// not displayed or is disabled, itself or through a parent.
    /// </summary>
    internal static class UIInput
    {
        /// <summary>The enabled live documents, topmost (highest sortingOrder) first.</summary>
        internal static List<UIDocument> Documents()
        {
            return Object.FindAll<UIDocument>().Where(d => d.enabled).OrderByDescending(d => d.sortingOrder).ToList();
        }

        /// <summary>A document's displayed elements, root first then depth first, with their depth (the root's is 0).</summary>
        internal static IEnumerable<(VisualElement element, int depth)> Displayed(UIDocument document)
        {
            var found = new List<(VisualElement, int)>();
            Walk(document.rootVisualElement, 0, found);
            return found;
        }

        private static void Walk(VisualElement e, int depth, List<(VisualElement, int)> found)
        {
            if (e.style.display.value == DisplayStyle.None)
            {
                return;
            }
            found.Add((e, depth));
            foreach (var child in e.children)
            {
                Walk(child, depth + 1, found);
            }
        }

        /// <summary>The first displayed element of that name, searching the topmost document first; null if none.</summary>
        internal static VisualElement Find(string name)
        {
            foreach (var document in Documents())
            {
                foreach (var (element, _) in Displayed(document))
                {
                    if (element.name == name)
                    {
                        return element;
                    }
                }
            }
            return null;
        }

        /// <summary>One line: type, name, .classes, its text/label/value, and "(disabled)" when it takes no input.</summary>
        internal static string Describe(VisualElement e)
        {
            var line = new StringBuilder(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name))
            {
                line.Append(' ').Append(e.name);
            }
            foreach (var className in e.classList)
            {
                line.Append(" .").Append(className);
            }
            switch (e)
            {
                case TextElement t:
                    Quote(line, t.text);
                    break;
                case TextField f:
                    Quote(line, f.label);
                    Quote(line, f.isPasswordField ? new string(f.maskChar, f.value?.Length ?? 0) : f.value);
                    break;
                case Toggle t:
                    Quote(line, t.label);
                    Quote(line, t.text);
                    line.Append(t.value ? " [x]" : " [ ]");
                    break;
                case DropdownField d:
                    Quote(line, d.label);
                    Quote(line, d.value);
                    line.Append(" (").Append(string.Join(" | ", d.choices ?? new List<string>())).Append(')');
                    break;
                case Slider s:
                    Quote(line, s.label);
                    line.Append(' ').Append(s.value).Append(" in ").Append(s.lowValue).Append("..").Append(s.highValue);
                    break;
                case ProgressBar p:
                    Quote(line, p.title);
                    line.Append(' ').Append(p.value).Append(" in ").Append(p.lowValue).Append("..").Append(p.highValue);
                    break;
                case ListView l:
                    line.Append(" selected ").Append(l.selectedIndex);
                    break;
            }
            if (e.style.position.value == Position.Absolute)
            {
                var at = e.resolvedStyle;
                line.Append(" at (").Append(Mathf.RoundToInt(at.left)).Append(", ").Append(Mathf.RoundToInt(at.top)).Append(')');
            }
            if (!e.enabledInHierarchy)
            {
                line.Append(" (disabled)");
            }
            return line.ToString();
        }

        private static void Quote(StringBuilder line, string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                line.Append(" \"").Append(text).Append('"');
            }
        }

        /// <summary>Pointer down and up (left button) then a click, each sent to the element and bubbled up.</summary>
        internal static bool Click(VisualElement element)
        {
            if (!TakesInput(element))
            {
                return false;
            }
            var at = Layout.Area(element).center;
            element.Dispatch(new PointerDownEvent { button = 0, position = at });
            Receiver(element).Dispatch(new PointerUpEvent { button = 0, position = at });
            element.Dispatch(new ClickEvent());
            return true;
        }

        /// <summary>Types text into the field: its value changes, with a change event.</summary>
        internal static bool Fill(TextField field, string text)
        {
            if (!TakesInput(field))
            {
                return false;
            }
            field.value = text;
            return true;
        }

        internal static bool Flip(Toggle toggle)
        {
            if (!TakesInput(toggle))
            {
                return false;
            }
            toggle.value = !toggle.value;
            return true;
        }

        /// <summary>Chooses entry index of a DropdownField, or selects item index of a ListView.</summary>
        internal static bool Choose(VisualElement element, int index)
        {
            if (!TakesInput(element))
            {
                return false;
            }
            switch (element)
            {
                case DropdownField dropdown when dropdown.choices != null && index >= 0 && index < dropdown.choices.Count:
                    dropdown.index = index;
                    return true;
                case ListView list:
                    return list.Select(index);
                default:
                    return false;
            }
        }

        /// <summary>Moves the slider to value (kept within its range).</summary>
        internal static bool Slide(Slider slider, float value)
        {
            if (!TakesInput(slider))
            {
                return false;
            }
            slider.value = value;
            return true;
        }

        /// <summary>
        /// Pointer down (left button) at the element's centre, one move by (dx, dy) and pointer up; while an element
        /// holds the mouse capture, the move and up go to it.
        /// </summary>
        internal static bool Drag(VisualElement element, float dx, float dy)
        {
            if (!TakesInput(element))
            {
                return false;
            }
            var start = Layout.Area(element).center;
            var end = new Vector2(start.x + dx, start.y + dy);
            element.Dispatch(new PointerDownEvent { button = 0, position = start });
            Receiver(element).Dispatch(new PointerMoveEvent { button = -1, position = end, deltaPosition = new Vector2(dx, dy) });
            Receiver(element).Dispatch(new PointerUpEvent { button = 0, position = end });
            return true;
        }

        private static bool TakesInput(VisualElement element) => element.displayedInHierarchy && element.enabledInHierarchy;

        private static VisualElement Receiver(VisualElement element) => element.attachedPanel?.mouseCapture ?? element;
    }
}

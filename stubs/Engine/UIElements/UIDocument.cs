// Stand-in for the engine's UI documents and UI assets: UIDocument (a root element from the moment it is added),
// PanelSettings, VisualTreeAsset read from a UXML file, and StyleSheet read from a USS file.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        /// <summary>
        /// The root is made with the component, whether or not panelSettings is set; in Unity,
        /// rootVisualElement reads null until the document is enabled with panel settings.
        /// </summary>
        private VisualElement root = NewRoot();
        private VisualTreeAsset sourceAsset;

        public VisualElement rootVisualElement => root;

        /// <summary>Documents with a higher order are drawn above the others.</summary>
        public float sortingOrder { get; set; }

        public PanelSettings panelSettings { get; set; }

        /// <summary>Setting it replaces what the root holds with a clone of the asset's tree.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                root.Clear();
                value?.CloneTree(root);
            }
        }

        private static VisualElement NewRoot()
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.rootPanel = new Panel(element);
            return element;
        }

        /// <summary>A copy made by Instantiate gets a tree of its own.</summary>
        internal override void ResetState()
        {
            base.ResetState();
            root = NewRoot();
            sourceAsset?.CloneTree(root);
        }

        private void OnDestroy()
        {
            root.rootPanel = null;
        }
    }

    /// <summary>Shared display settings of documents; the stand-in's documents need none of its values.</summary>
    public class PanelSettings : Object
    {
    }

    public class StyleSheet : Object
    {
        internal string text { get; private set; }

        protected internal override void LoadFromFile(string path)
        {
            // Only the raw text is kept and no rule is parsed or applied, unlike Unity, which
            // imports the sheet into selectors and properties.
            text = File.ReadAllText(path);
            name = Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>
    /// A UXML view. Each tag makes the control of that name with its name, class, text, label, value, low-value,
    /// high-value and a style attribute of position, display and box lengths; namespaces, Style tags and other
    /// attributes are ignored.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        private XElement document;

        protected internal override void LoadFromFile(string path)
        {
            document = XDocument.Load(path).Root;
            name = Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// This method is internal here, while Unity's CloneTree(VisualElement) is public; Unity
        /// also offers Instantiate(), which this stub lacks.
        /// </summary>
        internal void CloneTree(VisualElement target)
        {
            foreach (var child in document.Elements())
            {
                var element = Create(child);
                if (element != null)
                {
                    target.Add(element);
                }
            }
        }

        private VisualElement Create(XElement node)
        {
            VisualElement element;
            switch (node.Name.LocalName)
            {
                case "VisualElement": element = new VisualElement(); break;
                case "Label": element = new Label(); break;
                case "Button": element = new Button(); break;
                case "TextField": element = new TextField(); break;
                case "Toggle": element = new Toggle(); break;
                case "DropdownField": element = new DropdownField(); break;
                case "Slider": element = new Slider(); break;
                case "ProgressBar": element = new ProgressBar(); break;
                case "ListView": element = new ListView(); break;
                case "Style": return null;
                default:
                    Debug.LogWarning($"{name}.uxml: unknown element <{node.Name.LocalName}> skipped");
                    return null;
            }

            element.name = (string)node.Attribute("name");
            foreach (var className in ((string)node.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                element.AddToClassList(className);
            }
            ApplyStyle(element, (string)node.Attribute("style"));

            var text = (string)node.Attribute("text");
            var label = (string)node.Attribute("label");
            var value = (string)node.Attribute("value");
            switch (element)
            {
                case TextElement textElement when text != null:
                    textElement.text = text;
                    break;
                case TextField field:
                    field.label = label;
                    field.SetValueWithoutNotify(value ?? string.Empty);
                    break;
                case Toggle toggle:
                    toggle.label = label;
                    toggle.text = text;
                    toggle.SetValueWithoutNotify(value == "true");
                    break;
                case DropdownField dropdown:
                    dropdown.label = label;
                    dropdown.SetValueWithoutNotify(value);
                    break;
                case Slider slider:
                    slider.label = label;
                    slider.lowValue = Number(node, "low-value", slider.lowValue);
                    slider.highValue = Number(node, "high-value", slider.highValue);
                    slider.SetValueWithoutNotify(Number(node, "value", slider.value));
                    break;
                case ProgressBar bar:
                    bar.title = (string)node.Attribute("title");
                    bar.lowValue = Number(node, "low-value", bar.lowValue);
                    bar.highValue = Number(node, "high-value", bar.highValue);
                    bar.value = Number(node, "value", bar.value);
                    break;
            }

            foreach (var child in node.Elements())
            {
                var childElement = Create(child);
                if (childElement != null)
                {
                    element.Add(childElement);
                }
            }
            return element;
        }

        /// <summary>Reads "property: value;" pairs for position, display and the box lengths (px or %); others are ignored.</summary>
        private static void ApplyStyle(VisualElement element, string style)
        {
            if (string.IsNullOrWhiteSpace(style))
            {
                return;
            }
            var s = element.style;
            foreach (var declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = declaration.Split(':', 2);
                if (parts.Length != 2)
                {
                    continue;
                }
                var property = parts[0].Trim();
                var value = parts[1].Trim();
                switch (property)
                {
                    case "position": s.position = value == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "display": s.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "left": s.left = LengthOf(value); break;
                    case "top": s.top = LengthOf(value); break;
                    case "right": s.right = LengthOf(value); break;
                    case "bottom": s.bottom = LengthOf(value); break;
                    case "width": s.width = LengthOf(value); break;
                    case "height": s.height = LengthOf(value); break;
                }
            }
        }

        private static Length LengthOf(string value)
        {
            if (value.EndsWith("%"))
            {
                return Length.Percent(Number(value.TrimEnd('%')));
            }
            // A keyword such as auto reaches float.Parse and throws a FormatException here, while
            // Unity's inline styles accept auto for these lengths.
            return new Length(Number(value.EndsWith("px") ? value.Substring(0, value.Length - 2) : value));
        }

        private static float Number(string text) => float.Parse(text.Trim(), CultureInfo.InvariantCulture);

        private static float Number(XElement node, string attribute, float fallback)
        {
            var text = (string)node.Attribute(attribute);
            return text == null ? fallback : Number(text);
        }
    }
}

// Stand-in for the engine's UI Toolkit controls (Label, Button, TextField, Toggle, DropdownField, Slider,
// ProgressBar, ListView), written from what the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum SelectionType
    {
        None,
        Single,
        Multiple
    }

    public abstract class TextElement : VisualElement
    {
        public string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label(string text = "")
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        internal void RaiseClicked()
        {
            if (clicked == null)
            {
                return;
            }
            foreach (Action handler in clicked.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }

    /// <summary>A control holding a value: setting a different value sends a ChangeEvent, SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<TValueType> : VisualElement
    {
        private TValueType current;

        public string label { get; set; }

        public TValueType value
        {
            get => current;
            set
            {
                var previous = current;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<TValueType>.Default.Equals(previous, current))
                {
                    Dispatch(new ChangeEvent<TValueType>(current));
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            current = newValue;
        }

        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<TValueType>> callback)
        {
            RegisterCallback(callback);
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField()
        {
            SetValueWithoutNotify(string.Empty);
        }

        public bool isPasswordField { get; set; }

        public char maskChar { get; set; } = '*';
    }

    public class Toggle : BaseField<bool>
    {
        /// <summary>The text beside the check box (label is the field's caption).</summary>
        public string text { get; set; }
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }

        public float highValue { get; set; } = 10f;

        /// <summary>Keeps the value within lowValue..highValue.</summary>
        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Math.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
        }
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();

        /// <summary>The position of value in choices, -1 when it is not one of them; setting it chooses that entry.</summary>
        public int index
        {
            get => choices == null || value == null ? -1 : choices.IndexOf(value);
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class ProgressBar : VisualElement
    {
        public float lowValue { get; set; }

        public float highValue { get; set; } = 100f;

        public float value { get; set; }

        public string title { get; set; }
    }

    /// <summary>
    /// A list of one element per item of itemsSource, made by makeItem and filled by bindItem on Rebuild; single
    /// selection (made through UIInput) raises selectionChanged with the selected item.
    /// </summary>
    public class ListView : VisualElement
    {
        public IList itemsSource { get; set; }

        public Func<VisualElement> makeItem { get; set; }

        public Action<VisualElement, int> bindItem { get; set; }

        public float fixedItemHeight { get; set; }

        public SelectionType selectionType { get; set; } = SelectionType.Single;

        public int selectedIndex { get; private set; } = -1;

        public event Action<IEnumerable<object>> selectionChanged;

        /// <summary>Makes and binds the item elements again from itemsSource and clears the selection.</summary>
        public void Rebuild()
        {
            Clear();
            selectedIndex = -1;
            if (itemsSource == null || makeItem == null)
            {
                return;
            }
            for (var i = 0; i < itemsSource.Count; i++)
            {
                var item = makeItem();
                bindItem?.Invoke(item, i);
                Add(item);
            }
        }

        /// <summary>Selects the item at index; false when selection is off or the index is outside itemsSource.</summary>
        internal bool Select(int index)
        {
            if (selectionType == SelectionType.None || itemsSource == null || index < 0 || index >= itemsSource.Count)
            {
                return false;
            }
            if (index == selectedIndex)
            {
                return true;
            }
            selectedIndex = index;
            var selection = new List<object> { itemsSource[index] };
            try
            {
                selectionChanged?.Invoke(selection);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return true;
        }
    }
}

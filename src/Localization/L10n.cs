/*
 * Resolves keys from the "UserInterface" string table and keeps UI Toolkit text in step with the
 * selected locale. UI does the lookup and falls back to the key itself. Each Apply variant writes
 * the result once into a label's text, a button's text or another element's tooltip, then adds a
 * SelectedLocaleChanged handler that repeats the write.
 */
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UIElements;

namespace Assets.Scripts.Localization
{
    /// <summary>Convenience layer over the Unity Localization package.</summary>
    public static class L10n
    {
        /// <summary>Get a localized string from the UserInterface table by key.</summary>
        public static string UI(string key)
        {
            // Any exception from the lookup is swallowed and the key is returned, so a failing
            // lookup shows the raw key, e.g. "settings.fps", instead of throwing to the caller.
            try
            {
                var stringDatabase = LocalizationSettings.StringDatabase;
                var locale = LocalizationSettings.SelectedLocale;
                if (stringDatabase == null || locale == null)
                {
                    return key;
                }

                // FallbackBehavior.UseProjectSettings lets the project's locale fallback settings
                // decide what a missing entry resolves to.
                return stringDatabase.GetLocalizedString(
                    "UserInterface",
                    key,
                    locale,
                    FallbackBehavior.UseProjectSettings);
            }
            catch
            {
                return key;
            }
        }

        /// <summary>Bind live localization to a UI Toolkit element. Updates automatically when locale changes.</summary>
        public static void Apply(VisualElement element, string key)
        {
            // Label is tested before Button; an element that is neither gets the string as a
            // tooltip instead of visible text, and null is ignored.
            if (element is Label label)
            {
                Apply(label, key);
            }
            else if (element is Button button)
            {
                Apply(button, key);
            }
            else if (element != null)
            {
                ApplyTooltip(element, key);
            }
        }

        public static void Apply(Label label, string key)
        {
            if (label == null)
            {
                return;
            }

            // With no selected locale the current text is left unchanged rather than overwritten
            // with the raw key.
            void Refresh()
            {
                if (LocalizationSettings.SelectedLocale == null)
                {
                    return;
                }
                label.text = UI(key);
            }

            Refresh();
            // The handler captures the label and key, so the text is rewritten on every later
            // locale change for as long as the handler stays subscribed.
            LocalizationSettings.SelectedLocaleChanged += _ => Refresh();
        }

        public static void Apply(Button button, string key)
        {
            if (button == null)
            {
                return;
            }

            void Refresh()
            {
                if (LocalizationSettings.SelectedLocale == null)
                {
                    return;
                }
                button.text = UI(key);
            }

            Refresh();
            LocalizationSettings.SelectedLocaleChanged += _ => Refresh();
        }

        public static void ApplyTooltip(VisualElement element, string key)
        {
            if (element == null)
            {
                return;
            }

            void Refresh()
            {
                if (LocalizationSettings.SelectedLocale == null)
                {
                    return;
                }
                element.tooltip = UI(key);
            }

            Refresh();
            LocalizationSettings.SelectedLocaleChanged += _ => Refresh();
        }
    }
}

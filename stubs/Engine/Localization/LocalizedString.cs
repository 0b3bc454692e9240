// Stand-in for the engine's LocalizedString: a table entry whose text follows the selected locale.
using System;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        readonly string tableReference;
        readonly string tableEntryReference;
        Action<string> stringChanged;

        public LocalizedString(string tableReference, string tableEntryReference)
        {
            this.tableReference = tableReference;
            this.tableEntryReference = tableEntryReference;
        }

        /// <summary>
        /// A new handler gets the current text at once when a locale is selected (else when one is), and every
        /// handler gets the new text at each locale change.
        /// </summary>
        public event Action<string> StringChanged
        {
            add
            {
                if (value == null)
                {
                    return;
                }
                if (stringChanged == null)
                {
                    LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
                }
                stringChanged += value;
                if (LocalizationSettings.SelectedLocale != null)
                {
                    value(Lookup(LocalizationSettings.SelectedLocale));
                }
            }
            remove
            {
                stringChanged -= value;
                if (stringChanged == null)
                {
                    LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
                }
            }
        }

        /// <summary>The text in the selected locale, or in the project locale (en) while none is selected.</summary>
        public string GetLocalizedString()
        {
            return Lookup(LocalizationSettings.SelectedLocale ?? LocalizationSettings.ProjectLocale);
        }

        void OnSelectedLocaleChanged(Locale locale)
        {
            if (locale != null)
            {
                stringChanged?.Invoke(Lookup(locale));
            }
        }

        string Lookup(Locale locale)
        {
            return LocalizationSettings.StringDatabase.GetLocalizedString(
                tableReference, tableEntryReference, locale, FallbackBehavior.UseProjectSettings);
        }
    }
}

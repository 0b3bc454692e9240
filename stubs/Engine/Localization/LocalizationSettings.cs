// Stand-in for the engine's Localization settings: the project's locales are en (also the fallback) and pl; no
// locale is selected until the game selects one; the string tables are read from <out>/Localization/*.csv.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        internal static readonly Locale ProjectLocale = new Locale("en");

        static readonly LocalesProvider availableLocales = new LocalesProvider(ProjectLocale, new Locale("pl"));
        static readonly LocalizedStringDatabase stringDatabase = new LocalizedStringDatabase();
        static Locale selectedLocale;

        /// <summary>Raised after SelectedLocale changes; a failing handler is logged and the others still run.</summary>
        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase
        {
            get { return stringDatabase; }
        }

        public static LocalesProvider AvailableLocales
        {
            get { return availableLocales; }
        }

        /// <summary>Loads the string tables (once); done when they are read, Failed if they cannot be.</summary>
        public static AsyncOperationHandle InitializationOperation
        {
            get { return stringDatabase.Initialize(); }
        }

        public static Locale SelectedLocale
        {
            get { return selectedLocale; }
            set
            {
                if (value == selectedLocale)
                {
                    return;
                }
                selectedLocale = value;

                var handlers = SelectedLocaleChanged;
                if (handlers == null)
                {
                    return;
                }
                foreach (Action<Locale> handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(value);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Tests: back to no selected locale, without raising SelectedLocaleChanged. Subscribers are kept, as the
        /// settings outlive every scene and some callers subscribe once per process.
        /// </summary>
        internal static void Reset()
        {
            selectedLocale = null;
        }
    }

    public class LocalesProvider
    {
        internal LocalesProvider(params Locale[] locales)
        {
            Locales = new List<Locale>(locales);
        }

        public List<Locale> Locales { get; }
    }
}

/*
 * Resolves a key synchronously from the "UserInterface" or "Errors" table by building a fresh
 * LocalizedString on each call; unlike L10n.UI, nothing here catches failures or substitutes the
 * key.
 */
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

namespace Assets.Scripts.Localization
{
    /// <summary>Raw LocalizedString-based helper.</summary>
    public static class LocalizationService
    {
        public static string UserInterface(string key)
        {
            return new LocalizedString("UserInterface", key).GetLocalizedString();
        }

        public static string Errors(string key)
        {
            return new LocalizedString("Errors", key).GetLocalizedString();
        }
    }
}

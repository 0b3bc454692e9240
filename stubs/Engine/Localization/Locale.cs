// Stand-in for the engine's Localization locales: a locale is known by its code ("en", "pl").
namespace UnityEngine.Localization
{
    public class Locale
    {
        internal Locale(string code)
        {
            Identifier = new LocaleIdentifier(code);
        }

        public LocaleIdentifier Identifier { get; }
    }

    public struct LocaleIdentifier
    {
        internal LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}

// Stand-in for the engine's Localization fallback setting: the project falls back to its en locale.
namespace UnityEngine.Localization.Tables
{
    public enum FallbackBehavior
    {
        UseProjectSettings
    }
}

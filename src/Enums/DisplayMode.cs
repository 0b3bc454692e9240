/*
 * Three window display modes, each pinned to an explicit integer from 0 to 2.
 */
namespace Assets.Scripts.Enums
{
    public enum DisplayMode
    {
        ExclusiveFullscreen = 0,
        BorderlessFullscreen = 1,
        Windowed = 2
    }
}

/*
 * Holds three constant scene-name strings for the main menu, lobby and game.
 */
namespace Assets.Scripts.Core
{
    public static class SceneNames
    {
        public const string MainMenu = "MainMenu";
        public const string Lobby = "Lobby";
        public const string Game = "Game";
    }
}

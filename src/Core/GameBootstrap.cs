namespace Assets.Scripts.Core
{
    /// <summary>
    /// Static carrier passed between scene loads on the client. Holds values
    /// that must survive a scene transition.
    /// </summary>
    public static class GameBootstrap
    {
        /// <summary>
        /// Static field, so it keeps its value across scene loads; it stays null until something
        /// assigns it.
        /// </summary>
        public static string SelectedCharacterId;
    }
}

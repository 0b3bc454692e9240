/*
 * Registers the scene builders, then runs the player starting at the main menu.
 */
using Assets.Scripts.Core;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            GameScenes.Register();
            EngineConsole.Run(SceneNames.MainMenu);
        }
    }
}

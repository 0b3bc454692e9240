using Assets.Scripts.Models;
using UnityEngine;

namespace Assets.Scripts.Configuration
{
    /// <summary>
    /// Reads Resources/config.{environment}.json.
    /// Call <see cref="Load"/> from your bootstrap scene / startup object before using URLs.
    /// </summary>
    public static class ApplicationConfiguration
    {
        private static ApplicationConfigurationData configurationData;

        /// <summary>
        /// Loads config.{environment}.json from Resources (no extension on resource path).
        /// Safe to call more than once.
        /// </summary>
        public static void Load()
        {
            string env = GetEnvironment();
            string resourceName = "config." + env;
            TextAsset textAsset = Resources.Load<TextAsset>(resourceName);
            // A missing resource leaves any earlier data in place; on a first call it stays null,
            // and the URL getters then throw.
            if (textAsset == null)
            {
                return;
            }

            // JsonUtility fills only fields whose names match the JSON keys exactly; absent keys
            // leave fields at their defaults.
            configurationData = JsonUtility.FromJson<ApplicationConfigurationData>(textAsset.text);
        }

        public static string ApiBaseUrl => configurationData.apiBaseUrl;

        public static string WebBaseUrl => configurationData.webBaseUrl;

        public static string WebSocketUrlIscaroth => configurationData.websocketUrlIscaroth;

        private static string GetEnvironment()
        {
            // Always "prod", so only config.prod.json is ever looked up.
            return "prod";
        }
    }
}

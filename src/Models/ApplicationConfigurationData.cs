/*
 * Serializable holder for the API base, web base and websocket endpoint URL strings.
 */
namespace Assets.Scripts.Models
{
    [System.Serializable]
    public class ApplicationConfigurationData
    {
        public string apiBaseUrl;
        public string webBaseUrl;

        public string websocketUrlIscaroth;
    }
}

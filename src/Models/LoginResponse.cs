/*
 * Serializable response holding only the token string.
 */
namespace Assets.Scripts.Models
{
    [System.Serializable]
    public class LoginResponse
    {
        public string token;
    }
}

/*
 * Serializable email and password pair; the field names are the serialized names.
 */
namespace Assets.Scripts.Models
{
    [System.Serializable]
    public class LoginRequest
    {
        public string email;
        public string password;
    }
}

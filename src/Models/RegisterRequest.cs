/*
 * Serializable registration form with credentials, password confirmation, a newsletter opt-in and
 * two acceptance flags, named in PascalCase.
 */
namespace Assets.Scripts.Models
{
    [System.Serializable]
    public class RegisterRequest
    {
        public string Email;
        public string Password;
        public string ConfirmPassword;
        public bool WantsNewsletter;
        public bool AcceptRules;
        public bool AcceptPrivacyPolicy;
    }
}

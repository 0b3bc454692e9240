/*
 * Remembers the login email and a remember-me flag in PlayerPrefs; Save sets both, Clear removes
 * both, and each write is flushed immediately. Load yields an empty string when no email is
 * stored.
 */
using UnityEngine;

namespace Assets.Scripts.Core
{
    public static class CredentialsStorage
    {
        private const string EmailKey = "remember_email";
        private const string RememberMeKey = "remember_me";

        public static void Save(string email)
        {
            PlayerPrefs.SetString(EmailKey, email ?? string.Empty);
            PlayerPrefs.SetInt(RememberMeKey, 1);
            PlayerPrefs.Save();
        }

        public static void Load(out string email)
        {
            email = PlayerPrefs.GetString(EmailKey, string.Empty);
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(EmailKey);
            PlayerPrefs.DeleteKey(RememberMeKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// HasCredentials checks only the email key, while IsRememberMeEnabled reads the flag,
        /// defaulting to off.
        /// </summary>
        public static bool HasCredentials => PlayerPrefs.HasKey(EmailKey);
        public static bool IsRememberMeEnabled => PlayerPrefs.GetInt(RememberMeKey, 0) == 1;
    }
}

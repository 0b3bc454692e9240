/*
 * Keeps the login token in PlayerPrefs under one key, flushing to disk on every save and clear.
 */
using UnityEngine;

namespace Assets.Scripts.Auth
{
    public static class TokenStorage
    {
        private const string Key = "auth_token";

        public static void Save(string token)
        {
            // Null becomes empty, the same value Get returns when nothing is stored.
            PlayerPrefs.SetString(Key, token ?? string.Empty);
            PlayerPrefs.Save();
        }

        public static string Get()
        {
            return PlayerPrefs.GetString(Key, string.Empty);
        }

        public static void Clear()
        {
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }
    }
}

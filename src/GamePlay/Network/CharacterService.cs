/*
 * Wraps the character endpoints of ApiClient: list the caller's characters, create one by name and
 * server, and delete one by id. Each method returns ApiClient's coroutine unstarted, so the caller
 * must run it.
 */
using System;
using System.Collections;

namespace Assets.Scripts.GamePlay.Network
{
    public static class CharacterService
    {
        [Serializable]
        public class CreateCharacterRequestBody
        {
            public string Name;
            public string Server;
        }

        [Serializable]
        public class CharacterData
        {
            public Guid CharacterId;
            public string AccountId;
            public string Name;
            public string Server;
            public DateTimeOffset CreatedAt;
        }

        public static IEnumerator GetMyCharacters(Action<ApiClient.ApiResult<CharacterData[]>> callback)
        {
            return ApiClient.Get<CharacterData[]>("characters", callback);
        }

        public static IEnumerator CreateCharacter(string name, string server, Action<ApiClient.ApiResult<CharacterData>> callback)
        {
            var req = new CreateCharacterRequestBody
            {
                Name = name,
                Server = server
            };
            // Posts to the same "characters" path that GetMyCharacters reads; the two differ only
            // by HTTP method.
            return ApiClient.Post<CreateCharacterRequestBody, CharacterData>("characters", req, callback);
        }

        public static IEnumerator DeleteCharacter(Guid characterId, Action<ApiClient.ApiResult<string>> callback)
        {
            // Asks for a string result, so the reply is passed through raw instead of being
            // parsed; the Guid appears in its default hyphenated form.
            return ApiClient.Delete<string>($"characters/{characterId}", callback);
        }
    }
}

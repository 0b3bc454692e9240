/*
 * Wraps the login call: Login builds the request and returns the IEnumerator from ApiClient.Post
 * for the caller to run as a coroutine, and its callback stores a returned token with TokenStorage
 * before calling onSuccess. Logout only removes the stored token.
 */
using System;
using System.Collections;
using Assets.Scripts.GamePlay.Network;
using Assets.Scripts.Models;

namespace Assets.Scripts.Auth
{
    public static class AuthService
    {
        public static IEnumerator Login(string email, string password, Action<string> onSuccess, Action<string> onErrorKey)
        {
            var body = new LoginRequest { email = email, password = password };

            return ApiClient.Post<LoginRequest, LoginResponse>(
                "auth/login",
                body,
                (ApiClient.ApiResult<LoginResponse> result) =>
                {
                    // A success that carries no token is treated as a failure and reported through
                    // onErrorKey with the result's error code.
                    if (result.IsSuccess && !string.IsNullOrEmpty(result.Data?.token))
                    {
                        TokenStorage.Save(result.Data.token);
                        onSuccess?.Invoke(result.Data.token);
                    }
                    else
                    {
                        onErrorKey?.Invoke(result.ErrorCode);
                    }
                }
            );
        }

        public static void Logout()
        {
            TokenStorage.Clear();
        }
    }
}

/*
 * Sends JSON requests to the game's HTTP API as Unity coroutines and reports each outcome through
 * a single callback carrying an ApiResult. Post, Get and Delete only prepare arguments and hand
 * off to Send. Send builds the URL under /api/, adds language and bearer-token headers and waits
 * for the response. It then either parses the body into TResponse or works out an error code.
 * Nothing is sent until the returned IEnumerator is run, for example with StartCoroutine.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Localization.Settings;
using Newtonsoft.Json;
using Assets.Scripts.Auth;
using Assets.Scripts.Models;
using Assets.Scripts.Configuration;

namespace Assets.Scripts.GamePlay.Network
{
    public static class ApiClient
    {
        private const int RequestTimeoutSeconds = 10;

        /// <summary>
        /// Used only when the configured base URL is null.
        /// </summary>
        public static string BaseUrl => ApplicationConfiguration.ApiBaseUrl ?? "http://localhost:5000";

        public class ApiResult<TResponse>
        {
            public bool IsSuccess;
            public long StatusCode;
            public TResponse Data;
            public string ErrorCode;
            public string RawBody;
        }

        /// <summary>
        /// The body is serialized here at call time, before the coroutine runs; a null body is sent
        /// as an empty JSON object.
        /// </summary>
        public static IEnumerator Post<TRequest, TResponse>(string relativePath, TRequest requestBody, Action<ApiResult<TResponse>> callback)
        {
            string json = JsonConvert.SerializeObject(requestBody != null ? requestBody : new object());
            return Send("POST", relativePath, json, callback);
        }

        public static IEnumerator Get<TResponse>(string relativePath, Action<ApiResult<TResponse>> callback)
        {
            return Send("GET", relativePath, null, callback);
        }

        public static IEnumerator Delete<TResponse>(string relativePath, Action<ApiResult<TResponse>> callback)
        {
            return Send("DELETE", relativePath, null, callback);
        }

        static IEnumerator Send<TResponse>(string method, string relativePath, string jsonBody, Action<ApiResult<TResponse>> callback)
        {
            string url = BaseUrl.TrimEnd('/') + "/api/" + relativePath.TrimStart('/');

            using UnityWebRequest req = new UnityWebRequest(url, method);

            // Get and Delete pass null here, so they send no upload body.
            if (jsonBody != null)
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
                req.uploadHandler = new UploadHandlerRaw(bodyRaw);
            }
            req.downloadHandler = new DownloadHandlerBuffer();
            req.timeout = RequestTimeoutSeconds;

            req.SetRequestHeader("Content-Type", "application/json");
            
            string lang = LocalizationSettings.SelectedLocale != null
                ? LocalizationSettings.SelectedLocale.Identifier.Code
                : "en";
            req.SetRequestHeader("Accept-Language", lang);

            // Read through the replaceable GetAccessToken delegate; the Authorization header is
            // skipped when it returns null or empty.
            string token = GetAccessToken?.Invoke();
            if (!string.IsNullOrEmpty(token))
                req.SetRequestHeader("Authorization", "Bearer " + token);

            yield return req.SendWebRequest();

            var result = new ApiResult<TResponse>
            {
                StatusCode = req.responseCode,
                RawBody = req.downloadHandler?.text
            };

            // Success needs both a transport-level success and a status code below 300.
            if (req.result == UnityWebRequest.Result.Success && req.responseCode < 300)
            {
                try
                {
                    // A string TResponse receives the raw body unparsed, so it succeeds even when
                    // the body is not JSON.
                    if (typeof(TResponse) == typeof(string))
                    {
                        result.Data = (TResponse)(object)result.RawBody;
                    }
                    else
                    {
                        result.Data = JsonConvert.DeserializeObject<TResponse>(result.RawBody);
                    }
                    result.IsSuccess = true;
                }
                catch
                {
                    // A body that cannot be deserialized into TResponse turns a successful HTTP
                    // call into a failure with error_parse.
                    result.IsSuccess = false;
                    result.ErrorCode = "error_parse";
                }
            }
            else
            {
                try
                {
                    // A server-supplied error code wins; a body that fails to parse is ignored,
                    // and the code falls through to the status mapping below.
                    var err = JsonConvert.DeserializeObject<ErrorResponse>(result.RawBody);
                    
                    if (!string.IsNullOrEmpty(err?.ErrorCode))
                        result.ErrorCode = err.ErrorCode;
                }
                catch { }

                if (string.IsNullOrEmpty(result.ErrorCode))
                {
                    // For example, a 403 without a parseable error code ends as error_server, as
                    // does any other status not matched above.
                    if (req.result == UnityWebRequest.Result.ConnectionError)
                        result.ErrorCode = "error_connection";
                    else if (req.responseCode == 404)
                        result.ErrorCode = "error_not_found";
                    else if (req.responseCode == 400)
                        result.ErrorCode = "error_bad_request";
                    else if (req.responseCode >= 500)
                        result.ErrorCode = "error_server";
                    else
                        result.ErrorCode = "error_server";
                }
            }

            // Invoked once, on success and on failure alike.
            callback?.Invoke(result);
        }

        /// <summary>
        /// Public and writable, so the token source can be swapped; by default it reads
        /// TokenStorage.Get.
        /// </summary>
        public static Func<string> GetAccessToken = () => TokenStorage.Get();
    }
}

// Tests of the game's web requests (AuthService, ApiClient, CharacterService) against the stand-in game server,
// which the fixture starts as a child process on loopback (http://localhost:5000, as config.prod.json says).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.GamePlay.Network;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Game.Tests
{
    public sealed class GameServerFixture : IDisposable
    {
        Process server;

        public void Start()
        {
            if (server != null)
            {
                return;
            }
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Built by the test project's reference to stubs/GameServer.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "GameServer", "bin"), "GameServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\"")
            {
                WorkingDirectory = Path.GetDirectoryName(dll),
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            using var http = new HttpClient();
            for (int i = 0; i < 200 && !server.HasExited; i++)
            {
                try
                {
                    http.GetAsync("http://localhost:5000/api/characters").Wait();
                    return;
                }
                catch (AggregateException)
                {
                    Task.Delay(100).Wait();
                }
            }
            throw new InvalidOperationException("the stand-in game server did not start");
        }

        public void Stop()
        {
            if (server == null)
            {
                return;
            }
            server.Kill(true);
            server.WaitForExit();
            server.Dispose();
            server = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class NetworkTests : IClassFixture<GameServerFixture>
    {
        class Host : MonoBehaviour
        {
        }

        const string Email = "test@example.com";
        const string Password = "secret123";

        readonly GameServerFixture server;
        readonly Host host;

        public NetworkTests(GameServerFixture server)
        {
            this.server = server;
            server.Start();
            TestEngine.Reset();
            ApplicationConfiguration.Load();
            host = new GameObject("requests").AddComponent<Host>();
        }

        void Run(IEnumerator coroutine, Func<bool> done)
        {
            host.StartCoroutine(coroutine);
            Assert.True(TestEngine.Until(done, 1200));
        }

        ApiClient.ApiResult<T> Call<T>(Func<Action<ApiClient.ApiResult<T>>, IEnumerator> request)
        {
            ApiClient.ApiResult<T> result = null;
            Run(request(r => result = r), () => result != null);
            return result;
        }

        string SignIn()
        {
            string token = null;
            Run(AuthService.Login(Email, Password, t => token = t, e => Assert.Fail(e)), () => token != null);
            return token;
        }

        [Fact]
        public void Login_StoresTokenAndHandsItOn_WrongPasswordGivesServerErrorCode()
        {
            string token = SignIn();
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal(token, TokenStorage.Get());

            string error = null;
            Run(AuthService.Login(Email, "wrong", t => Assert.Fail("signed in"), e => error = e), () => error != null);
            Assert.Equal("error_invalid_credentials", error);
        }

        [Fact]
        public void ApiClient_SendsBearerToken()
        {
            SignIn();
            Assert.Equal(200, Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).StatusCode);

            TokenStorage.Save("not-a-token");
            Assert.Equal(401, Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).StatusCode);
            TokenStorage.Clear();
            var anonymous = Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters);
            Assert.Equal(401, anonymous.StatusCode);
            Assert.False(anonymous.IsSuccess);
        }

        [Fact]
        public void ApiClient_MapsNotFoundAndUnparsableReplies()
        {
            Assert.Equal("error_not_found", Call<string>(cb => ApiClient.Get("no-such-route", cb)).ErrorCode);

            // The delete answers plain text, which is no character.
            SignIn();
            var created = Call<CharacterService.CharacterData>(cb => CharacterService.CreateCharacter("Parse" + Guid.NewGuid().ToString("N")[..6], "Iscaroth", cb));
            var parsed = Call<CharacterService.CharacterData>(cb => ApiClient.Delete("characters/" + created.Data.CharacterId, cb));
            Assert.Equal(200, parsed.StatusCode);
            Assert.Equal("error_parse", parsed.ErrorCode);
        }

        [Fact]
        public void ApiClient_WithoutServer_MapsRefusalAndSendsLocale()
        {
            server.Stop();
            Assert.Equal("error_connection", Call<string>(cb => ApiClient.Get("characters", cb)).ErrorCode);

            bool selected = false;
            Run(SelectLocale("pl", () => selected = true), () => selected);
            TokenStorage.Save("abc");
            // A one-shot listener in the server's place records what the client sends.
            var listener = new TcpListener(IPAddress.Loopback, 5000);
            listener.Start();
            try
            {
                Task<string> head = Task.Run(() =>
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    using NetworkStream stream = client.GetStream();
                    var text = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!text.ToString().Contains("\r\n\r\n"))
                    {
                        text.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n[]");
                    stream.Write(reply, 0, reply.Length);
                    return text.ToString();
                });
                Assert.True(Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).IsSuccess);
                Assert.Contains("Accept-Language: pl\r\n", head.Result);
                Assert.Contains("Authorization: Bearer abc\r\n", head.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        static IEnumerator SelectLocale(string code, Action done)
        {
            yield return LocalizationSettings.InitializationOperation;
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == code);
            done();
        }

        [Fact]
        public void CharacterService_CreatesListsAndDeletesCharacter()
        {
            SignIn();
            string name = "Test" + Guid.NewGuid().ToString("N")[..6];
            var created = Call<CharacterService.CharacterData>(cb => CharacterService.CreateCharacter(name, "Iscaroth", cb));
            Assert.True(created.IsSuccess);
            Assert.Equal(name, created.Data.Name);

            var listed = Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters);
            Assert.Contains(listed.Data, c => c.CharacterId == created.Data.CharacterId && c.Name == name && c.Server == "Iscaroth");

            var deleted = Call<string>(cb => CharacterService.DeleteCharacter(created.Data.CharacterId, cb));
            Assert.True(deleted.IsSuccess);
            Assert.False(string.IsNullOrEmpty(deleted.Data));
            Assert.Equal(deleted.RawBody, deleted.Data);
            Assert.DoesNotContain(Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).Data,
                c => c.CharacterId == created.Data.CharacterId);
        }
    }
}

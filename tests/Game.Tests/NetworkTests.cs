// Tests of the game's web requests (AuthService, ApiClient, CharacterService) against the stand-in game server,
// which the fixture starts as a child process on loopback (http://localhost:5000, as config.prod.json says).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.GamePlay.Network;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Runs the game server as a child process. xUnit shares one fixture among a test class's
    /// tests, so a test can Stop the server and a later Start brings it back.
    /// </summary>
    public sealed class GameServerFixture : IDisposable
    {
        Process server;

        public void Start()
        {
            // Start is called from every test's constructor, so it does nothing while the process
            // runs; after Stop has cleared it, the next call launches a fresh one.
            if (server != null)
            {
                return;
            }
            // A port that already answers before launch belongs to another program, which the
            // tests would otherwise talk to.
            Assert.False(Answers(), "localhost:5000 is taken by another program; stop it first");
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the directory that holds stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Built by the test project's reference to stubs/GameServer.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "GameServer", "bin"), "GameServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // The newest GameServer.dll under bin is started with dotnet, using its own folder as
            // the working directory.
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\"")
            {
                WorkingDirectory = Path.GetDirectoryName(dll),
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            server = Process.Start(start);
            // Its log is read and dropped.
            server.BeginOutputReadLine();
            // Reading both redirected streams keeps the child from blocking once a pipe buffer
            // fills.
            server.BeginErrorReadLine();

            // Waits up to 300 × 100 ms, about 30 seconds, for the port to answer, and fails at
            // once if the process has exited.
            for (int i = 0; i < 300 && !Answers(); i++)
            {
                Assert.False(server.HasExited, "the stand-in game server exited");
                Thread.Sleep(100);
            }
            Assert.True(Answers(), "the stand-in game server did not start");
        }

        static bool Answers()
        {
            try
            {
                // Any successful TCP connect to port 5000 counts as answering; a refused
                // connection gives false.
                using var probe = new TcpClient("localhost", 5000);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Stop()
        {
            if (server == null)
            {
                return;
            }
            // Kills the whole process tree and waits for it, so the port is free before the next
            // Start probes it. Clearing the field lets Start launch again.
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

    /// <summary>
    /// Each test gets a fresh engine, the loaded configuration and a GameObject that runs the
    /// services' coroutines.
    /// </summary>
    public class NetworkTests : IClassFixture<GameServerFixture>
    {
        /// <summary>
        /// An empty component whose only job is to give coroutines something to run on.
        /// </summary>
        class Host : MonoBehaviour
        {
        }

        /// <summary>
        /// The tests expect this account to exist on the game server.
        /// </summary>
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
            // Starts the coroutine, then steps the engine until done holds, with 15 passed as
            // TestEngine.Until's limit.
            Assert.True(TestEngine.Until(done, 15));
        }

        /// <summary>
        /// Turns a callback-style request into a returned value: the callback stores the ApiResult,
        /// and the wait ends once it is set.
        /// </summary>
        ApiClient.ApiResult<T> Call<T>(Func<Action<ApiClient.ApiResult<T>>, IEnumerator> request)
        {
            ApiClient.ApiResult<T> result = null;
            Run(request(r => result = r), () => result != null);
            return result;
        }

        string SignIn()
        {
            string token = null, error = null;
            // Waits for either callback, then requires that no error came back.
            Run(AuthService.Login(Email, Password, t => token = t, e => error = e), () => token != null || error != null);
            Assert.Null(error);
            return token;
        }

        [Fact]
        public void Login_StoresTokenAndHandsItOn_WrongPasswordGivesServerErrorCode()
        {
            string token = SignIn();
            Assert.False(string.IsNullOrEmpty(token));
            // Login both hands the token to its callback and keeps it in TokenStorage.
            Assert.Equal(token, TokenStorage.Get());

            string error = null;
            Run(AuthService.Login(Email, "wrong", t => error = "signed in", e => error = e), () => error != null);
            // A wrong password yields the server's error code string unchanged.
            Assert.Equal("error_invalid_credentials", error);
        }

        [Fact]
        public void ApiClient_SendsBearerToken()
        {
            SignIn();
            Assert.Equal(200, Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).StatusCode);

            // A bad token and no token both give 401, which shows the header carries whatever
            // TokenStorage holds.
            TokenStorage.Save("not-a-token");
            Assert.Equal(401, Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).StatusCode);
            TokenStorage.Clear();
            Assert.Equal(401, Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).StatusCode);
        }

        [Fact]
        public void ApiClient_MapsNotFoundAndUnparsableReplies()
        {
            // An unknown route gives an empty RawBody and the error_not_found code.
            var missing = Call<string>(cb => ApiClient.Get("no-such-route", cb));
            Assert.Equal("", missing.RawBody);
            Assert.Equal("error_not_found", missing.ErrorCode);

            // The delete answers plain text, which is no character.
            SignIn();
            var created = Call<CharacterService.CharacterData>(cb => CharacterService.CreateCharacter("Parse" + Guid.NewGuid().ToString("N")[..6], "Iscaroth", cb));
            // Delete is called with CharacterData as the result type, so its plain-text reply
            // cannot be parsed: the status is 200 yet ErrorCode is error_parse. The character
            // created just before is removed along the way.
            var parsed = Call<CharacterService.CharacterData>(cb => ApiClient.Delete("characters/" + created.Data.CharacterId, cb));
            Assert.Equal(200, parsed.StatusCode);
            Assert.Equal("error_parse", parsed.ErrorCode);
        }

        [Fact]
        public void ApiClient_WithoutServer_MapsRefusalAndSendsLocale()
        {
            // With the server stopped the connection is refused, which maps to error_connection;
            // the next test's constructor starts the server again.
            server.Stop();
            Assert.Equal("error_connection", Call<string>(cb => ApiClient.Get("characters", cb)).ErrorCode);

            bool selected = false;
            // The locale is chosen inside a coroutine because localization has to finish
            // initializing first.
            Run(SelectLocale("pl", () => selected = true), () => selected);
            TokenStorage.Save("abc");
            // A one-shot listener in the server's place records what the client sends.
            var listener = new TcpListener(IPAddress.Loopback, 5000);
            // A raw listener on the server's port lets the test check the exact request head.
            listener.Start();
            try
            {
                string head = null;
                Task.Run(() =>
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    using NetworkStream stream = client.GetStream();
                    var text = new StringBuilder();
                    var buffer = new byte[4096];
                    // Reads until the blank line that ends the HTTP headers. head is set before
                    // the reply is written, so it is already filled when the call succeeds.
                    while (!text.ToString().Contains("\r\n\r\n"))
                    {
                        text.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    }
                    head = text.ToString();
                    // A minimal 200 reply whose body "[]" is an empty character array, enough for
                    // the call to succeed.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n[]");
                    stream.Write(reply, 0, reply.Length);
                });
                Assert.True(Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).IsSuccess);
                Assert.Contains("Accept-Language: pl\r\n", head);
                Assert.Contains("Authorization: Bearer abc\r\n", head);
            }
            finally
            {
                // Stopping the listener frees port 5000, which GameServerFixture.Start requires to
                // be unused.
                listener.Stop();
            }
        }

        static IEnumerator SelectLocale(string code, Action done)
        {
            // Yields on the initialization operation so the locale list is loaded before it is
            // searched.
            yield return LocalizationSettings.InitializationOperation;
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == code);
            done();
        }

        [Fact]
        public void CharacterService_CreatesListsAndDeletesCharacter()
        {
            SignIn();
            // Six hex digits keep the name distinct on a server shared by the whole class.
            string name = "Test" + Guid.NewGuid().ToString("N")[..6];
            var created = Call<CharacterService.CharacterData>(cb => CharacterService.CreateCharacter(name, "Iscaroth", cb));
            Assert.True(created.IsSuccess);
            Assert.Equal(name, created.Data.Name);

            var listed = Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters);
            Assert.Contains(listed.Data, c => c.CharacterId == created.Data.CharacterId && c.Name == name && c.Server == "Iscaroth");

            var deleted = Call<string>(cb => CharacterService.DeleteCharacter(created.Data.CharacterId, cb));
            Assert.True(deleted.IsSuccess);
            Assert.False(string.IsNullOrEmpty(deleted.Data));
            // For a string result, Data is the raw reply body itself.
            Assert.Equal(deleted.RawBody, deleted.Data);
            Assert.DoesNotContain(Call<CharacterService.CharacterData[]>(CharacterService.GetMyCharacters).Data,
                c => c.CharacterId == created.Data.CharacterId);
        }
    }
}

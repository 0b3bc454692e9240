// Stand-in for the game's real server (which these machines lack): the HTTP API on one URL and the websocket world on another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public record Seed(string Name, string Server);

    public record Account(string Id, string Email, string Password, List<Seed> Characters);

    public record Character(Guid CharacterId, string AccountId, string Name, string Server, DateTimeOffset CreatedAt);

    public static class Program
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();
        static readonly List<Character> Characters = new List<Character>();

        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var apiUrl = new Uri(Setting(builder.Configuration, "api-url", "http://localhost:5000"));
            var wsUrl = new Uri(Setting(builder.Configuration, "ws-url", "ws://localhost:8181"));
            double respawn = double.Parse(Setting(builder.Configuration, "respawn-seconds", "5"), System.Globalization.CultureInfo.InvariantCulture);
            builder.WebHost.UseUrls(new[] { apiUrl.GetLeftPart(UriPartial.Authority), "http://" + wsUrl.Authority }.Distinct().ToArray());

            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
            List<Account> accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), options);
            foreach (Account account in accounts)
            {
                account.Characters?.ForEach(seed => Characters.Add(NewCharacter(account, seed.Name, seed.Server)));
            }
            var world = new World(FindCharacter, TimeSpan.FromSeconds(respawn));

            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.MapPost("/api/auth/login", async (HttpContext ctx) =>
            {
                JsonElement? body = await ReadBody(ctx.Request);
                string email = Text(body, "email")?.Trim(), password = Text(body, "password");
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    return Error(ctx, 400, "error_bad_request");
                }
                Account account = accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && a.Password == password);
                if (account == null)
                {
                    return Error(ctx, 401, "error_invalid_credentials");
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                lock (Gate)
                {
                    Tokens[token] = account;
                }
                return Results.Json(new { token });
            });
            app.MapGet("/api/characters", (HttpContext ctx) =>
            {
                Account account = Authorize(ctx);
                lock (Gate)
                {
                    return account == null ? Error(ctx, 401, "error_unauthorized") : Results.Json(Characters.Where(c => c.AccountId == account.Id).ToList());
                }
            });
            app.MapPost("/api/characters", async (HttpContext ctx) =>
            {
                Account account = Authorize(ctx);
                JsonElement? body = await ReadBody(ctx.Request);
                string name = Text(body, "name")?.Trim(), server = Text(body, "server")?.Trim();
                lock (Gate)
                {
                    if (account == null)
                    {
                        return Error(ctx, 401, "error_unauthorized");
                    }
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(server))
                    {
                        return Error(ctx, 400, "error_bad_request");
                    }
                    if (Characters.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        return Error(ctx, 409, "error_name_taken");
                    }
                    Characters.Add(NewCharacter(account, name, server));
                    return Results.Json(Characters[^1]);
                }
            });
            app.MapDelete("/api/characters/{id}", (HttpContext ctx, string id) =>
            {
                Account account = Authorize(ctx);
                lock (Gate)
                {
                    if (account == null)
                    {
                        return Error(ctx, 401, "error_unauthorized");
                    }
                    int removed = Characters.RemoveAll(c => c.CharacterId.ToString() == id.ToLowerInvariant() && c.AccountId == account.Id);
                    return removed == 0 ? Error(ctx, 404, "error_not_found") : Results.Text("deleted");
                }
            });
            app.Map(wsUrl.AbsolutePath, async (HttpContext ctx) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
                await world.Run(socket);
            });
            Console.WriteLine($"Stand-in game server: API {apiUrl}, websocket {wsUrl}");
            app.Run();
        }

        static string Setting(IConfiguration config, string key, string fallback)
        {
            string env = Environment.GetEnvironmentVariable("GAMESERVER_" + key.Replace('-', '_').ToUpperInvariant());
            return config[key] ?? env ?? fallback;
        }

        static Character NewCharacter(Account account, string name, string server)
        {
            return new Character(Guid.NewGuid(), account.Id, name, server, DateTimeOffset.UtcNow);
        }

        /// <summary>The character with this id when it belongs to the token's account; null otherwise.</summary>
        static Character FindCharacter(string token, string characterId)
        {
            lock (Gate)
            {
                Account account = token == null ? null : Tokens.GetValueOrDefault(token);
                return Characters.FirstOrDefault(c => account != null && c.AccountId == account.Id && c.CharacterId.ToString() == characterId?.ToLowerInvariant());
            }
        }

        static Account Authorize(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            lock (Gate)
            {
                return header.StartsWith("Bearer ") ? Tokens.GetValueOrDefault(header.Substring(7).Trim()) : null;
            }
        }

        static IResult Error(HttpContext ctx, int status, string code)
        {
            return Results.Json(new { statusCode = status, errorCode = code, traceId = ctx.TraceIdentifier }, statusCode: status);
        }

        static async Task<JsonElement?> ReadBody(HttpRequest request)
        {
            try
            {
                using JsonDocument doc = await JsonDocument.ParseAsync(request.Body);
                return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>A string property of a JSON object, its name matched case-insensitively.</summary>
        public static string Text(JsonElement? obj, string name)
        {
            if (obj?.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            JsonProperty property = obj.Value.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
        }
    }
}

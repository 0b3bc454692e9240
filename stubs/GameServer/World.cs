// Stand-in for the game's real server: the websocket world (players, a few enemies and chests), kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GameServer
{
    public class World
    {
        class Hero
        {
            public int Level = 1, Hp = 100, MaxHp = 100, Mana = 50, MaxMana = 50, Exp, ExpToNextLevel = 100, TotalExp, Silver, X, Y;
        }

        class Session
        {
            public string Id;
            public Character Character;
            public Hero Hero;
            public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>();
        }

        class Thing
        {
            public string Id, Name;
            public int X, Y, Hp = 30;
            public bool Present = true;
        }

        readonly object gate = new object();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<Guid, Hero> heroes = new Dictionary<Guid, Hero>();
        readonly Thing[] enemies =
        {
            new Thing { Id = "e1", Name = "Goblin", X = 5, Y = 3 },
            new Thing { Id = "e2", Name = "Wolf", X = -6, Y = 8 },
            new Thing { Id = "e3", Name = "Skeleton", X = 10, Y = -4 }
        };
        readonly Thing[] chests = { new Thing { Id = "c1", X = 3, Y = -5 }, new Thing { Id = "c2", X = -8, Y = -2 } };
        readonly Func<string, string, Character> findCharacter;
        readonly TimeSpan respawnDelay;
        int playerCount;

        public World(Func<string, string, Character> findCharacter, TimeSpan respawnDelay)
        {
            this.findCharacter = findCharacter;
            this.respawnDelay = respawnDelay;
        }

        /// <summary>Serves one socket until it closes; one writer task sends its queued messages, one at a time, in order.</summary>
        public async Task Run(WebSocket socket)
        {
            var session = new Session();
            Task writer = Task.Run(async () =>
            {
                await foreach (string text in session.Outbox.Reader.ReadAllAsync())
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            });
            bool open = true;
            try
            {
                var buffer = new byte[4096];
                var message = new MemoryStream();
                while (open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        open = Handle(session, Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // The peer went away without a closing handshake.
            }
            lock (gate)
            {
                if (sessions.Remove(session))
                {
                    Broadcast(new { type = "player-disconnected", id = session.Id });
                }
            }
            session.Outbox.Writer.Complete();
            try
            {
                await writer;
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(open ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.PolicyViolation, "", limit.Token);
            }
            catch (Exception)
            {
                socket.Abort();
            }
        }

        /// <summary>Handles one message; false ends the connection.</summary>
        bool Handle(Session session, string text)
        {
            JsonElement msg;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text);
                msg = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return true;
            }
            string type = Program.Text(msg, "type");
            lock (gate)
            {
                if (session.Id == null)
                {
                    return type != "join" || Join(session, findCharacter(Program.Text(msg, "jwt"), Program.Text(msg, "characterId")));
                }
                Hero hero = session.Hero;
                Thing enemy = enemies.FirstOrDefault(e => e.Present && e.Id == Program.Text(msg, "enemyId"));
                Thing chest = chests.FirstOrDefault(c => c.Present && c.Id == Program.Text(msg, "chestId"));
                if (type == "move" && Number(msg, "x") is int x && Number(msg, "y") is int y)
                {
                    hero.X = x;
                    hero.Y = y;
                    Broadcast(new { type = "player-moved", id = session.Id, x, y });
                }
                else if (type == "enemy-hit" && enemy != null && (enemy.Hp -= 10) <= 0)
                {
                    Broadcast(new { type = "enemy-despawn", id = enemy.Id });
                    hero.Exp += 40;
                    hero.TotalExp += 40;
                    while (hero.Exp >= hero.ExpToNextLevel)
                    {
                        hero.Exp -= hero.ExpToNextLevel;
                        hero.ExpToNextLevel = 100 * ++hero.Level;
                        hero.Hp = hero.MaxHp += 10;
                        hero.Mana = hero.MaxMana += 5;
                    }
                    Send(session, Stats(session));
                    Respawn(enemy, 30);
                }
                else if (type == "chest-open" && chest != null)
                {
                    Broadcast(new { type = "chest-despawn", id = chest.Id });
                    hero.Silver += 25;
                    Send(session, new { type = "player-inventory", id = session.Id, silver = hero.Silver });
                    Respawn(chest, 0);
                }
            }
            return true;
        }

        bool Join(Session session, Character character)
        {
            if (character == null || sessions.Any(s => s.Character.CharacterId == character.CharacterId))
            {
                Send(session, new { type = "error", errorCode = character == null ? "error_unauthorized" : "error_character_in_game" });
                return false;
            }
            session.Id = "p" + ++playerCount;
            session.Character = character;
            session.Hero = heroes.TryGetValue(character.CharacterId, out Hero hero) ? hero : heroes[character.CharacterId] = new Hero();
            Send(session, new { type = "connected", id = session.Id });
            Send(session, Spawn(session));
            foreach (Session other in sessions)
            {
                Send(session, Spawn(other));
                Send(other, Spawn(session));
            }
            sessions.Add(session);
            Send(session, Stats(session));
            Send(session, new { type = "player-inventory", id = session.Id, silver = session.Hero.Silver });
            foreach (Thing thing in enemies.Concat(chests).Where(t => t.Present))
            {
                Send(session, Spawn(thing));
            }
            return true;
        }

        /// <summary>Takes an enemy or chest out of the world and brings it back, whole, after the respawn delay.</summary>
        void Respawn(Thing thing, int hp)
        {
            thing.Present = false;
            Task.Delay(respawnDelay).ContinueWith(_ =>
            {
                lock (gate)
                {
                    thing.Present = true;
                    thing.Hp = hp;
                    Broadcast(Spawn(thing));
                }
            });
        }

        static object Spawn(Session s)
        {
            return new { type = "player-spawn", id = s.Id, name = s.Character.Name, x = s.Hero.X, y = s.Hero.Y };
        }

        static object Spawn(Thing t)
        {
            return t.Name == null ? new { type = "chest-spawn", id = t.Id, x = t.X, y = t.Y } : new { type = "enemy-spawn", id = t.Id, name = t.Name, x = t.X, y = t.Y };
        }

        static object Stats(Session s)
        {
            Hero h = s.Hero;
            return new
            {
                type = "player-stats", id = s.Id, level = h.Level, hp = h.Hp, maxHp = h.MaxHp, mana = h.Mana, maxMana = h.MaxMana,
                exp = h.Exp, expToNextLevel = h.ExpToNextLevel, totalExp = h.TotalExp
            };
        }

        void Broadcast(object message)
        {
            sessions.ForEach(s => Send(s, message));
        }

        static void Send(Session session, object message)
        {
            session.Outbox.Writer.TryWrite(JsonSerializer.Serialize(message));
        }

        static int? Number(JsonElement msg, string name)
        {
            return msg.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : null;
        }
    }
}

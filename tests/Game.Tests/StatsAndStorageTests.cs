/*
 * Tests the player stats model and service, the static silver store and the credential and token
 * stores. Each test starts from TestEngine.Reset, so stored values begin empty. The stats tests
 * feed snapshots built by Snap and check the clamped fields and the Changed and LevelUp events
 * they raise. The storage tests run through save, load and clear and read each result back.
 */
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay;
using Assets.Scripts.GamePlay.Stats;
using Xunit;

namespace Game.Tests
{
    public class StatsAndStorageTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs after Reset with a fresh
        /// PlayerPrefs file; the storage tests rely on that to start with nothing saved.
        /// </summary>
        public StatsAndStorageTests() => TestEngine.Reset();

        /// <summary>
        /// Only level and health vary; the other fields hold fixed values inside the ranges the
        /// model enforces.
        /// </summary>
        static PlayerStatsSnapshot Snap(int level, int hp = 50, int maxHp = 100) =>
            new PlayerStatsSnapshot { Level = level, Hp = hp, MaxHp = maxHp, Mana = 5, MaxMana = 10, Exp = 1, ExpToNextLevel = 10, TotalExp = 1 };

        [Fact]
        public void ModelClampsEverySnapshot()
        {
            // Every field starts out of range, so all the clamps are checked at once.
            var model = new PlayerStatsModel(new PlayerStatsSnapshot
            {
                Level = 0, Hp = 150, MaxHp = 0, Mana = -4, MaxMana = -1, Exp = -2, ExpToNextLevel = 0, TotalExp = -9
            });

            // Level 0 and each Max field at 0 or below rise to 1, and negative Mana, Exp and
            // TotalExp rise to 0. Hp 150 falls to the clamped MaxHp of 1, so health is bounded by
            // the already fixed maximum.
            Assert.Equal(new PlayerStatsSnapshot { Level = 1, Hp = 1, MaxHp = 1, Mana = 0, MaxMana = 1, Exp = 0, ExpToNextLevel = 1, TotalExp = 0 },
                model.ToSnapshot());
            // Later snapshots are clamped too: Hp -3 becomes 0, so health may reach zero though
            // MaxHp may not.
            model.ApplySnapshot(Snap(2, hp: -3));
            Assert.Equal(0, model.Hp);
        }

        [Fact]
        public void LevelUpIsRaisedOncePerRisingSnapshotEvenWithoutChanged()
        {
            var model = new PlayerStatsModel(Snap(1));
            var levels = new List<int>();
            int changes = 0;
            model.LevelUp += levels.Add;
            model.Changed += _ => changes++;

            // Level rises from 1 to 4, giving one LevelUp with 4 and one Changed; the repeat at
            // level 4 gives Changed only, and the drop to 2 raises no LevelUp.
            model.ApplySnapshot(Snap(4));
            model.ApplySnapshot(Snap(4));
            model.ApplySnapshot(Snap(2));
            // raiseEvent false suppresses Changed, but the rise from 2 to 5 still raises LevelUp,
            // so the totals are levels 4 and 5 and three changes.
            model.ApplySnapshot(Snap(5), raiseEvent: false);

            Assert.Equal(new[] { 4, 5 }, levels);
            Assert.Equal(3, changes);
        }

        [Fact]
        public void ServiceForwardsLaterSnapshotsOnly()
        {
            // Listeners attach after construction, so only the server snapshot applied below can
            // reach them.
            var service = new PlayerStatsService(Snap(1));
            var seen = new List<PlayerStatsSnapshot>();
            var levels = new List<int>();
            service.Changed += seen.Add;
            service.LevelUp += levels.Add;

            service.ApplyServerSnapshot(Snap(3, hp: 70));

            Assert.Equal(70, Assert.Single(seen).Hp);
            Assert.Equal(new[] { 3 }, levels);
            Assert.Equal(3, service.Model.Level);
        }

        [Fact]
        public void SilverIsFlooredAtZeroAndListenersGetTheStoredValue()
        {
            var values = new List<int>();
            void Listener(int v) => values.Add(v);
            // SilverChanged is static, so the listener is removed in finally to keep it from
            // outliving this test even if SetSilver throws.
            PlayerInventory.SilverChanged += Listener;
            try
            {
                PlayerInventory.SetSilver(25);
                PlayerInventory.SetSilver(-7);
            }
            finally
            {
                PlayerInventory.SilverChanged -= Listener;
            }

            // The -7 request is stored as 0, and listeners receive the stored 0, not the requested
            // value.
            Assert.Equal(new[] { 25, 0 }, values);
            Assert.Equal(0, PlayerInventory.Silver);
        }

        [Fact]
        public void CredentialsRememberTheEmailUntilCleared()
        {
            // Both start false because Reset gave PlayerPrefs a new empty file.
            Assert.False(CredentialsStorage.IsRememberMeEnabled);
            Assert.False(CredentialsStorage.HasCredentials);

            CredentialsStorage.Save("ana@example.com");
            CredentialsStorage.Load(out string email);
            Assert.Equal("ana@example.com", email);
            Assert.True(CredentialsStorage.IsRememberMeEnabled);

            // Clear drops both the remembered flag and the email; Load then yields an empty string
            // rather than null.
            CredentialsStorage.Clear();
            CredentialsStorage.Load(out email);
            Assert.Equal("", email);
            Assert.False(CredentialsStorage.IsRememberMeEnabled);
            Assert.False(CredentialsStorage.HasCredentials);
        }

        [Fact]
        public void TokenIsEmptyUntilSavedAndAfterClear()
        {
            Assert.Equal("", TokenStorage.Get());
            // Saving null still leaves Get returning the empty string.
            TokenStorage.Save(null);
            Assert.Equal("", TokenStorage.Get());
            TokenStorage.Save("abc");
            Assert.Equal("abc", TokenStorage.Get());
            TokenStorage.Clear();
            Assert.Equal("", TokenStorage.Get());
        }
    }
}

/*
 * Holds the player's level, health, mana and experience, taking whole snapshots and normalizing
 * them into valid ranges. Each ApplySnapshot may raise LevelUp when the level rises, and then
 * Changed with a freshly built snapshot.
 */
using System;

namespace Assets.Scripts.GamePlay.Stats
{
    public sealed class PlayerStatsModel
    {
        public int Level { get; private set; } = 1;
        public int Hp { get; private set; }
        public int MaxHp { get; private set; }
        public int Mana { get; private set; }
        public int MaxMana { get; private set; }
        public int Exp { get; private set; }
        public int ExpToNextLevel { get; private set; }
        public int TotalExp { get; private set; }

        public event Action<PlayerStatsSnapshot> Changed;
        public event Action<int> LevelUp;

        /// <summary>
        /// Events raised here reach no one, since nothing can subscribe before the constructor
        /// returns.
        /// </summary>
        public PlayerStatsModel(PlayerStatsSnapshot initial)
        {
            ApplySnapshot(initial, raiseEvent: true);
        }

        public PlayerStatsSnapshot ToSnapshot()
        {
            return new PlayerStatsSnapshot
            {
                Level = Level,
                Hp = Hp,
                MaxHp = MaxHp,
                Mana = Mana,
                MaxMana = MaxMana,
                Exp = Exp,
                ExpToNextLevel = ExpToNextLevel,
                TotalExp = TotalExp
            };
        }

        public void ApplySnapshot(PlayerStatsSnapshot s, bool raiseEvent = true)
        {
            int oldLevel = Level;

            // MaxHp is set before Hp so the clamp uses the new maximum: Hp 150 with MaxHp 100
            // stores 100, and MaxHp 0 becomes 1.
            Level = Math.Max(1, s.Level);
            MaxHp = Math.Max(1, s.MaxHp);
            Hp = Math.Clamp(s.Hp, 0, MaxHp);
            MaxMana = Math.Max(1, s.MaxMana);
            Mana = Math.Clamp(s.Mana, 0, MaxMana);
            Exp = Math.Max(0, s.Exp);
            ExpToNextLevel = Math.Max(1, s.ExpToNextLevel);
            TotalExp = Math.Max(0, s.TotalExp);

            // Only a rise fires LevelUp, and it fires even when raiseEvent is false; a drop from 5
            // to 3 fires no LevelUp.
            if (Level > oldLevel)
                LevelUp?.Invoke(Level);

            if (raiseEvent)
                Changed?.Invoke(ToSnapshot());
        }
    }
}

/*
 * Owns a PlayerStatsModel and re-raises its Changed and LevelUp events. Listeners subscribe to the
 * service, while server snapshots enter through ApplyServerSnapshot.
 */
using System;

namespace Assets.Scripts.GamePlay.Stats
{
    public sealed class PlayerStatsService
    {
        public PlayerStatsModel Model { get; }
        public event Action<PlayerStatsSnapshot> Changed;
        public event Action<int> LevelUp;

        public PlayerStatsService(PlayerStatsSnapshot initialSnapshot)
        {
            Model = new PlayerStatsModel(initialSnapshot);

            // Attached after the model is built, so events from the initial snapshot are not
            // forwarded.
            Model.Changed += s => Changed?.Invoke(s);
            Model.LevelUp += lvl => LevelUp?.Invoke(lvl);
        }

        public void ApplyServerSnapshot(PlayerStatsSnapshot snapshot)
        {
            Model.ApplySnapshot(snapshot, raiseEvent: true);
        }
    }
}

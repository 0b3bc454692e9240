using System;

namespace Assets.Scripts.GamePlay.Network
{
    /// <summary>
    /// Attack request for one enemy. <see cref="enemyId"/> is the id from enemy-spawn.
    /// </summary>
    [Serializable]
    public sealed class EnemyHitPayload
    {
        /// <summary>Server enemy id from enemy-spawn/enemy-despawn.</summary>
        public string enemyId;

        /// <summary>Fixed wire discriminator for the enemy-hit packet.</summary>
        public string type = "enemy-hit";
    }
}

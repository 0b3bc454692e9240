using System;

namespace Assets.Scripts.GamePlay.Network
{
    /// <summary>
    /// Request to open a world chest; <see cref="chestId"/> matches server spawns/despawns.
    /// </summary>
    [Serializable]
    public sealed class ChestOpenPayload
    {
        /// <summary>Server chest id from chest-spawn/chest-despawn.</summary>
        public string chestId;

        /// <summary>Fixed wire discriminator for the chest-open packet.</summary>
        public string type = "chest-open";
    }
}
